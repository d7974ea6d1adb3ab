using System.Windows;
using System.Windows.Controls;

namespace TorveTix
{
    /// <summary>
    /// The download bar of the current game, and the installer's last line.
    /// </summary>
    public partial class ProgressBar : UserControl
    {
        public ProgressBar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the bar while the game downloads, updates or is paused, else hides it.
        /// </summary>
        public void SetProgressBar(GameDefinition game)
        {
            bool downloading = game.Status == GameStatus.Downloading || game.Status == GameStatus.Updating
                || game.Status == GameStatus.Paused || game.Status == GameStatus.PauseUpdating;
            BarPanel.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        }

        public void Downloader_DownloadedSizeChanged(object sender, DownloadEventsArgs e)
        {
            Bar.Value = e.ContentLength > 0 ? e.BytesWritten * 100.0 / e.ContentLength : 0;
            SizeText.Text = $"{e.BytesWritten / 1048576.0:0.0} / {e.ContentLength / 1048576.0:0.0} MB";
        }

        public void SetHeadsetType(bool isQuest)
        {
            HeadsetType.Text = Localization.rm.GetString(isQuest ? "OnYourQuestHeadset" : "OnYourViveFocus");
        }

        public void UpdateFileInfoText(string line)
        {
            FileInfoText.Text = line;
        }
    }
}
