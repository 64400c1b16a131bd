using System;
using System.Threading.Tasks;
using System.Windows;

namespace JalriZa
{
    public partial class MainWindow : Window
    {
        private static readonly Uri ReleaseInfoUri = new(
            "https://evtalix.de/Uploads/Launcher/launcher.json");

        /// <summary>
        /// The skip flag is set after a failed update, so the restarted launcher does not retry it.
        /// </summary>
        public MainWindow(bool skipUpdateCheck)
        {
            InitializeComponent();
            if (!skipUpdateCheck)
                ContentRendered += async (_, _) => await CheckForLauncherUpdateAsync();
        }

        /// <summary>
        /// Runs once after the window is shown. Every failure only ends up in the status text, so
        /// the launcher stays usable without the update server.
        /// </summary>
        private async Task CheckForLauncherUpdateAsync()
        {
            StatusText.Text = "Es wird nach einem Launcher-Update gesucht …";
            try
            {
                var release = await LauncherSelfUpdater.CheckForUpdateAsync(
                    ReleaseInfoUri,
                    typeof(MainWindow).Assembly.GetName().Version ?? new Version(0, 0));
                if (release is null)
                {
                    StatusText.Text = "Der Launcher ist auf dem neuesten Stand.";
                    return;
                }

                StatusText.Text = $"Launcher-Update {release.Version} wird gestartet …";
                // Start hands over to the updater copy, which waits for this process to exit.
                LauncherSelfUpdater.Start(new Uri(release.DownloadUrl), release.Sha256);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                StatusText.Text = "Die Suche nach einem Launcher-Update ist fehlgeschlagen: " +
                                  ex.Message;
            }
        }
    }
}
