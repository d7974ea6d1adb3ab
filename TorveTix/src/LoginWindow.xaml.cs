/*
 * Sign-in has no return value: it counts as done when ArenaAppManager filled StaticUserInfo.Email.
 */
using System.Windows;

namespace TorveTix
{
    /// <summary>
    /// Signs the user in on the server; signed in, it opens the main window.
    /// </summary>
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled during the await, so a second click cannot start another
            // sign-in.
            LoginButton.IsEnabled = false;
            ErrorText.Text = "";
            await ArenaAppManager.LoginOnlineAsync(EmailBox.Text.Trim(), PasswordBox.Password);

            // An empty or null Email is taken as any kind of failure.
            if (string.IsNullOrEmpty(StaticUserInfo.Email))
            {
                ErrorText.Text = "Sign-in failed: wrong email or password, or the server can't be reached.";
                LoginButton.IsEnabled = true;
                return;
            }

            // Null means there is no game install to continue.
            new MainWindow(null).Show();
            Close();
        }
    }
}
