using System.Windows;

namespace TorveTix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// gameToInstall, when given, is the game whose install continues once the main page has loaded.
        /// </summary>
        public MainWindow(string gameToInstall)
        {
            InitializeComponent();
            HeadsetManagement.USBDetector.Instance._MainWindow = this;
            mainPage.gameToInstall = gameToInstall;
            HeadsetManagement.USBDetector.Instance.RefreshConnectedDevices();
        }
    }
}
