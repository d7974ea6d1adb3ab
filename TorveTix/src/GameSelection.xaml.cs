/*
 * Builds a row of clickable game tiles from MainPage.gameDefinitions and tracks which one is
 * chosen. InitializeGamesButtons rebuilds the GamesButtons panel and greys out games that are
 * neither installed nor awaiting an update. It selects the first playable game by passing it to
 * Grid_Clicked, the same handler a mouse click uses. Grid_Clicked stores the tile name in
 * gameSelected, raises GameIsSelected and repaints the tiles through IsSelected. The static
 * ReloadButtons lets other code trigger a rebuild through the most recently constructed instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
namespace TorveTix
{
    /// <summary>
    /// Logique d'interaction pour GameSelection.xaml
    /// </summary>
    public partial class GameSelection : UserControl
    {
        /// <summary>
        /// Each constructor call overwrites this, so it holds the most recently created instance,
        /// and ReloadButtons depends on at least one instance having been built.
        /// </summary>
        public static GameSelection self;
        /// <summary>
        /// Raised from Grid_Clicked after gameSelected already holds the new tile name, so handlers
        /// can read it.
        /// </summary>
        public event EventHandler GameIsSelected;
        /// <summary>
        /// Holds a tile name, which is the game name with spaces removed, not the display name;
        /// empty means no playable game is selected.
        /// </summary>
        public string gameSelected { get; set; }
        public Image gameLogo = new Image();

        public GameSelection()
        {
            InitializeComponent();
            self = this;
            gameSelected = string.Empty;
        }

        /// <summary>
        /// Throws NullReferenceException if no GameSelection has been constructed yet, since self
        /// is dereferenced without a check.
        /// </summary>
        public static void ReloadButtons()
        {
            self.InitializeGamesButtons();
        }

        public void InitializeGamesButtons()
        {
            // Clearing the selection first lets the loop below pick the first playable game
            // afresh; with no definitions the panel stays empty and nothing is selected.
            GamesButtons.Children.Clear();
            gameSelected = string.Empty;

            if (MainPage.gameDefinitions == null)
            {
                return;
            }

            foreach (GameDefinition gameDefinition in MainPage.gameDefinitions)
            {
                Grid gameButton = new Grid();
                // Spaces are stripped so the name can be compared with gameSelected, e.g. "Space
                // Race" becomes "SpaceRace"; two games differing only by spaces would share a name
                // and be highlighted together.
                gameButton.Name = gameDefinition.GameName.Replace(" ", "");

                Image gameImage = new Image();
                // The logo is read from DownloadLocation/GameId/logo_color.png; if that file is
                // missing the Image has no source and the tile shows only the border and text.
                string imgFile = System.IO.Path.Combine(GlobalValues.DownloadLocation, gameDefinition.GameId.ToString(), "logo_color.png");
                if (File.Exists(imgFile))
                {
                    gameImage.Source = new BitmapImage(new Uri(imgFile));
                    gameImage.Margin = new Thickness(15, 15, 15, 15);
                }

                Border border = new Border()
                {
                    BorderBrush = null,
                    Background = new SolidColorBrush(Color.FromRgb(30, 31, 36)),
                    Margin = new Thickness(5, 0, 5, 0),
                    CornerRadius = new CornerRadius(6),
                    IsEnabled = true,
                    Height = 120
                };

                TextBlock notInstalledText = new TextBlock
                {
                    Text = "Not installed",
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
                    FontSize = 20,
                    TextAlignment = TextAlignment.Center
                };

                // The order matters: IsSelected reads Children[0] as the Border, so the border
                // must be added first, with the image and text layered above it.
                gameButton.Children.Add(border);
                gameButton.Children.Add(gameImage);
                gameButton.Children.Add(notInstalledText);

                // Only installed games or those with an update pending get a click handler, and
                // the first such game in list order becomes the default selection.
                if (gameDefinition.Status == GameStatus.Installed || gameDefinition.Status == GameStatus.UpdateAvailable)
                {
                    if (string.IsNullOrEmpty(gameSelected))
                    {
                        gameSelected = gameButton.Name;
                    }
                    notInstalledText.Visibility = Visibility.Hidden;
                    gameImage.Opacity = 1;
                    gameButton.MouseUp += Grid_Clicked;
                }
                else
                {
                    notInstalledText.Visibility = Visibility.Visible;
                    gameImage.Opacity = 0.2;
                    // Disabling the border marks the tile as unavailable, and IsSelected uses that
                    // flag to leave this darker background untouched when deselecting.
                    border.IsEnabled = false;
                    border.Background = new SolidColorBrush(Color.FromRgb(17, 18, 19));
                }

                GamesButtons.Children.Add(gameButton);

                // Only the default tile matches, so this simulated click fires once per rebuild
                // and raises GameIsSelected. Tiles added after it are not yet in the panel when it
                // repaints, so they keep the normal background set above.
                if (gameButton.Name == gameSelected)
                {
                    if (gameDefinition.Status == GameStatus.Installed || gameDefinition.Status == GameStatus.UpdateAvailable)
                    {
                        Grid_Clicked(gameButton, null);
                    }
                }
            }
        }

        /// <summary>
        /// Same rebuild as InitializeGamesButtons, but tiles are named with the unmodified game
        /// name and the logo comes from PhenomenaDataPath, a folder and the GameLogo file. The
        /// folder is the game name, except that names containing one fixed substring map to a
        /// single fixed folder.
        /// </summary>
        public void InitializeGamesButtons_old()
        {
            GamesButtons.Children.Clear();
            gameSelected = "";

            if (MainPage.gameDefinitions == null)
            {
                return;
            }

            foreach (GameDefinition gameDefinition in MainPage.gameDefinitions)
            {
                Grid gameButton = new Grid();
                gameButton.Name = gameDefinition.GameName;

                Image gameImage = new Image();
                string folder = gameDefinition.GameName;
                if (gameDefinition.GameName.Contains("Gravity"))
                {
                    folder = "GravityLeagueLBE";
                }

                // The path is joined by plain concatenation, so PhenomenaDataPath must already end
                // with a separator.
                if (File.Exists(GlobalValues.PhenomenaDataPath + folder + "\\" + gameDefinition.GameLogo))
                {
                    string gameLogoPath = GlobalValues.PhenomenaDataPath + folder + "\\" + gameDefinition.GameLogo;
                    gameImage.Source = new BitmapImage(new Uri(gameLogoPath));
                    gameImage.Margin = new Thickness(15, 15, 15, 15);
                }

                Border border = new Border()
                {
                    BorderBrush = null,
                    Background = new SolidColorBrush(Color.FromRgb(30, 31, 36)),
                    Margin = new Thickness(5, 0, 5, 0),
                    CornerRadius = new CornerRadius(6),
                    IsEnabled = true,
                    Height = 120
                };

                TextBlock notInstalledText = new TextBlock
                {
                    Text = "Not installed",
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
                    FontSize = 20,
                    TextAlignment = TextAlignment.Center
                };

                gameButton.Children.Add(border);
                gameButton.Children.Add(gameImage);
                gameButton.Children.Add(notInstalledText);

                if (gameDefinition.Status == GameStatus.Installed || gameDefinition.Status == GameStatus.UpdateAvailable)
                {
                    if (gameSelected == "")
                    {
                        gameSelected = gameDefinition.GameName;
                    }

                    notInstalledText.Visibility = Visibility.Hidden;
                    gameImage.Opacity = 1;
                    gameButton.MouseUp += Grid_Clicked;
                }
                else
                {
                    notInstalledText.Visibility = Visibility.Visible;
                    gameImage.Opacity = 0.2;
                    border.IsEnabled = false;
                    border.Background = new SolidColorBrush(Color.FromRgb(17, 18, 19));
                }

                GamesButtons.Children.Add(gameButton);

                if (gameButton.Name == gameSelected && (gameDefinition.Status == GameStatus.Installed || gameDefinition.Status == GameStatus.UpdateAvailable))
                {
                    Grid_Clicked(gameButton, null);
                }
            }
        }

        /// <summary>
        /// Also called directly with a null event argument, which works because e is never read.
        /// The sender must be a Grid, otherwise the Name access throws.
        /// </summary>
        private void Grid_Clicked(object sender, MouseButtonEventArgs e)
        {
            Grid gameButton = sender as Grid;
            string gameSelectedName = gameButton.Name;
            gameSelected = gameSelectedName;

            if (GameIsSelected != null)
            {
                // The event fires before the tiles are repainted.
                GameIsSelected(this, EventArgs.Empty);
            }

            // Each child is cast to Grid, so the panel must hold only tiles built by the rebuild
            // methods.
            foreach (Grid item in GamesButtons.Children)
            {
                if (item.Name == gameSelectedName)
                {
                    IsSelected(item, true);
                }
                else
                {
                    IsSelected(item, false);
                }
            }
        }

        /// <summary>
        /// The selected tile turns blue (0, 107, 253). A deselected tile returns to the normal dark
        /// colour only if its border is enabled, so not-installed tiles keep their darker look.
        /// </summary>
        private void IsSelected(Grid game, bool isSelected)
        {
            Border border = (Border)game.Children[0];
            if (isSelected)
            {
                border.Background = new SolidColorBrush(Color.FromRgb(0, 107, 253));
            }
            else
            {
                if (border.IsEnabled)
                    border.Background = new SolidColorBrush(Color.FromRgb(30, 31, 36));
            }
        }
    }
}
