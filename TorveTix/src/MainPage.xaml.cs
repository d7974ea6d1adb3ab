using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;

namespace TorveTix
{
    /// <summary>
    /// The games (tiles of the installed ones, a list of the others), the current game's actions and
    /// the groups.
    /// </summary>
    public partial class MainPage : UserControl
    {
        public static List<GameDefinition> gameDefinitions;
        public GameDefinition currentGame;
        public string gameToInstall;

        public MainPage()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            await RefreshGameList();
            GameSelection.ReloadButtons();
            LoadCurrentGame();
            groupSelection.GetGroup();

            GameDefinition game = gameDefinitions?.FirstOrDefault(g => g.GameName == gameToInstall);
            gameToInstall = null;
            if (game != null)
            {
                currentGame = game;
                LoadCurrentGame();
                actionButtons.StartActionForGame(game);
            }
        }

        /// <summary>
        /// Loads the catalogue from the download domain and sets each game's status from this
        /// machine. A game that is downloading or installing keeps its definition.
        /// </summary>
        public async Task RefreshGameList()
        {
            List<GameDefinition> games;
            using HttpClient client = new HttpClient() { Timeout = TimeSpan.FromSeconds(20) };
            try
            {
                games = JsonConvert.DeserializeObject<List<GameDefinition>>(await client.GetStringAsync(GlobalValues.DownloadDomain + "getgames.php"));
            }
            catch (Exception e)
            {
                GlobalFunctions.DisplayError(Localization.rm.GetString("Error"), "The game list could not be loaded.", e.Message);
                return;
            }

            for (int i = 0; i < games.Count; i++)
            {
                GameDefinition previous = gameDefinitions?.FirstOrDefault(g => g.GameId == games[i].GameId);
                if (previous != null && (previous.Status == GameStatus.Downloading || previous.Status == GameStatus.Paused || previous.Status == GameStatus.Installing
                    || previous.Status == GameStatus.Updating || previous.Status == GameStatus.PauseUpdating))
                {
                    games[i] = previous;
                    continue;
                }
                SetStatus(games[i]);
                await SaveLogo(client, games[i]);
            }

            gameDefinitions = games;
            OtherGames.ItemsSource = games.Where(g => g.Status != GameStatus.Installed && g.Status != GameStatus.UpdateAvailable).ToList();
        }

        /// <summary>
        /// Installed: its saved gameInfo.json names an install folder that exists; UpdateAvailable
        /// when the catalogue entry differs from it. Else Downloaded when its archive is there,
        /// NotAvailable without a download address, NotDownloaded otherwise.
        /// </summary>
        private static void SetStatus(GameDefinition game)
        {
            string infoFile = Path.Combine(GlobalValues.PhenomenaDataPath, game.GameName, "gameInfo.json");
            GameDefinition saved = File.Exists(infoFile) ? JsonConvert.DeserializeObject<GameDefinition>(File.ReadAllText(infoFile)) : null;

            if (saved != null && !string.IsNullOrEmpty(saved.InstallLocation) && Directory.Exists(saved.InstallLocation))
            {
                game.InstallLocation = saved.InstallLocation;
                game.Status = GameStatus.Installed;
                saved.Status = GameStatus.Installed;
                if (JsonConvert.SerializeObject(game) != JsonConvert.SerializeObject(saved))
                {
                    game.Status = GameStatus.UpdateAvailable;
                }
            }
            else if (string.IsNullOrEmpty(game.DownloadURL))
            {
                game.Status = GameStatus.NotAvailable;
            }
            else if (File.Exists(GlobalValues.DownloadLocation + game.GameName + ".zip"))
            {
                game.Status = GameStatus.Downloaded;
            }
            else
            {
                game.Status = GameStatus.NotDownloaded;
            }
        }

        /// <summary>
        /// Saves the game's logo where the tiles read it, when it is missing.
        /// </summary>
        private static async Task SaveLogo(HttpClient client, GameDefinition game)
        {
            string logo = Path.Combine(GlobalValues.DownloadLocation, game.GameId.ToString(), "logo_color.png");
            if (File.Exists(logo) || string.IsNullOrEmpty(game.GameLogo))
            {
                return;
            }

            try
            {
                byte[] image = await client.GetByteArrayAsync(new Uri(new Uri(GlobalValues.DownloadDomain), game.GameLogo));
                Directory.CreateDirectory(Path.GetDirectoryName(logo));
                File.WriteAllBytes(logo, image);
            }
            catch (Exception e)
            {
                Helpers.Logging.LogException(e, false);
            }
        }

        /// <summary>
        /// Gives the current game to ActionButtons. After the list was reloaded, the current game is
        /// found again by its id, else by the tile selected, else the first game is taken.
        /// </summary>
        public void LoadCurrentGame()
        {
            if (gameDefinitions == null || gameDefinitions.Count == 0)
            {
                GameContent.Visibility = Visibility.Collapsed;
                return;
            }

            string selected = gameSelection.gameSelected;
            currentGame = gameDefinitions.FirstOrDefault(g => g.GameId == currentGame?.GameId)
                ?? gameDefinitions.FirstOrDefault(g => g.GameName == selected || g.GameName.Replace(" ", "") == selected)
                ?? gameDefinitions[0];

            GameContent.Visibility = Visibility.Visible;
            actionButtons.SetProgressBar(progressBar);
            actionButtons.SetGameDefinition(currentGame);
        }

        private void GameSelection_GameIsSelected(object sender, EventArgs e)
        {
            // LoadCurrentGame then takes the game of the tile selected.
            currentGame = null;
            LoadCurrentGame();
        }

        private void OtherGames_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (OtherGames.SelectedItem is GameDefinition game)
            {
                currentGame = game;
                LoadCurrentGame();
            }
        }
    }
}
