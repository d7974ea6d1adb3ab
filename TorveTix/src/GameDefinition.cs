using System.Collections.Generic;

namespace TorveTix
{
    public enum GameStatus
    {
        NotAvailable,
        NotDownloaded,
        Downloading,
        Paused,
        Downloaded,
        Installing,
        Installed,
        UpdateAvailable,
        Updating,
        PauseUpdating
    }

    /// <summary>
    /// One game of the catalogue, and the JSON of its gameInfo.json once installed.
    /// </summary>
    public class GameDefinition
    {
        public int GameId;
        public string GameName;
        public string GameLogo;
        public string DownloadURL;
        public string DownloadQuestURL;
        /// <summary>Paths of the game's programs inside its install folder.</summary>
        public List<string> Executables = new List<string>();
        public string InstallLocation;
        public GameStatus Status;
    }
}
