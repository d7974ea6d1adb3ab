using System.Windows;

namespace TorveTix
{
    /// <summary>
    /// Asks for a new player's name; an empty name is allowed.
    /// </summary>
    public partial class PopupNewPlayer : Window
    {
        public string playerName = "";

        public PopupNewPlayer()
        {
            InitializeComponent();
            PlayerNameBox.Focus();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            playerName = PlayerNameBox.Text.Trim();
            DialogResult = true;
        }
    }
}
