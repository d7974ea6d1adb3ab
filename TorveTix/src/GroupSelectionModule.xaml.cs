/*
 * Manages the list of Group controls and which one is selected. Groups arrive from ArenaAppManager
 * through GetGroup, which refreshes matching groups by partyID and adds new ones, or from
 * CreateNewGroup_Click. Both paths wire each group's select and delete events to this control.
 * Selecting a group points playersInfos at that group's own players list, raises GroupIsSelected
 * and repaints every group, and deleting the selected group empties that list and raises
 * GroupSelectedIsDeleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TorveTix
{
    /// <summary>
    /// Logique d'interaction pour GroupSelectionModule.xaml
    /// </summary>
    public partial class GroupSelectionModule : UserControl
    {
        public event EventHandler GroupIsSelected;
        public event EventHandler GroupSelectedIsDeleted;
        public List<List<Player>> playersInGroups = new List<List<Player>>();
        /// <summary>
        /// After a selection this is the selected group's players list itself, not a copy, so
        /// changes made in the group show up here and clearing it here empties that group's list
        /// too.
        /// </summary>
        public List<Player> playersInfos = new List<Player>();
        public List<Group> groupInfos = new List<Group>();
        /// <summary>
        /// InitializeGroup compares this by reference, while the click handlers compare groups by
        /// partyID.
        /// </summary>
        public Group? groupSelected;
        public int numberOfPlayers;

        public GroupSelectionModule()
        {
            InitializeComponent();
        }

        public void InitializeGroup()
        {
            // Runs on Loaded to reapply the highlight, and hides the select button on the chosen
            // group since it is already selected.
            if (groupSelected != null)
            {
                numberOfPlayers = groupSelected.players.Count;
            }
            else
            {
                numberOfPlayers = 0;
            }

            foreach (Group item in groupInfos)
            {
                if(item == groupSelected)
                {
                    IsSelected(item, true);
                    item.SelectButton.Visibility= Visibility.Hidden;
                }
                else
                {
                    IsSelected(item, false);
                    item.SelectButton.Visibility= Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// async void, so callers cannot await it; failures from the fetch and from the panel
        /// update are caught and shown as a localized error.
        /// </summary>
        public async void GetGroup()
        {
            try
            {
                await ArenaAppManager.GetOnlinePartiesAsync();
                // Dispatcher.Invoke runs the panel updates on this control's UI thread.
                Dispatcher.Invoke(() =>
                {
                    foreach (Party party in ArenaAppManager.onlineParties.parties)
                    {
                        bool newGroup = true;
                        // Each child of the Group panel is cast to Group, so the panel must hold
                        // only Group controls. A group with the same partyID is refreshed in
                        // place, and groups absent from the fetched list are left as they are.
                        foreach (Group group in this.Group.Children)
                        {
                            if (group.partyID == party.partyID)
                            {
                                group.InitializeGroup(party.partyID, party.partyName, party.arenaName, party.playerList);
                                newGroup = false;
                            }
                        }
                        if (newGroup)
                        {
                            // The number passed is the current child count, and the new group goes
                            // to the top of the panel.
                            Group partyGroup = new Group(this.Group.Children.Count);
                            partyGroup.InitializeGroup(party.partyID, party.partyName, party.arenaName, party.playerList);
                            partyGroup.SelectButtonClicked += Group_SelectButtonClicked;
                            partyGroup.DeleteButtonClicked += Group_DeleteButtonClicked;
                            groupInfos.Add(partyGroup);
                            this.Group.Children.Insert(0, partyGroup);
                        }
                    }

                });
            }
            catch
            {
                GlobalFunctions.DisplayInfo(Localization.rm.GetString("Error")+" ", Localization.rm.GetString("CatchingGroupError")+" ");

            }
        }

        public int GetNumberOfPlayers()
        {
            return playersInfos.Count;
        }

        private void IsSelected(Group group, bool isSelected)
        {
            if (isSelected)
            {
                group.BorderBackground.Background = new SolidColorBrush(Color.FromRgb(0, 107, 253));
            }
            else
            {
                group.BorderBackground.Background = new SolidColorBrush(Color.FromRgb(30, 31, 36));
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            InitializeGroup();
        }

        private void CreateNewGroup_Click(object sender, RoutedEventArgs e)
        {
            Group group = new Group(this.Group.Children.Count);
            group.SelectButtonClicked += Group_SelectButtonClicked;
            group.DeleteButtonClicked += Group_DeleteButtonClicked;

            if (GlobalValues.CustomName) //if custom Name then we configure the player
            {
                // If the name dialog is cancelled, the new group is dropped before it is shown or
                // stored.
                if (!group.AddCustomPlayer())
                {
                    return;
                }
            }
            group.SetPartyName();
            groupInfos.Add(group);
            this.Group.Children.Add(group);
            // The first group added to an empty panel is selected at once, so a selection exists
            // without a click.
            if (this.Group.Children.Count == 1)
            {
                Group_SelectButtonClicked(group, null);
            }
        }

        private void Group_SelectButtonClicked(object sender, EventArgs e)
        {
            Group selected = sender as Group;
            // Selecting an empty group first asks for a player; if none is added, for example
            // because the dialog was cancelled, the selection is abandoned and nothing changes.
            if (selected.players.Count == 0)
            {
                selected.AddPlayerButton_Click(sender, e);
                if (selected.players.Count == 0)
                {
                    return;
                }
            }
            playersInfos = selected.players;
            // GroupIsSelected is raised before groupSelected is updated, so handlers see the new
            // playersInfos but still the previous groupSelected.
            if (GroupIsSelected != null)
            {
                GroupIsSelected(this, EventArgs.Empty);
            }
            groupSelected = selected;

            foreach (Group item in groupInfos)
            {
                if (item.partyID == selected.partyID)
                {
                    IsSelected(item, true);
                    item.SelectButton.Visibility = Visibility.Hidden;
                }
                else
                {
                    IsSelected(item, false);
                    item.SelectButton.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Sets the Name of every group to the selected group's partyID, so groupSelected must not
        /// be null.
        /// </summary>
        private void UpdateGroupName()
        {
            for (int i = 0; i < groupInfos.Count; i++)
            {
                groupInfos[i].Name = groupSelected.partyID.ToString();
            }
        }

        private void Group_DeleteButtonClicked(object sender, EventArgs e)
        {
            Group selected = sender as Group;
            this.Group.Children.Remove(selected);
            groupInfos.Remove(selected);

            // With no selection there is nothing more to update; otherwise a matching partyID
            // means the selected group was the one removed.
            if (groupSelected == null)
                return;

            if (selected.partyID == groupSelected.partyID)
            {
                // This empties the removed group's own players list, since playersInfos refers to
                // it.
                playersInfos.Clear();
                if (GroupSelectedIsDeleted != null)
                    GroupSelectedIsDeleted(this, EventArgs.Empty);
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            GetGroup();
        }
    }
}
