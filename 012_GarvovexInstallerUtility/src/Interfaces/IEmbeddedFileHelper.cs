/*
 * Unpacks an embedded file chosen by name and returns a string.
 */
namespace Garvovex.Installer.Utility.Interfaces
{
    public interface IEmbeddedFileHelper
    {
        string UnpackEmbeddedFile(string fileName);
    }
}
