using System;
using System.Windows;
using System.Windows.Controls;

namespace TorveTix
{
    /// <summary>
    /// One player of a group: its name and a button that removes it.
    /// </summary>
    public partial class Player : UserControl
    {
        public event EventHandler DeleteButtonClicked;
        public string name;
        public bool isRealAccount;

        public Player(string name) : this(name, true)
        {
        }

        public Player(string name, bool isRealAccount)
        {
            InitializeComponent();
            this.name = name;
            this.isRealAccount = isRealAccount;
            PlayerName.Text = name;
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            DeleteButtonClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
