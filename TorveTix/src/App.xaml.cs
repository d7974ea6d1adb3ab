using System.Linq;
using System.Windows;

namespace TorveTix
{
    /// <summary>
    /// Starts with the sign-in window, unless the arguments begin with NoLogin (the launcher
    /// restarted as administrator); "NoLogin Install &lt;GameName&gt;" then continues that game's install.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length > 0 && e.Args[0] == "NoLogin")
            {
                string gameToInstall = e.Args.Length > 2 && e.Args[1] == "Install" ? string.Join(" ", e.Args.Skip(2)) : null;
                new MainWindow(gameToInstall).Show();
            }
            else
            {
                new LoginWindow().Show();
            }
        }
    }
}
