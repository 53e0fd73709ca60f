/*
 * Checks on load for a newer release of the installed edition, shows the outcome and enables
 * downloading only when the release is newer.
 */
using System.Windows;
using Ixneria.Updates;

namespace Ixneria.Installer
{
    public partial class MainWindow : Window
    {
        private string edition;
        private ConverterRelease release;

        public MainWindow()
        {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            edition = ConverterUpdates.DetectInstalledEdition();
            release = await ConverterUpdates.CheckAsync(edition);
            bool newer = ConverterUpdates.IsNewer(release, ConverterUpdates.CurrentVersion, edition);
            // A null release is tested only after newer is false, so the status names the version
            // when newer, reports an unreadable manifest when null, and otherwise reports up to
            // date.
            StatusText.Text = newer ? "Version " + release.Version + " is available." :
                release == null ? "No release could be read." : "The converter is up to date.";
            DownloadButton.IsEnabled = newer;
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            // Both fields come from Window_Loaded, and the button stays disabled unless that
            // release was newer.
            ConverterUpdates.OpenDownload(release, edition);
        }
    }
}
