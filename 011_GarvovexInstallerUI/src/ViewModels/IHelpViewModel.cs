namespace Garvovex.Installer.UI.ViewModels
{
    /// <summary>
    /// Shows how the installer is started.
    /// </summary>
    public interface IHelpViewModel
    {
        string HelpText { get; set; }
    }
}
