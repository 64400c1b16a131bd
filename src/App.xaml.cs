/*
 * The launcher updates itself through a second process. Start, run by the current launcher, copies
 * the running EXE into a temporary updater folder and starts that copy with an apply flag, the
 * parent process id, the download address, the expected SHA-256 and both EXE paths. In that copy,
 * OnStartup sees the flag, shows a progress window and runs RunUpdaterModeAsync. That method waits
 * for the parent to exit, downloads and hash-checks the new EXE, moves it over the fixed target
 * name and starts it. The new launcher receives cleanup arguments naming the updater copy and any
 * old EXE that could not be removed, and ScheduleCleanup deletes those files in the background.
 */
using System;
using System.Globalization;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace JalriZa
{
    public partial class App : Application
    {
        /// <summary>
        /// The update flag is checked before anything else, so the temporary copy never opens the
        /// main window. On a normal start, the skip flag is read and cleanup is scheduled before
        /// the main window is created.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            if (LauncherSelfUpdater.IsUpdaterMode(e.Args))
            {
                base.OnStartup(e);
                var updateWindow = new LauncherUpdateWindow();
                MainWindow = updateWindow;
                updateWindow.Show();
                // Progress<T> captures the UI synchronization context when it is constructed, so
                // Report calls from the pool threads used during the download run ReportProgress
                // on the UI thread.
                var progress = new Progress<LauncherUpdateProgress>(updateWindow.ReportProgress);

                await LauncherSelfUpdater.RunUpdaterModeAsync(e.Args, progress);
                // RunUpdaterModeAsync catches every exception itself, so this line is reached
                // after success and after failure, and the temporary process always ends here.
                Shutdown();
                return;
            }

            var skipUpdateCheck = LauncherSelfUpdater.ShouldSkipUpdateCheck(e.Args);
            base.OnStartup(e);
            LauncherSelfUpdater.ScheduleCleanup(e.Args);
            var mainWindow = new MainWindow(skipUpdateCheck);
            MainWindow = mainWindow;
            mainWindow.Show();
        }
    }

    /// <summary>
    /// A null Percentage means the progress is unknown, and the window then shows an indeterminate
    /// bar.
    /// </summary>
    internal sealed record LauncherUpdateProgress(
        string Status,
        double? Percentage = null);

    /// <summary>
    /// The release info the launcher reads from its download area, e.g.
    /// {"version": "1.1.0", "downloadUrl": "https://evtalix.de/Uploads/Launcher/…", "sha256": "…"}.
    /// </summary>
    internal sealed record LauncherReleaseInfo(
        string Version,
        string DownloadUrl,
        string Sha256);

    internal static class LauncherSelfUpdater
    {
        private const string ApplyUpdateArgument = "--apply-launcher-update";
        private const string SkipUpdateArgument = "--skip-launcher-update-once";
        private const string CleanupUpdaterArgument = "--cleanup-launcher-updater";
        private const string CleanupObsoleteArgument = "--cleanup-obsolete-launcher";
        /// <summary>
        /// 1024³ is 1,073,741,824 bytes. This limit is checked against the Content-Length header
        /// and again against the running byte count while the file is written.
        /// </summary>
        private const long MaximumDownloadBytes = 1024L * 1024L * 1024L;
        /// <summary>
        /// Updater copies are created here, and IsSafeUpdaterPath accepts a cleanup path only if it
        /// lies under this folder.
        /// </summary>
        private static readonly string UpdaterRoot = Path.Combine(
            Path.GetTempPath(),
            "JalriZa",
            "Updater");
        /// <summary>
        /// One shared client serves both the release-info request and the EXE download.
        /// </summary>
        private static readonly HttpClient UpdateHttpClient = CreateUpdateHttpClient();

        /// <summary>
        /// The URI must be absolute, use HTTPS and point to one fixed host, with the path under a
        /// fixed prefix. The host is compared without regard to case, but the path is compared
        /// case-sensitively, so a lowercase variant of the prefix is rejected. This check runs in
        /// Start, in updater mode and again on the final address after redirects.
        /// </summary>
        internal static bool IsTrustedDownloadUri(Uri uri)
        {
            return uri.IsAbsoluteUri &&
                   uri.Scheme == Uri.UriSchemeHttps &&
                   uri.Host.Equals("evtalix.de", StringComparison.OrdinalIgnoreCase) &&
                   uri.AbsolutePath.StartsWith(
                       "/Uploads/Launcher/",
                       StringComparison.Ordinal);
        }

        /// <summary>
        /// Runs in the launcher that is about to be replaced. The updater waits at most two minutes
        /// for this process to exit, so the caller has to end the launcher soon after Start
        /// returns.
        /// </summary>
        internal static void Start(Uri downloadUri, string expectedSha256)
        {
            if (!IsTrustedDownloadUri(downloadUri))
                throw new InvalidOperationException(
                    "Die Update-Adresse gehört nicht zum Evtalix-Downloadbereich.");

            // Normalizing here makes an invalid hash fail before any file is copied or any process
            // is started.
            expectedSha256 = NormalizeSha256(expectedSha256);
            var currentExecutable = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(currentExecutable) ||
                !File.Exists(currentExecutable))
                throw new InvalidOperationException(
                    "Die laufende Launcher-EXE konnte nicht ermittelt werden.");
            // Passing the full path lets ValidateExecutablePaths compare absolute directories on
            // the updater side.
            currentExecutable = Path.GetFullPath(currentExecutable);
            var launcherDirectory = Path.GetDirectoryName(currentExecutable) ??
                throw new InvalidOperationException(
                    "Der Launcher-Ordner konnte nicht ermittelt werden.");
            // The target is always JalriZa.exe in the launcher folder, even when the running EXE
            // has another name. In that case the old file is deleted after installation.
            var targetExecutable = Path.Combine(
                launcherDirectory,
                "JalriZa.exe");

            Directory.CreateDirectory(UpdaterRoot);
            var updaterExecutable = Path.Combine(
                UpdaterRoot,
                $"updater-{Guid.NewGuid():N}.exe");
            // The updater runs from a copy, so the target EXE is not locked by the process that
            // replaces it. The GUID name keeps copies apart, and File.Copy throws instead of
            // overwriting an existing file.
            File.Copy(currentExecutable, updaterExecutable);

            var startInfo = new ProcessStartInfo
            {
                FileName = updaterExecutable,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // The apply flag stands alone, and every other argument follows as a name/value pair
            // for GetArgumentValue. ArgumentList escapes each entry separately, so a path with
            // spaces arrives as a single argument.
            startInfo.ArgumentList.Add(ApplyUpdateArgument);
            AddArgument(
                startInfo,
                "--parent-pid",
                Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            AddArgument(startInfo, "--download-url", downloadUri.AbsoluteUri);
            AddArgument(startInfo, "--expected-sha256", expectedSha256);
            AddArgument(startInfo, "--current-executable", currentExecutable);
            AddArgument(startInfo, "--target-executable", targetExecutable);

            try
            {
                // The using disposes only the Process handle, and the child keeps running. A null
                // result from Process.Start is turned into an exception.
                using var process = Process.Start(startInfo) ??
                    throw new InvalidOperationException(
                        "Der temporäre Update-Prozess konnte nicht gestartet werden.");
            }
            catch
            {
                // If the start fails, the unused copy is removed with two quick attempts, and the
                // original exception is rethrown.
                TryDeleteFileWithRetries(updaterExecutable, 2, 100);
                throw;
            }
        }

        /// <summary>
        /// Returns the release when its version is greater than the running one, otherwise null.
        /// The download address and hash are checked later by Start.
        /// </summary>
        internal static async Task<LauncherReleaseInfo?> CheckForUpdateAsync(
            Uri releaseInfoUri,
            Version currentVersion)
        {
            // GetFromJsonAsync uses web defaults, so lowercase JSON names such as "version" bind
            // to the record properties. A JSON null body is reported as an empty update.
            var release = await UpdateHttpClient.GetFromJsonAsync<LauncherReleaseInfo>(
                    releaseInfoUri) ??
                throw new InvalidDataException("Die Update-Information ist leer.");
            if (!Version.TryParse(release.Version, out var releaseVersion))
                throw new InvalidDataException("Die Versionsangabe des Updates ist ungültig.");
            return releaseVersion > currentVersion ? release : null;
        }

        internal static bool IsUpdaterMode(string[] arguments)
        {
            return HasArgument(arguments, ApplyUpdateArgument);
        }

        /// <summary>
        /// Every argument is validated before anything is waited on or downloaded. The two paths
        /// are kept outside the try block so the catch can choose an EXE to restart.
        /// </summary>
        internal static async Task RunUpdaterModeAsync(
            string[] arguments,
            IProgress<LauncherUpdateProgress> progress)
        {
            string? currentExecutable = null;
            string? targetExecutable = null;
            var updaterExecutable = Environment.ProcessPath;

            try
            {
                // NumberStyles.None accepts digits only, so "-5" or " 12" fail to parse. The
                // updater's own id is rejected because waiting on itself could only end in the
                // two-minute timeout.
                if (!int.TryParse(
                    GetArgumentValue(arguments, "--parent-pid"),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var parentPid) ||
                    parentPid <= 0 ||
                    parentPid == Environment.ProcessId)
                    throw new InvalidDataException(
                        "Die Prozess-ID des bisherigen Launchers ist ungültig.");

                if (!Uri.TryCreate(
                        GetRequiredArgument(arguments, "--download-url"),
                        UriKind.Absolute,
                        out var downloadUri) ||
                    !IsTrustedDownloadUri(downloadUri))
                    throw new InvalidDataException(
                        "Die Update-Adresse ist ungültig.");

                var expectedSha256 = NormalizeSha256(
                    GetRequiredArgument(arguments, "--expected-sha256"));
                currentExecutable = Path.GetFullPath(
                    GetRequiredArgument(arguments, "--current-executable"));
                targetExecutable = Path.GetFullPath(
                    GetRequiredArgument(arguments, "--target-executable"));
                ValidateExecutablePaths(currentExecutable, targetExecutable);

                progress.Report(new LauncherUpdateProgress(
                    "Der bisherige Launcher wird beendet …"));
                // The wait runs on a pool thread so the progress window stays responsive while the
                // old EXE is still running and locked.
                await Task.Run(() => WaitForParentExit(parentPid));

                progress.Report(new LauncherUpdateProgress(
                    "Das Launcher-Update wird heruntergeladen …",
                    0));
                // Task.Run unwraps the async lambda, and the synchronous retry sleeps inside it
                // stay off the UI thread. The result is the old EXE path if that file could not be
                // deleted, otherwise null.
                var obsoleteExecutable = await Task.Run(() =>
                    DownloadAndInstallAsync(
                        downloadUri,
                        expectedSha256,
                        currentExecutable,
                        targetExecutable,
                        progress));

                progress.Report(new LauncherUpdateProgress(
                    "Der aktualisierte Launcher wird gestartet …",
                    100));
                // The updater passes its own path so the new launcher deletes the temporary copy.
                // The skip flag is false, so the new launcher checks for updates as usual.
                StartLauncher(targetExecutable, updaterExecutable, false, obsoleteExecutable);
            }
            catch (Exception ex)
            {
                progress.Report(new LauncherUpdateProgress("Das Update ist fehlgeschlagen."));
                MessageBox.Show(
                    "Das automatische Launcher-Update ist fehlgeschlagen. Die bisherige EXE bleibt erhalten.\n\n" +
                    ex.Message,
                    "Launcher-Update",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // The current EXE is preferred because it is untouched when the failure happens
                // before the move. The target is the fallback. The restarted launcher gets the
                // skip flag so it does not retry the same update right away.
                var recoveryExecutable = currentExecutable is not null && File.Exists(currentExecutable)
                    ? currentExecutable
                    : targetExecutable is not null && File.Exists(targetExecutable)
                        ? targetExecutable
                        : null;
                if (recoveryExecutable is not null)
                {
                    try
                    {
                        StartLauncher(
                            recoveryExecutable,
                            updaterExecutable,
                            true,
                            null);
                    }
                    catch
                    {
                        // The launcher file still exists; the user can start it again manually.
                    }
                }
            }
        }

        internal static bool ShouldSkipUpdateCheck(string[] arguments)
        {
            return HasArgument(arguments, SkipUpdateArgument);
        }

        /// <summary>
        /// Each path passes its own check before it is deleted, and a missing or rejected argument
        /// is simply ignored. Deletion runs in the background, so startup does not wait for it.
        /// </summary>
        internal static void ScheduleCleanup(string[] arguments)
        {
            var updaterPath = GetArgumentValue(arguments, CleanupUpdaterArgument);
            if (IsSafeUpdaterPath(updaterPath))
                ScheduleDelete(updaterPath!);

            var obsoleteLauncherPath = GetArgumentValue(arguments, CleanupObsoleteArgument);
            if (IsSafeObsoleteLauncherPath(obsoleteLauncherPath))
                ScheduleDelete(obsoleteLauncherPath!);
        }

        /// <summary>
        /// The download goes to a dot-prefixed name with a random GUID in the target folder, so the
        /// later move is a rename inside one folder. The method returns null when nothing is left
        /// to clean up, or the old EXE path when that file could not be deleted.
        /// </summary>
        private static async Task<string?> DownloadAndInstallAsync(
            Uri downloadUri,
            string expectedSha256,
            string currentExecutable,
            string targetExecutable,
            IProgress<LauncherUpdateProgress> progress)
        {
            var launcherDirectory = Path.GetDirectoryName(targetExecutable) ??
                throw new InvalidOperationException("Der Zielordner des Launchers fehlt.");
            var downloadedExecutable = Path.Combine(
                launcherDirectory,
                $".JalriZa.update-{Guid.NewGuid():N}.exe");

            try
            {
                using var response = await UpdateHttpClient.GetAsync(
                    downloadUri,
                    HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                // The request message carries the final URI after any automatic redirects, so this
                // check also covers where the download was redirected to.
                var finalUri = response.RequestMessage?.RequestUri;
                if (finalUri is null || !IsTrustedDownloadUri(finalUri))
                    throw new InvalidDataException(
                        "Der Download wurde auf eine nicht erlaubte Adresse umgeleitet.");
                var expectedLength = response.Content.Headers.ContentLength;
                // When the server sends no Content-Length, the pattern does not match, and the
                // loop below enforces the limit instead.
                if (expectedLength is > MaximumDownloadBytes)
                    throw new InvalidDataException("Die Launcher-Datei ist unerwartet groß.");

                // FileMode.CreateNew throws if the file already exists. The block closes the file
                // before it is hashed.
                await using (var source = await response.Content.ReadAsStreamAsync())
                await using (var destination = new FileStream(
                    downloadedExecutable,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    1024 * 1024,
                    FileOptions.Asynchronous | FileOptions.SequentialScan))
                {
                    var buffer = new byte[1024 * 1024];
                    long totalBytes = 0;
                    int bytesRead;
                    while ((bytesRead = await source.ReadAsync(buffer)) > 0)
                    {
                        totalBytes += bytesRead;
                        if (totalBytes > MaximumDownloadBytes)
                            throw new InvalidDataException(
                                "Die Launcher-Datei ist unerwartet groß.");
                        await destination.WriteAsync(buffer.AsMemory(0, bytesRead));

                        // For example, 5 MiB received of a 20 MiB Content-Length gives 25.0. The
                        // clamp covers a body longer than its header. With no length or a length
                        // of 0 the value is null, which shows an indeterminate bar.
                        double? percentage = expectedLength is > 0
                            ? Math.Clamp(
                                totalBytes * 100.0 / expectedLength.Value,
                                0,
                                100)
                            : null;
                        progress.Report(new LauncherUpdateProgress(
                            "Das Launcher-Update wird heruntergeladen …",
                            percentage));
                    }
                    await destination.FlushAsync();
                }

                progress.Report(new LauncherUpdateProgress("Der Download wird geprüft …"));
                // The hash is taken from the file on disk, so exactly the bytes that will be
                // installed are checked.
                var actualSha256 = await ComputeSha256Async(downloadedExecutable);
                if (!actualSha256.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(
                        "Die heruntergeladene Launcher-Datei hat nicht den freigegebenen SHA-256.");

                progress.Report(new LauncherUpdateProgress(
                    "Die neue EXE wird als JalriZa.exe eingesetzt …"));
                // Overwrites JalriZa.exe. Retries cover the file still being locked shortly after
                // the old launcher exits.
                MoveFileWithRetries(downloadedExecutable, targetExecutable);

                // If the running launcher was JalriZa.exe itself, it has just been overwritten and
                // there is nothing left to delete.
                if (Path.GetFullPath(currentExecutable).Equals(
                    Path.GetFullPath(targetExecutable),
                    StringComparison.OrdinalIgnoreCase))
                    return null;

                // Forty attempts 250 ms apart give up to about ten seconds. If the old EXE is
                // still locked, its path is returned so the new launcher removes it through its
                // cleanup argument.
                return TryDeleteFileWithRetries(currentExecutable, 40, 250)
                    ? null
                    : currentExecutable;
            }
            finally
            {
                // After a successful move the temporary file is gone, so this returns at once.
                // After a failure it removes the partial or rejected download.
                TryDeleteFileWithRetries(downloadedExecutable, 2, 100);
            }
        }

        /// <summary>
        /// Throws unless the current EXE exists, the target has the fixed file name and both files
        /// are in the same directory, compared without regard to case.
        /// </summary>
        private static void ValidateExecutablePaths(
            string currentExecutable,
            string targetExecutable)
        {
            if (!File.Exists(currentExecutable))
                throw new FileNotFoundException(
                    "Die bisherige Launcher-EXE wurde nicht gefunden.",
                    currentExecutable);
            // Restricts the install to JalriZa.exe in the same folder as the current EXE, so the
            // arguments cannot redirect the write elsewhere.
            if (!Path.GetFileName(targetExecutable).Equals(
                "JalriZa.exe",
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "Der neue Launcher muss JalriZa.exe heißen.");

            var currentDirectory = Path.GetDirectoryName(currentExecutable);
            var targetDirectory = Path.GetDirectoryName(targetExecutable);
            if (currentDirectory is null ||
                targetDirectory is null ||
                !currentDirectory.Equals(targetDirectory, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "Die neue EXE muss im bisherigen Launcher-Ordner liegen.");
        }

        /// <summary>
        /// GetProcessById throws ArgumentException when no process with this id is running.
        /// </summary>
        private static void WaitForParentExit(int parentPid)
        {
            try
            {
                using var process = Process.GetProcessById(parentPid);
                // 120,000 ms is two minutes.
                if (!process.WaitForExit(120_000))
                    throw new TimeoutException(
                        "Der bisherige Launcher wurde nicht innerhalb von zwei Minuten beendet.");
            }
            catch (ArgumentException)
            {
                // The parent process is already gone, which is the desired state.
            }
        }

        /// <summary>
        /// Only IOException and UnauthorizedAccessException are retried, 40 times at 250 ms each,
        /// which is about ten seconds. Any other exception ends the loop at once. Overwrite is
        /// enabled because the target usually already exists.
        /// </summary>
        private static void MoveFileWithRetries(string sourcePath, string targetPath)
        {
            Exception? lastException = null;
            for (var attempt = 0; attempt < 40; attempt++)
            {
                try
                {
                    File.Move(sourcePath, targetPath, true);
                    return;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    lastException = ex;
                    Thread.Sleep(250);
                }
            }

            throw new IOException(
                "Die neue EXE konnte nicht an die Stelle des bisherigen Launchers verschoben werden.",
                lastException);
        }

        /// <summary>
        /// Optional arguments are added only when they have a value. The started launcher checks
        /// the cleanup paths again in ScheduleCleanup before deleting anything.
        /// </summary>
        private static void StartLauncher(
            string executablePath,
            string? updaterExecutable,
            bool skipUpdateCheck,
            string? obsoleteExecutable)
        {
            var launcherStartInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            if (!string.IsNullOrWhiteSpace(updaterExecutable))
                AddArgument(
                    launcherStartInfo,
                    CleanupUpdaterArgument,
                    updaterExecutable);
            if (skipUpdateCheck)
                launcherStartInfo.ArgumentList.Add(SkipUpdateArgument);
            if (!string.IsNullOrWhiteSpace(obsoleteExecutable))
                AddArgument(
                    launcherStartInfo,
                    CleanupObsoleteArgument,
                    obsoleteExecutable);

            using var process = Process.Start(launcherStartInfo) ??
                throw new InvalidOperationException(
                    "Der Launcher konnte nach dem Update nicht neu gestartet werden.");
        }

        private static HttpClient CreateUpdateHttpClient()
        {
            var client = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(30)
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("JalriZa-Updater/1.0");
            return client;
        }

        private static async Task<string> ComputeSha256Async(string path)
        {
            await using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                1024 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            var hash = await SHA256.HashDataAsync(stream);
            // ToHexString produces uppercase hex, and lowering it gives the same form that
            // NormalizeSha256 returns.
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// Trims the value and lowercases it, then requires exactly 64 hex digits. For example, an
        /// uppercase hash with surrounding spaces is accepted, while 63 characters or a 'g' are
        /// rejected.
        /// </summary>
        private static string NormalizeSha256(string value)
        {
            var normalized = value.Trim().ToLowerInvariant();
            if (normalized.Length != 64 || !normalized.All(Uri.IsHexDigit))
                throw new InvalidDataException("Der freigegebene SHA-256 ist ungültig.");
            return normalized;
        }

        private static void AddArgument(
            ProcessStartInfo startInfo,
            string name,
            string value)
        {
            startInfo.ArgumentList.Add(name);
            startInfo.ArgumentList.Add(value);
        }

        private static bool HasArgument(string[] arguments, string name)
        {
            return arguments.Any(argument => argument.Equals(name, StringComparison.Ordinal));
        }

        private static string GetRequiredArgument(string[] arguments, string name)
        {
            return GetArgumentValue(arguments, name) ??
                throw new InvalidDataException(
                    $"Der Update-Parameter {name} fehlt.");
        }

        /// <summary>
        /// The loop stops one element before the end, so a name given as the last argument has no
        /// value and yields null. If a name appears more than once, the first occurrence wins.
        /// </summary>
        private static string? GetArgumentValue(string[] arguments, string name)
        {
            for (var index = 0; index < arguments.Length - 1; index++)
            {
                if (arguments[index].Equals(name, StringComparison.Ordinal))
                    return arguments[index + 1];
            }

            return null;
        }

        /// <summary>
        /// The root gets one trailing separator, so a sibling folder whose name merely starts with
        /// the same text does not match the prefix. A path that GetFullPath rejects returns false.
        /// </summary>
        private static bool IsSafeUpdaterPath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            try
            {
                var fullPath = Path.GetFullPath(path);
                var rootPath = Path.GetFullPath(UpdaterRoot)
                    .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase) &&
                       Path.GetExtension(fullPath).Equals(
                           ".exe",
                           StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The path must be an EXE in the running launcher's folder and must not be the running EXE
        /// itself, so the launcher never schedules its own file for deletion.
        /// </summary>
        private static bool IsSafeObsoleteLauncherPath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path) ||
                string.IsNullOrWhiteSpace(Environment.ProcessPath))
                return false;

            try
            {
                var fullPath = Path.GetFullPath(path);
                var currentPath = Path.GetFullPath(Environment.ProcessPath);
                return Path.GetExtension(fullPath).Equals(
                           ".exe",
                           StringComparison.OrdinalIgnoreCase) &&
                       !fullPath.Equals(currentPath, StringComparison.OrdinalIgnoreCase) &&
                       string.Equals(
                           Path.GetDirectoryName(fullPath),
                           Path.GetDirectoryName(currentPath),
                           StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs in the background and returns immediately. It makes 40 attempts 250 ms apart,
        /// treats a missing file as done and stops silently after the last attempt.
        /// </summary>
        private static void ScheduleDelete(string path)
        {
            _ = Task.Run(async () =>
            {
                for (var attempt = 0; attempt < 40; attempt++)
                {
                    try
                    {
                        if (!File.Exists(path))
                            return;
                        File.Delete(path);
                        return;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        await Task.Delay(250);
                    }
                }
            });
        }

        /// <summary>
        /// Returns true as soon as the file is gone. After the attempts are used up, including the
        /// sleep after the last one, the result is whether the file still exists.
        /// </summary>
        private static bool TryDeleteFileWithRetries(
            string path,
            int attempts,
            int delayMilliseconds)
        {
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                try
                {
                    if (!File.Exists(path))
                        return true;
                    File.Delete(path);
                    return true;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Thread.Sleep(delayMilliseconds);
                }
            }

            return !File.Exists(path);
        }
    }
}
