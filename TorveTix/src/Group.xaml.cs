/*
 * Shows one party as a panel of Player controls with add, delete and select buttons. Players come
 * either from fetched data through InitializeGroup or from local additions through AddPlayer or
 * AddCustomPlayer. In each of these paths the players list and PlayerPanel are updated together,
 * and the add button is hidden once eight players are reached. Deletions are passed on to
 * ArenaAppManager, and removing the last player tears down the whole group through
 * DeleteButtonClicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace TorveTix
{
    /// <summary>
    /// Logique d'interaction pour Group.xaml
    /// </summary>
    public partial class Group : UserControl
    {
        public event EventHandler DeleteButtonClicked;
        public event EventHandler SelectButtonClicked;
        /// <summary>
        /// Identifies the party in ArenaAppManager calls; it is set either randomly by SetPartyName
        /// or from fetched data by InitializeGroup.
        /// </summary>
        public int partyID;
        public string partyName;
        string arenaName;
        public List<Player> players = new List<Player>();
        /// <summary>
        /// Next number used for generated player names; it only grows, so deleting a player does
        /// not free its number.
        /// </summary>
        int playerNumber = 1;

        public Group(int groupNo)
        {
            InitializeComponent();
            addPlayerButton.Visibility = Visibility.Visible;
            deleteGroupButton.Visibility = Visibility.Visible;
            GroupName.Text = Localization.rm.GetString("Group") + "  " + groupNo.ToString();
            SelectButton.Content = Localization.rm.GetString("SelectGroup") ?? "";
        }

        public void UpdateGroupName()
        {
            // With players, the title is the first player's name followed by the localized
            // PartyName text; with none it falls back to the NewGroup text.
            if (players.Count > 0)
            {
                this.GroupName.Text = players[0].name + Localization.rm.GetString("PartyName") + " ";
            }
            else
            {
                this.GroupName.Text = Localization.rm.GetString("NewGroup") + " ";
            }
        }

        public void SetPartyName()
        {
            // Random.Next returns a non-negative int; the name and the ID are two separate draws
            // from the same generator.
            var r = new Random();
            partyName = r.Next().ToString();
            partyID = r.Next();
        }

        public void InitializeGroup(int _partyID, string _partyName, string _arenaName, List<string> _players)
        {
            partyID = _partyID;
            partyName = _partyName;
            arenaName = _arenaName;
            this.GroupName.Text = partyName;
            // Removes only Player children, so other controls in the panel stay, and players is
            // then rebuilt from scratch.
            PlayerPanel.Children.OfType<Player>().ToList().ForEach(player => PlayerPanel.Children.Remove(player));
            players.Clear();

            foreach (string playerName in _players)
            {
                Player player = new Player(playerName);
                player.DeleteButtonClicked += Player_DeleteButtonClicked;
                // Inserting at index 0 reverses the order: for ["A", "B"] the panel shows B before
                // A, while players keeps A, B.
                PlayerPanel.Children.Insert(0, player);
                players.Add(player);
            }
            NumberOfPlayer.Text = players.Count.ToString();
            // Eight is the player cap used throughout this control.
            if (players.Count >= 8)
            {
                addPlayerButton.Visibility = Visibility.Hidden;
            }
            else
            {
                addPlayerButton.Visibility = Visibility.Visible;
            }
        }

        public void AddPlayerButton_Click(object sender, EventArgs e)
        {
            // GlobalValues.CustomName decides whether the user types a name or a number is
            // generated.
            if (GlobalValues.CustomName) 
            {
                AddCustomPlayer();
            }
            else
            {
                AddPlayer();
            }
        }

        public bool AddCustomPlayer()
        {
            PopupNewPlayer newPlayer = new PopupNewPlayer();
            newPlayer.ShowDialog();
            // DialogResult is a nullable bool, so a dialog closed with false or null adds nobody
            // and returns false, which CreateNewGroup_Click uses to abort.
            if (newPlayer.DialogResult == true)
            {
                string name = newPlayer.playerName;
                bool isRealAccount = true;
                // An empty name becomes the counter value, e.g. an empty entry with playerNumber 3
                // gives "3", and it is flagged as not a real account.
                if (newPlayer.playerName.Equals(""))
                {
                    name += playerNumber.ToString();
                    playerNumber++;
                    isRealAccount = false;
                }

                // Each existing player with the same name appends the current count, e.g. "Sam"
                // among three players, one of them named Sam, becomes "Sam3".
                foreach(Player p in players)
                {
                    if (name.Equals(p.PlayerName.Text))
                    {
                        name += players.Count().ToString();
                    }
                }

                Player player = new Player(name, isRealAccount);
                player.DeleteButtonClicked += Player_DeleteButtonClicked;
                // Inserted just before the panel's last child, so that last child stays at the
                // end.
                PlayerPanel.Children.Insert(PlayerPanel.Children.Count - 1, player);
                players.Add(player);
                NumberOfPlayer.Text = players.Count.ToString();

                if(players.Count >= 8)
                {
                    addPlayerButton.Visibility= Visibility.Hidden;
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        public void AddPlayer()
        {
            bool isRealAccount = false;
            // Generated names are plain numbers: 1, 2, 3 and so on.
            string name = playerNumber.ToString();
            playerNumber++;

            foreach (Player p in players)
            {
                if (name.Equals(p.PlayerName.Text))
                {
                    name = name + players.Count().ToString();
                }
            }

            Player player = new Player(name, isRealAccount);
            player.DeleteButtonClicked += Player_DeleteButtonClicked;
            PlayerPanel.Children.Insert(PlayerPanel.Children.Count - 1, player);
            players.Add(player);
            NumberOfPlayer.Text = players.Count.ToString();

            if (players.Count >= 8)
            {
                addPlayerButton.Visibility = Visibility.Hidden;
            }
        }

        private void Player_DeleteButtonClicked(object sender, EventArgs e)
        {
            Player player = sender as Player;
            PlayerPanel.Children.Remove(player);
            players.Remove(player);

            // The removal call is not awaited, so the UI updates without waiting for it to finish.
            ArenaAppManager.RemovePlayerFromPartyAsync(partyID, player.name);

            if (players.Count < 8)
            {
                addPlayerButton.Visibility = Visibility.Visible;
            }

            NumberOfPlayer.Text = players.Count.ToString();

            // Removing the last player removes the whole group as the X button does.
            if (players.Count <= 0)
            {
                DeleteButtonClicked(this, EventArgs.Empty);
                ArenaAppManager.DeletePartyAsync(partyID);
            }
        }

        public void DeleteGroupButton_Click(object sender, RoutedEventArgs e)
        {
            // The party is deleted in ArenaAppManager only when something listens for the event.
            if (DeleteButtonClicked != null)
            {
                DeleteButtonClicked(this, EventArgs.Empty);
                ArenaAppManager.DeletePartyAsync(partyID);
            }
        }

        public void SelectGroup_Click(object sender, RoutedEventArgs e)
        {
            if (SelectButtonClicked != null)
                SelectButtonClicked(this, EventArgs.Empty);
        }
    }
}
