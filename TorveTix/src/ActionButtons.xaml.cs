/*
 * Drives the per-game action area of a WPF launcher: a main button whose text, style and click
 * behaviour follow the game's GameStatus, an optional second download button, and one launch
 * button per executable of an installed game. Clicks go to StartActionForGame, which moves the
 * status (for example NotDownloaded to Downloading, Downloading to Paused), starts or pauses one
 * shared Downloader, and then re-renders. A game in Downloaded is passed to InstallGame, which
 * runs an external installer process and reads its output lines to reach InstallComplete or to
 * reset the game to NotDownloaded. The fields currentGame (the game on screen), downloadedGame
 * (the game being installed) and isInstalling are shared across these handlers. SetProgressBar
 * must be called before SetControls or SetDownloader, because both use progressBar without a null
 * check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TorveTix
{
    /// <summary>
    /// Logique d'interaction pour actionbuttons.xaml
    /// </summary>
    public partial class ActionButtons : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Read by SetDownloader_old. It is set to false by any failed disk-space check there, and
        /// set back to true only on the path that passes all the checks.
        /// </summary>
        private bool canDownload = true;
        /// <summary>
        /// Game currently shown. It is assigned by SetGameDefinition and read by the click
        /// handlers, so those handlers act on this game rather than on whatever game a button was
        /// built for.
        /// </summary>
        public GameDefinition currentGame;
        /// <summary>
        /// Game being installed. It is set by InstallGame and by the downloader callbacks, and read
        /// by the installer output handlers, which may run after currentGame has changed.
        /// </summary>
        private GameDefinition downloadedGame;
        /// <summary>
        /// Only one downloader is kept. SetDownloader replaces it only when it is not running, so
        /// pause and resume reuse the same instance.
        /// </summary>
        private Downloader downloader;
        private ProgressBar progressBar;
        /// <summary>
        /// Guard that stops a second InstallGame from starting while an installer is running. It is
        /// cleared on completion or on any installer failure path.
        /// </summary>
        private bool isInstalling = false;
        /// <summary>
        /// Download variant chosen for the current action. It is set from the button that was
        /// clicked, and InstallComplete sets it again from a marker file.
        /// </summary>
        public bool IsQuest = false;
        public ActionButtons()
        {
            InitializeComponent();
        }

        private void BtnDownload_Click(object sender, RoutedEventArgs e)
        {
            // The main button passes false, so the DownloadURL is used when a new download or
            // update starts.
            StartActionForGame(currentGame, false);
        }

        private void BtnDownloadQuest_Click(object sender, RoutedEventArgs e)
        {
            StartActionForGame(currentGame, true);
        }
        /// <summary>
        /// Status state machine for a click: NotDownloaded and UpdateAvailable create a downloader
        /// and start it, Downloading and Updating pause, Paused and PauseUpdating resume, and
        /// Downloaded installs. Installed, Installing and NotAvailable fall through without a
        /// change. In every case the controls are then re-rendered through UpdateControls. The
        /// status is set before Start or Pause is called, so the button text reflects the new state
        /// even though the download runs asynchronously.
        /// </summary>
        public void StartActionForGame(GameDefinition game, bool isQuest = false)
        {
            // The URL is picked up front but used only by the two branches that create a
            // downloader. The pause and resume branches ignore it and keep the existing
            // downloader's URL.
            string downloadUrl = isQuest ? game.DownloadQuestURL : game.DownloadURL;

            switch (game.Status)
            {
                case GameStatus.NotDownloaded:
                    IsQuest = isQuest;
                    // If a downloader is still running, SetDownloader returns without replacing
                    // it, and Start is then called on the old instance.
                    SetDownloader(game, downloadUrl);
                    game.Status = GameStatus.Downloading;
                    downloader?.Start();
                    break;
                case GameStatus.Downloading:
                    game.Status = GameStatus.Paused;
                    downloader?.Pause();
                    break;
                case GameStatus.Paused:
                    game.Status = GameStatus.Downloading;
                    downloader?.Start();
                    break;
                case GameStatus.Downloaded:
                    InstallGame(game);
                    break;
                case GameStatus.Updating:
                    game.Status = GameStatus.PauseUpdating;
                    downloader?.Pause();
                    break;
                case GameStatus.PauseUpdating:
                    game.Status = GameStatus.Updating;
                    downloader?.Start();
                    break;
                case GameStatus.UpdateAvailable:
                    IsQuest = isQuest;
                    SetDownloader(game, downloadUrl);
                    game.Status = GameStatus.Updating;
                    downloader?.Start();
                    break;
            }
            UpdateControls(game);
        }

        // Method to update button content and states
        private void ConfigureButton(string content, bool isEnabled)
        {
            BtnDownload.Content = content;
            BtnDownload.IsEnabled = isEnabled;
            BtnDownload.Visibility = System.Windows.Visibility.Visible;
            BtnDownloadQuest.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Renders with fixed English labels and keeps the current button style, unlike
        /// SetControls, which uses localized text and per-state styles. For Installed, the main
        /// button is left as it was and only the executable buttons are rebuilt.
        /// </summary>
        public void UpdateControls(GameDefinition game)
        {
            switch (game.Status)
            {
                case GameStatus.NotAvailable:
                    ConfigureButton("Coming Soon", false);
                    break;
                case GameStatus.NotDownloaded:
                    ConfigureButton("Download", true);
                    break;
                case GameStatus.Downloading:
                case GameStatus.Updating:
                    ConfigureButton("Pause", true);
                    break;
                case GameStatus.Paused:
                case GameStatus.PauseUpdating:
                    ConfigureButton("Resume Download", true);
                    break;
                case GameStatus.Downloaded:
                    ConfigureButton("Install", true);
                    break;
                case GameStatus.Installing:
                    ConfigureButton("Installing...", false);
                    break;
                case GameStatus.Installed:
                    PopulateGameExecutables(game); // Populate executable buttons for installed games
                    break;
                case GameStatus.UpdateAvailable:
                    ConfigureButton("Update", true);
                    PopulateGameExecutables(game); // Show executables even if an update is available
                    break;
            }

            // Update progress bar if it exists
            progressBar?.SetProgressBar(game);
        }

        public void UninstallButton_Click(object sender, RoutedEventArgs e)
        {
            // The arguments are keys passed to DisplayChoice. Only an explicit true proceeds, so a
            // null or false result cancels the uninstall.
            bool? value = GlobalFunctions.DisplayChoice(
                "UninstallTitle",
                "UninstallGameInformation"
            );
            if (value == true)
            {
                UninstallGame(currentGame);
            }
        }

        /// <summary>
        /// Rebuilds one button per entry in game.Executables. Each button's Name encodes its index
        /// (Button_0, Button_1, and so on), and GameButton_Click parses that index back out.
        /// FindResource throws if the "ButtonVRArena" style cannot be found.
        /// </summary>
        private void PopulateGameExecutables(GameDefinition game)
        {
            ExecutableButtons.Children.Clear();

            for (int i = 0; i < game.Executables.Count; i++)
            {
                var button = new System.Windows.Controls.Button
                {
                    Name = $"Button_{i}",
                    Content = game.Executables[i],
                    Height = 56,
                    Width = 216,
                    FontSize = 20,
                    Margin = new Thickness(0, 0, 15, 0),
                    Style = FindResource("ButtonVRArena") as Style
                };

                button.Click += GameButton_Click;
                ExecutableButtons.Children.Add(button);
            }
        }

        private void GameButton_Click(object sender, RoutedEventArgs e)
        {
            // A game with no recorded install location cannot resolve a relative executable path,
            // so the launch stops with a message.
            if (string.IsNullOrEmpty(currentGame.InstallLocation))
            {
                GlobalFunctions.DisplayInfo("Error", "Installation location is missing.");
                return;
            }

            var clickedButton = sender as Button;
            // "Button_" is seven characters long, so for a button named "Button_3" this gives
            // Substring(7) = "3", which is index 3 into currentGame.Executables.
            int buttonIndex = int.Parse(clickedButton.Name.Substring(7)); // Extract the executable index from button name

            // Construct the executable path
            string executablePath = Path.Combine(currentGame.InstallLocation, currentGame.Executables[buttonIndex]);

            // Ensure the executable exists
            if (!File.Exists(executablePath))
            {
                GlobalFunctions.DisplayInfo("Error", "Executable not found. Please redownload the game.");
                return;
            }

            // Launch the game
            LaunchGameExecutable(executablePath);
        }

        /// <summary>
        /// UseShellExecute lets the shell open the path. The working directory is set to the
        /// executable's own folder, so relative file lookups by the game resolve next to it.
        /// </summary>
        private void LaunchGameExecutable(string path)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = path,
                WorkingDirectory = Path.GetDirectoryName(path),
                UseShellExecute = true
            };

            Process.Start(startInfo);
        }

        /// <summary>
        /// Shows the uninstall button. CloseInfo collapses it again, so it is visible only between
        /// these two mouse events.
        /// </summary>
        void OpenInfo(object sender, MouseEventArgs e)
        {
            uninstallButton.Visibility = System.Windows.Visibility.Visible;
        }

        void CloseInfo(object sender, MouseEventArgs e)
        {
            uninstallButton.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Localized renderer. Each status maps to a main-button visibility, an enabled flag, a
        /// style key and a label, with a trailing space appended to the label. For NotDownloaded,
        /// the second download button appears only when DownloadQuestURL is non-empty. Installed
        /// and UpdateAvailable also show the redownload button and the executable buttons, while
        /// Updating clears the executable buttons so no game can be launched mid-update.
        /// </summary>
        private void SetControls(GameDefinition game)
        {
            switch (game.Status)
            {
                case GameStatus.NotAvailable:
                    SetControls(System.Windows.Visibility.Visible, false, "ButtonVRArena", Localization.rm.GetString("ComingSoon") + " ");
                    break;
                case GameStatus.NotDownloaded:
                    if (string.IsNullOrEmpty(game.DownloadQuestURL))
                    {
                        SetControls(System.Windows.Visibility.Visible, true, "ButtonVRArena", Localization.rm.GetString("Download") + " ");
                    }
                    else
                    {
                        SetControlsQuest(System.Windows.Visibility.Visible, true, "ButtonVRArena", Localization.rm.GetString("Download") + " ", true);
                    }
                    break;
                case GameStatus.Downloading:
                    SetControls(System.Windows.Visibility.Visible, true, "ButtonVRArenaPause", Localization.rm.GetString("Pause") + " ");
                    break;
                case GameStatus.Paused:
                    SetControls(System.Windows.Visibility.Visible, true, "ButtonVRArena", Localization.rm.GetString("ResumeDowload") + " ");
                    break;
                case GameStatus.Downloaded:
                    SetControls(System.Windows.Visibility.Visible, true, "ButtonVRArena", Localization.rm.GetString("Install") + " ");
                    break;
                case GameStatus.Installing:
                    SetControls(System.Windows.Visibility.Visible, false, "ButtonVRArena", Localization.rm.GetString("Installing") + " ");
                    break;
                case GameStatus.Installed:
                    // The main button is collapsed here, so its "Download" label is not visible.
                    // The executable buttons become the main actions.
                    SetControls(System.Windows.Visibility.Collapsed, true, "ButtonVRArena", Localization.rm.GetString("Download") + " ", System.Windows.Visibility.Visible);
                    PopulateGameExecutables(game);
                    break;
                case GameStatus.UpdateAvailable:
                    SetControls(System.Windows.Visibility.Visible, true, "ButtonVRArenaUpdate", Localization.rm.GetString("Update") + " ", System.Windows.Visibility.Visible);
                    PopulateGameExecutables(game);
                    break;
                case GameStatus.Updating:
                    SetControls(System.Windows.Visibility.Visible, true, "ButtonVRArenaPause", Localization.rm.GetString("Pause") + " ");
                    ExecutableButtons.Children.Clear();
                    break;
                case GameStatus.PauseUpdating:
                    SetControls(System.Windows.Visibility.Visible, true, "ButtonVRArena", Localization.rm.GetString("ResumeDowload") + " ");
                    break;
            }
            // There is no null check here, unlike UpdateControls, so SetProgressBar must have been
            // called first.
            progressBar.SetProgressBar(game);
        }

        /// <summary>
        /// Builds the downloader for a new download or update. The output path is plain
        /// concatenation, so DownloadLocation must end with a separator: for example, "C:\Dl\" +
        /// "Arena" + ".zip" gives "C:\Dl\Arena.zip". 10000 is passed to Downloader unchanged.
        /// </summary>
        private void SetDownloader(GameDefinition game, string url)
        {
            if (downloader?.IsRunning == true) return;

            string outputPath = GlobalValues.DownloadLocation + game.GameName + ".zip";

            downloader = new Downloader(url, outputPath, game, 10000);
            downloader.DownloadedSizeChanged += progressBar.Downloader_DownloadedSizeChanged;
            // On completion this handler only marks the game Downloaded and re-renders.
            // Installation waits for the next click, which StartActionForGame routes to
            // InstallGame.
            downloader.DownloadComplete += (_, __) =>
            {
                game.Status = GameStatus.Downloaded;
                UpdateControls(game);
            };
            downloader.ErrorOnDownload += Downloader_ErrorOnDownload;
        }

        /// <summary>
        /// Variant that picks the URL from the IsQuest field and checks disk space before wiring
        /// events. On completion, through Downloader_DownloadComplete, it installs immediately.
        /// </summary>
        private void SetDownloader_old(GameDefinition game)
        {
            if (downloader?.IsRunning == true) return;

            string url = IsQuest ? game.DownloadQuestURL : game.DownloadURL;
            Trace.WriteLine("------------- Download URL: " + url + " ----------------");
            string extension = ".zip";
            downloader = new Downloader(url,
                GlobalValues.DownloadLocation + game.GameName + extension, game, 10000);

            // Bytes still to fetch. For example, with ContentLength 4 GB and BytesWritten 1 GB,
            // the download drive needs 3 GB free.
            long availableSize = downloader.ContentLength - downloader.BytesWritten;
            if (AvailableSize(GlobalValues.DownloadLocation) < availableSize)
            {
                GlobalFunctions.DisplayInfo(Localization.rm.GetString("InsufficientSizeErrorTitle"),
                    Localization.rm.GetString("InsufficientDownloadSize"));
                canDownload = false;
            }

            // The install drive must hold twice the full archive size. With ContentLength 4 GB,
            // that is 8 GB free.
            if (AvailableSize(GlobalValues.InstallLocation) < downloader.ContentLength * 2)
            {
                GlobalFunctions.DisplayInfo(Localization.rm.GetString("InsufficientSizeErrorTitle2"),
                    Localization.rm.GetString("InsufficienctInstallSize"));
                canDownload = false;
            }

            // Combined check across both locations. With the numbers above, the free space on the
            // two drives must total at least 3 + 8 = 11 GB.
            if (AvailableSize(GlobalValues.DownloadLocation) + AvailableSize(GlobalValues.InstallLocation) < availableSize + downloader.ContentLength * 2)
            {
                GlobalFunctions.DisplayInfo(Localization.rm.GetString("InsufficientSizeErrorTitle2"),
                    Localization.rm.GetString("InsufficienctInstallSize"));
                canDownload = false;
            }


            // On failure the game is reset to NotDownloaded and re-rendered, and no event handlers
            // are attached to the new downloader.
            if (!canDownload)
            {
                game.Status = GameStatus.NotDownloaded;
                SetControls(game);
                return;
            }

            canDownload = true;
            progressBar.SetHeadsetType(IsQuest);
            downloader.DownloadedSizeChanged += progressBar.Downloader_DownloadedSizeChanged;
            downloader.DownloadComplete += Downloader_DownloadComplete;
            downloader.ErrorOnDownload += Downloader_ErrorOnDownload;
        }

        /// <summary>
        /// Sets the main and redownload buttons directly. The second download button is always
        /// collapsed and disabled here, whatever the game offers.
        /// </summary>
        public void SetControls(Visibility visibilityBtnDownload, bool isEnable, string ressource, string content, Visibility visibilityBtnRedownload = System.Windows.Visibility.Collapsed)
        {
            BtnDownload.Visibility = visibilityBtnDownload;
            RedownloadButton.Visibility = visibilityBtnRedownload;
            BtnDownload.IsEnabled = isEnable;
            BtnDownload.Style = FindResource(ressource) as Style;
            BtnDownload.Content = content;
            BtnDownloadQuest.Visibility = Visibility.Collapsed;
            BtnDownloadQuest.IsEnabled = false;
            BtnDownloadQuest.Content = "Quest Download";
        }

        /// <summary>
        /// Same as SetControls, except that QuestAvailability decides whether the second download
        /// button is shown, enabled, and labelled "Quest Download" or "Coming Soon".
        /// </summary>
        public void SetControlsQuest(Visibility visibilityBtnDownload, bool isEnable, string ressource, string content, bool QuestAvailability, Visibility visibilityBtnRedownload = System.Windows.Visibility.Collapsed)
        {
            BtnDownload.Visibility = visibilityBtnDownload;
            RedownloadButton.Visibility = visibilityBtnRedownload;
            BtnDownload.IsEnabled = isEnable;
            BtnDownload.Style = FindResource(ressource) as Style;
            BtnDownload.Content = content;
            BtnDownloadQuest.Visibility = QuestAvailability ? Visibility.Visible : Visibility.Collapsed;
            BtnDownloadQuest.IsEnabled = QuestAvailability;
            BtnDownloadQuest.Content = QuestAvailability ? "Quest Download" : "Coming Soon";
        }

        private void PopulateGameButtons(GameDefinition game)
        {
            ExecutableButtons.Children.Clear();
        }

        /// <summary>
        /// Installs from the downloaded zip by running GlobalValues.InstallerAppGames as a child
        /// process. Without administrator rights, Elevate first relaunches the application with
        /// install arguments and kills this process. The IsQuest.txt marker under
        /// PhenomenaDataPath\GameName is created or removed before the isInstalling guard, so it is
        /// updated even when a repeat call returns early.
        /// </summary>
        private void InstallGame(GameDefinition gameToInstall)
        {
            if (!IsAdministrator())
            {
                Elevate("NoLogin Install " + gameToInstall.GameName);
            }
            if (IsQuest)
            {
                string isQuestFile = Path.GetFullPath(Path.Combine(Path.Combine(GlobalValues.PhenomenaDataPath, gameToInstall.GameName), "IsQuest.txt"));
                if (!File.Exists(isQuestFile))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(isQuestFile));
                    // File.Create returns an open stream, and disposing it at once leaves an empty
                    // marker file that is not held open.
                    File.Create(isQuestFile).Dispose();
                }
            }
            else
            {
                string isQuestFile = Path.GetFullPath(Path.Combine(Path.Combine(GlobalValues.PhenomenaDataPath, gameToInstall.GameName), "IsQuest.txt"));
                if (File.Exists(isQuestFile))
                {
                    File.Delete(isQuestFile);
                }
            }
            if (isInstalling) return;

            isInstalling = true;

            // The status is checked only after isInstalling has been set to true.
            if (gameToInstall.Status == GameStatus.Installing)
            {
                return;
            }

            gameToInstall.Status = GameStatus.Installing;
            downloadedGame = gameToInstall;

            // Renders the disabled "Installing" state before the installer starts.
            SetControls(gameToInstall);

            string extension = ".zip";
            string FilePath = GlobalValues.DownloadLocation + gameToInstall.GameName + extension;
            string outputPath = GlobalValues.InstallLocation;
            // When the install path ends in a backslash, a second one is appended. Inside the
            // quoted argument, a lone trailing backslash would escape the closing quote under
            // Windows command-line parsing, while a doubled one yields a single backslash. For
            // example, D:\Games\ becomes "D:\Games\\".
            if (outputPath.Substring(outputPath.Length - 1) == @"\")
            {
                outputPath += @"\";
            }

            // Output and error are redirected and read line by line through the two handlers,
            // which requires UseShellExecute to be false. Verb is set here as well.
            ProcessStartInfo procStartInfo = new ProcessStartInfo
            {
                FileName = GlobalValues.InstallerAppGames,
                Arguments = "\"" + FilePath + "\" \"" + outputPath + "\" \"None\" 0",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                Verb = "runas"
            };

            Process process = new Process() { StartInfo = procStartInfo };
            process.OutputDataReceived += Proc_OutputDataReceived;
            process.ErrorDataReceived += Proc_ErrorDataReceived;
            // Start is called before BeginOutputReadLine and BeginErrorReadLine, as asynchronous
            // reading requires. The method returns without waiting for the installer, and the rest
            // of the flow happens in the handlers.
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>
        /// Failure path for a download error. It resets downloadedGame to NotDownloaded, re-renders
        /// on the UI thread, deletes the partial zip, and shows an error.
        /// </summary>
        void ErrorOnInstall(GameDefinition game)
        {
            SetControls(game);
            downloadedGame.Status = GameStatus.NotDownloaded;
            Dispatcher.Invoke(() =>
            {
                SetControls(downloadedGame);
            });

            File.Delete(GlobalValues.DownloadLocation + downloadedGame.GameName + ".zip");
            GlobalFunctions.DisplayError(Localization.rm.GetString("ErrorOnDecoding"),
                Localization.rm.GetString("ErrorOnDecoding_UninstallInformation"), "error");
        }

        /// <summary>
        /// A game that is already updating or paused mid-update is left alone, so an in-progress
        /// update does not lose its state.
        /// </summary>
        public void CheckForUpdate(GameDefinition gameToUpdate)
        {
            if (gameToUpdate.Status == GameStatus.Updating || gameToUpdate.Status == GameStatus.PauseUpdating)
            {
                return;
            }
            gameToUpdate.Status = GameStatus.UpdateAvailable;
            SetControls(gameToUpdate);
        }

        /// <summary>
        /// Deletes the install folder InstallLocation\GameName recursively, including all
        /// subfolders, if that folder exists. It then marks the game NotDownloaded. The downloaded
        /// zip is left in place.
        /// </summary>
        public void UninstallGame(GameDefinition game)
        {
            string gamePath = Path.Combine(GlobalValues.InstallLocation, game.GameName);
            
            if (Directory.Exists(gamePath))
            {
                Directory.Delete(gamePath, true);
            }

            game.Status = GameStatus.NotDownloaded;
            UpdateControls(game);
        }

        /// <summary>
        /// Variant that, after possibly elevating, deletes the zip and truncates the game's .apk
        /// files to zero bytes instead of deleting them. It then clears InstallLocation, writes
        /// gameInfo.json, and rebuilds the main page by hiding the content, refreshing the list,
        /// reloading buttons and the current game, and showing the content again.
        /// </summary>
        public async void UninstallGame_old(GameDefinition gameToUninstall)
        {
            // Check if the application is running as an administrator
            if (!IsAdministrator())
            {
                Elevate("NoLogin UnInstall " + gameToUninstall.GameName);
            }
            if (!Directory.Exists(GlobalValues.DownloadLocation))
            {
                Directory.CreateDirectory(GlobalValues.DownloadLocation);
            }
            if (File.Exists(GlobalValues.DownloadLocation + gameToUninstall.GameName + ".zip"))
            {
                File.Delete(GlobalValues.DownloadLocation + gameToUninstall.GameName + ".zip");
            }
            // The .apk paths are built from currentGame, while the zip path and the serialized
            // record use gameToUninstall.
            if (Directory.Exists(GlobalValues.PhenomenaDataPath + currentGame.GameName))
            {
                string apkpath = GlobalValues.PhenomenaDataPath + currentGame.GameName + "\\" + currentGame.GameName + ".apk";
                string apkpathQuest = GlobalValues.PhenomenaDataPath + currentGame.GameName + "\\" + currentGame.GameName + "Quest.apk";
                if (File.Exists(apkpath))
                {
                    CustomLogger.Log("---- Uninstalling Focus 3: " + apkpath + " -------", "General");
                    OverrideFileToZeroBytes(apkpath);
                }
                if (File.Exists(apkpathQuest))
                {
                    CustomLogger.Log("---- Uninstalling Quest: " + apkpathQuest + " -------", "General");
                    OverrideFileToZeroBytes(apkpathQuest);
                }
            }

            gameToUninstall.Status = GameStatus.NotDownloaded;
            SetControls(gameToUninstall);
            ExecutableButtons.Children.Clear();
            gameToUninstall.InstallLocation = "";
            // The cleared InstallLocation is persisted, so the game reloads as not installed.
            GlobalFunctions.SerializeFile(GlobalValues.PhenomenaDataPath + gameToUninstall.GameName, "\\gameInfo.json", gameToUninstall, gameToUninstall.GetType());

            HeadsetManagement.USBDetector.Instance._MainWindow.mainPage.GameContent.Visibility = System.Windows.Visibility.Collapsed;
            await HeadsetManagement.USBDetector.Instance._MainWindow.mainPage.RefreshGameList();
            GameSelection.ReloadButtons();
            HeadsetManagement.USBDetector.Instance._MainWindow.mainPage.LoadCurrentGame();
            HeadsetManagement.USBDetector.Instance._MainWindow.mainPage.GameContent.Visibility = System.Windows.Visibility.Visible;
            HeadsetManagement.USBDetector.Instance.RefreshConnectedDevices();
        }

        /// <summary>
        /// FileMode.Truncate opens an existing file and sets its length to zero. It throws if the
        /// file does not exist, which is why the callers check File.Exists first.
        /// </summary>
        public void OverrideFileToZeroBytes(string filePath)
        {
            using (FileStream fs = new FileStream(filePath, FileMode.Truncate)) 
            {
                // The FileMode.Truncate will shrink the file to zero bytes
            } // The using statement ensures that the FileStream is closed properly
        }

        /// <summary>
        /// Must be called before SetGameDefinition or any download, because SetControls and
        /// SetDownloader use progressBar directly.
        /// </summary>
        public void SetProgressBar(ProgressBar _progressBar)
        {
            progressBar = _progressBar;
        }
        /// <summary>
        /// Entry point when a game is selected. It clears the old game's executable buttons, shows
        /// "--" until LoadSession supplies data, and renders the new game's state.
        /// </summary>
        public void SetGameDefinition(GameDefinition gameDefinition)
        {
            currentGame = gameDefinition;
            ExecutableButtons.Children.Clear();
            Sessions.Text = "--";
            LoadSession(currentGame);
            SetControls(currentGame);
        }

        /// <summary>
        /// Runs on the UI thread through Dispatcher.Invoke from the output handler. It records the
        /// full install path, marks the game Installed, and saves gameInfo.json under
        /// PhenomenaDataPath\GameName. It then sets IsQuest from IsQuest.txt under
        /// InstallLocation\GameName, shows an install prompt with the matching headset text,
        /// releases isInstalling, and rebuilds the main page.
        /// </summary>
        async void InstallComplete()
        {
            downloadedGame.InstallLocation = Path.GetFullPath(Path.Combine(
                GlobalValues.InstallLocation, downloadedGame.GameName));
            downloadedGame.Status = GameStatus.Installed;

            SetControls(downloadedGame);

            GlobalFunctions.SerializeFile(GlobalValues.PhenomenaDataPath + downloadedGame.GameName, "\\gameInfo.json",
    downloadedGame, downloadedGame.GetType());

            string path = Path.GetFullPath(Path.Combine(Path.Combine(GlobalValues.InstallLocation, downloadedGame.GameName), "IsQuest.txt"));
            if (File.Exists(path))
            {
                IsQuest = true;
            }
            else
            {
                IsQuest = false;
            }

            string headsettype = "";
            if (!IsQuest)
            {
                headsettype = Localization.rm.GetString("OnYourViveFocus") + "";
            }
            else
            {
                headsettype = Localization.rm.GetString("OnYourQuestHeadset") + "";
            }
            GlobalFunctions.DisplayInfo(Localization.rm.GetString("Information") + " ", Localization.rm.GetString("PleaseInstallOrUpdate") + downloadedGame.GameName + headsettype);
            isInstalling = false;
            HeadsetManagement.USBDetector.Instance._MainWindow.mainPage.GameContent.Visibility = System.Windows.Visibility.Collapsed;
            // The content is hidden while the game list refreshes, then the buttons and current
            // game are reloaded before the content is shown again.
            await HeadsetManagement.USBDetector.Instance._MainWindow.mainPage.RefreshGameList();
            GameSelection.ReloadButtons();
            HeadsetManagement.USBDetector.Instance._MainWindow.mainPage.LoadCurrentGame();
            HeadsetManagement.USBDetector.Instance._MainWindow.mainPage.GameContent.Visibility = System.Windows.Visibility.Visible;
            HeadsetManagement.USBDetector.Instance.RefreshConnectedDevices();
        }

        /// <summary>
        /// Called on a background thread for each installer output line, so every UI update goes
        /// through Dispatcher.Invoke. A null Data signals the end of the stream. Each line is
        /// echoed to the progress bar before the known markers are checked.
        /// </summary>
        private void Proc_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null)
            {
                return;
            }

            Dispatcher.Invoke(() =>
            {
                progressBar.UpdateFileInfoText(e.Data);
            });

            // A file lock reported by the installer returns the game to Downloaded, so the user
            // can close the other program and press Install again.
            if (e.Data.Contains("because it is being used by another process"))
            {
                Dispatcher.Invoke(() =>
                {
                    ProcessInUse(e.Data);
                });
            }

            // "Complete", "PostInstall" and "restarting as admin" are each treated as a successful
            // finish.
            if (e.Data == "Complete")
            {
                Dispatcher.Invoke(() =>
                {
                    InstallComplete();
                });
            }
            else if (e.Data == "PostInstall")
            {
                Dispatcher.Invoke(() =>
                {
                    InstallComplete();

                });
            }
            else if (e.Data == "restarting as admin")
            {
                Dispatcher.Invoke(() =>
                {
                    InstallComplete();
                });
            }
            else if (e.Data.Contains("Found invalid data while decoding"))
            {
                File.Delete(GlobalValues.DownloadLocation + downloadedGame.GameName + ".zip");


                GlobalFunctions.DisplayInfo(Localization.rm.GetString("ErrorOnDecoding") + " ", Localization.rm.GetString("ErrorOnDecoding_UninstallInformation") + " " + e.Data);
                Helpers.Logging.LogException<string>("CORRUPT_DOWNLOAD " + downloadedGame.GameName + " : " + e.Data, false);
                downloadedGame.Status = GameStatus.NotDownloaded;
                isInstalling = false;
                Dispatcher.Invoke(() =>
                {
                    SetControls(downloadedGame);
                });
                (sender as Process).CancelOutputRead();
            }
        }

        /// <summary>
        /// Gets error data from the installer error output and updates UI
        /// </summary>
        private void Proc_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null)
            {
                return;
            }
            else if (e.Data == "")
            {
                return;
            }
            Dispatcher.Invoke(() =>
            {
                progressBar.UpdateFileInfoText("Error :" + e.Data);
            });
            File.Delete(GlobalValues.DownloadLocation + downloadedGame.GameName + ".zip");

            downloadedGame.Status = GameStatus.NotDownloaded;
            isInstalling = false;
            Dispatcher.Invoke(() =>
            {
                SetControls(downloadedGame);
            });
            GlobalFunctions.DisplayError(Localization.rm.GetString("ErrorOnDecoding"),
                Localization.rm.GetString("ErrorOnDecoding_UninstallInformation"), e.Data);
            return;
        }

        /// <summary>
        /// Performs the same steps as Proc_ErrorDataReceived.
        /// </summary>
        private void Proc_ErrorDataReceivedQuest(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null)
            {
                return;
            }
            else if (e.Data == "")
            {
                return;
            }
            Dispatcher.Invoke(() =>
            {
                progressBar.UpdateFileInfoText("Error :" + e.Data);
            });
            File.Delete(GlobalValues.DownloadLocation + downloadedGame.GameName + ".zip");

            downloadedGame.Status = GameStatus.NotDownloaded;
            isInstalling = false;
            Dispatcher.Invoke(() =>
            {
                SetControls(downloadedGame);
            });
            GlobalFunctions.DisplayError(Localization.rm.GetString("ErrorOnDecoding"),
                Localization.rm.GetString("ErrorOnDecoding_UninstallInformation"), e.Data);
            return;
        }

        /// <summary>
        /// Passes this control and the game name to ArenaAppManager.GetSessionInformation.
        /// </summary>
        public void LoadSession(GameDefinition game)
        {
            ArenaAppManager.GetSessionInformation(this, game.GameName);
        }

        /// <summary>
        /// Keeps the zip and returns the game to Downloaded, so Install can be retried. The
        /// installer's message is appended to the text shown.
        /// </summary>
        void ProcessInUse(string errorFull)
        {
            downloadedGame.Status = GameStatus.Downloaded;
            isInstalling = false;
            SetControls(downloadedGame);
            GlobalFunctions.DisplayInfo(Localization.rm.GetString("Error"),
                Localization.rm.GetString("CloseProcessBefore") + errorFull);
        }

        /// <summary>
        /// The game is taken from the downloader's _gameInfo rather than from currentGame, so the
        /// downloaded game is installed even if another game has been selected since. The install
        /// is marshalled onto the UI thread.
        /// </summary>
        private void Downloader_DownloadComplete(object sender, DownloadEventsArgs e)
        {
            Downloader d = sender as Downloader;
            downloadedGame = d._gameInfo;
            downloadedGame.Status = GameStatus.Downloaded;
            Dispatcher.Invoke(() =>
            {
                InstallGame(downloadedGame);
            });
        }

        /// <summary>
        /// As with completion, the game comes from the sender, so the error is applied to the game
        /// that was downloading.
        /// </summary>
        private void Downloader_ErrorOnDownload(object sender, EventArgs e)
        {
            Downloader d = sender as Downloader;
            downloadedGame = d._gameInfo;
            Dispatcher.Invoke(() =>
            {
                ErrorOnInstall(downloadedGame);
            });
        }

        private long AvailableSize(string location)
        {
            return new DriveInfo(location).AvailableFreeSpace;
        }

        /// <summary>
        /// Scans every running process against the SpectatorExe entry of each other game and
        /// returns the first match, or "" if nothing matches. The test is a substring match: a
        /// process named "Arena" matches the executable name "ArenaSpectator.exe".
        /// </summary>
        private string ConflictingProcess(string OpeningExecutable)
        {
            Process[] processArray = Process.GetProcesses();
            foreach (Process process in processArray)
            {
                foreach (GameDefinition game in MainPage.gameDefinitions)
                {
                    if (game != currentGame)
                    {
                        if (game.Executables[GlobalValues.SpectatorExe].Contains(process.ProcessName))
                        {
                            return game.Executables[GlobalValues.SpectatorExe];
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// True when the current Windows identity is in the built-in Administrators role.
        /// </summary>
        public static bool IsAdministrator()
        {
            return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Relaunches this executable with the runas verb and the given arguments, then stops other
        /// apps and kills the current process. The new instance is started before the kill, so the
        /// arguments reach it.
        /// </summary>
        private void Elevate(string args)
        {
            PhotonManager.StopPhoton();
            Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName)
            {
                Verb = "runas",
                Arguments = args
            });
            GlobalFunctions.StopApps();
            Process.GetCurrentProcess().Kill();
        }
    }
}
