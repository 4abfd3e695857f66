using System.Windows;

namespace Garvovex.Installer.UI.Start
{
    /// <summary>
    /// The one window: it shows the MainViewModel's active screen through the DataTemplates.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
