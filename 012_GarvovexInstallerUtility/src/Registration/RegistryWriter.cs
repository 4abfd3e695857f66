namespace Garvovex.Installer.Utility.Registration
{
    /// <summary>
    /// Registry writer class
    /// </summary>
    public class RegistryWriter
    {
    }
}
