/*
 * Tests drive the launcher self-updater through its public static entry points: cleanup of updater
 * copies in the temp updater folder, the skip flag in the arguments, the release check against the
 * running version, and the checks Start makes before copying. The cleanup test shares only the
 * folder path with the class under test. The release test serves JSON from a local HttpListener
 * whose reply changes between calls through a captured variable.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace JalriZa.Tests
{
    public class LauncherSelfUpdaterTests
    {
        private static readonly string UpdaterRoot = Path.Combine(
            Path.GetTempPath(),
            "JalriZa",
            "Updater");

        [Fact]
        public async Task StartupCleansUpOnlySafeUpdaterCopiesAndSeesSkipFlag()
        {
            // The sibling folder name starts with the full updater path, so it shows that cleanup
            // does not accept a path by string prefix alone.
            var siblingRoot = UpdaterRoot + "Fake";
            Directory.CreateDirectory(UpdaterRoot);
            Directory.CreateDirectory(siblingRoot);
            // The ":N" format gives 32 hex digits without hyphens, so each run gets a unique file
            // name.
            var updater = Path.Combine(UpdaterRoot, $"updater-{Guid.NewGuid():N}.exe");
            var sibling = Path.Combine(siblingRoot, $"updater-{Guid.NewGuid():N}.exe");
            var notExe = Path.Combine(UpdaterRoot, $"updater-{Guid.NewGuid():N}.txt");
            foreach (var file in new[] { updater, sibling, notExe })
                File.WriteAllText(file, "x");

            try
            {
                LauncherSelfUpdater.ScheduleCleanup(new[] { "--cleanup-launcher-updater", sibling });
                LauncherSelfUpdater.ScheduleCleanup(new[] { "--cleanup-launcher-updater", notExe });
                LauncherSelfUpdater.ScheduleCleanup(new[] { "--cleanup-launcher-updater", updater });
                // Cleanup is scheduled rather than done at once, so the test polls up to 100 × 50
                // ms = 5 seconds for the file to disappear.
                for (var attempt = 0; attempt < 100 && File.Exists(updater); attempt++)
                    await Task.Delay(50);

                Assert.False(File.Exists(updater));
                Assert.True(File.Exists(sibling));
                Assert.True(File.Exists(notExe));
                // The skip flag is found even when it follows the cleanup arguments, and an empty
                // array yields false.
                Assert.True(LauncherSelfUpdater.ShouldSkipUpdateCheck(
                    new[] { "--cleanup-launcher-updater", updater, "--skip-launcher-update-once" }));
                Assert.False(LauncherSelfUpdater.ShouldSkipUpdateCheck(Array.Empty<string>()));
            }
            finally
            {
                // File.Delete does not throw for a missing file, so this passes after a successful
                // cleanup; the sibling folder is removed recursively.
                File.Delete(updater);
                File.Delete(notExe);
                Directory.Delete(siblingRoot, true);
            }
        }

        [Fact]
        public async Task UpdateCheckReportsOnlyNewerRelease()
        {
            var port = GetFreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var releaseVersion = "1.1.0";
            // The body is built when each request arrives, so reassigning releaseVersion below
            // changes what the next check reads.
            _ = Task.Run(async () =>
            {
                // Ends when the listener is disposed at the end of the test.
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var body = Encoding.UTF8.GetBytes(
                        $"{{\"version\": \"{releaseVersion}\", " +
                        "\"downloadUrl\": \"https://evtalix.de/Uploads/Launcher/JalriZa-1.1.0.exe\", " +
                        $"\"sha256\": \"{new string('a', 64)}\"}}");
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
            var releaseInfoUri = new Uri($"http://127.0.0.1:{port}/launcher.json");
            var runningVersion = typeof(LauncherSelfUpdater).Assembly.GetName().Version!;

            var update = await LauncherSelfUpdater.CheckForUpdateAsync(releaseInfoUri, runningVersion);
            Assert.NotNull(update);
            Assert.Equal("https://evtalix.de/Uploads/Launcher/JalriZa-1.1.0.exe", update.DownloadUrl);
            Assert.Equal(new string('a', 64), update.Sha256);

            // A release equal to the running version yields null, so only a strictly newer one is
            // reported.
            releaseVersion = runningVersion.ToString();
            Assert.Null(await LauncherSelfUpdater.CheckForUpdateAsync(releaseInfoUri, runningVersion));

            // A version string that does not parse makes the check throw InvalidDataException
            // instead of returning null.
            releaseVersion = "neu";
            await Assert.ThrowsAsync<InvalidDataException>(
                () => LauncherSelfUpdater.CheckForUpdateAsync(releaseInfoUri, runningVersion));
        }

        [Fact]
        public void StartRefusesUntrustedAddressOrBadHashBeforeCopying()
        {
            var hash = new string('a', 64);
            // Each address differs from the accepted one in a single part: the scheme, the host,
            // the folder, or only the letter case of the path.
            foreach (var address in new[]
                     {
                         "http://evtalix.de/Uploads/Launcher/JalriZa.exe",
                         "https://example.org/Uploads/Launcher/JalriZa.exe",
                         "https://evtalix.de/Uploads/Other/JalriZa.exe",
                         "https://evtalix.de/uploads/launcher/JalriZa.exe"
                     })
                Assert.Throws<InvalidOperationException>(
                    () => LauncherSelfUpdater.Start(new Uri(address), hash));

            var trusted = new Uri("https://evtalix.de/Uploads/Launcher/JalriZa.exe");
            // "abc" fails on length; 64 'g' characters have the right length but are not hex.
            Assert.Throws<InvalidDataException>(
                () => LauncherSelfUpdater.Start(trusted, "abc"));
            Assert.Throws<InvalidDataException>(
                () => LauncherSelfUpdater.Start(trusted, new string('g', 64)));
        }

        private static int GetFreePort()
        {
            // Port 0 lets the system choose a free port, and stopping the probe releases it for
            // the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
