/*
 * Finds the newest release and either starts an already installed copy that is at least as new, or
 * downloads the release and runs its setup program. Progress stages and the final exit code can be
 * written to files named on the command line, so another process can follow the run. Each failure
 * is turned into one of the exit codes listed below. An environment variable can switch on a probe
 * mode that answers simple checks instead of installing anything.
 */
using System.Diagnostics;
using System.Globalization;
using DORSANOR.Infrastructure;
using Microsoft.Win32;

namespace DORSANOR.Bootstrapper;

/// <summary>
/// Minimal DORSANOR Setup verifier and launcher.
/// Exit codes:
/// 0 success, 20 trust/signature failure,
/// 21 local preparation failure, 30/31 release failure,
/// 32/33 download failure, 40/41/42 setup failure, 90 unexpected failure.
/// </summary>
internal static class Program
{
    private const int TrustFailure = 20;
    private const int LocalPreparationFailure = 21;
    private const int ReleaseUnavailable = 30;
    private const int ReleaseAuthorizationFailure = 31;
    private const int DownloadFailure = 32;
    private const int DownloadIntegrityFailure = 33;
    private const int SetupStartFailure = 40;
    private const int SetupOrHealthCheckFailure = 41;
    private const int SetupRestartRequired = 42;
    private const int UnexpectedFailure = 90;

    [STAThread]
    private static async Task<int> Main(string[] args)
    {
        // The progress writer is built before any work starts, so `Complete` still records the
        // result file when `BootstrapAsync` fails and returns one of its error codes.
        var progress = BootstrapProgress.FromArguments(args);
        var result = await BootstrapAsync(args, progress);
        progress.Complete(result);
        return result;
    }

    private static async Task<int> BootstrapAsync(string[] args, BootstrapProgress progress)
    {
        try
        {
            var configuration = DorsanorServerConfiguration.Load();
            var paths = new AppPaths();
            using var httpClient = new HttpClient();
            var updateService = new ApplicationUpdateService(httpClient, configuration, paths, new JsonAuditLog(paths));
            var release = await updateService.GetLatestAsync(CancellationToken.None);
            // This check runs before the probe-mode branch, so a missing release returns 30 even
            // when the process was started only as a probe.
            if (release is null) return ReleaseUnavailable;
            progress.Write("Checking");
            // In probe mode nothing is installed or launched. The health check returns 0 only if
            // the recovery launcher sits next to this executable, and otherwise returns 41. The
            // release check returns 0, and any other arguments return 40.
            if (string.Equals(Environment.GetEnvironmentVariable("DORSANOR_BOOTSTRAP_INTERNAL_MODE"), "DORSANOR_SETUP_PROBE", StringComparison.Ordinal))
            {
                if (args.Any(x => x.Equals("/LFVBOOTSTRAPHEALTHCHECK", StringComparison.OrdinalIgnoreCase)))
                    return File.Exists(Path.Combine(AppContext.BaseDirectory, "DORSANOR.RecoveryLauncher.exe")) ? 0 : SetupOrHealthCheckFailure;
                return args.Any(x => x.Equals("/LFVBOOTSTRAPRELEASECHECK", StringComparison.OrdinalIgnoreCase)) ? 0 : SetupStartFailure;
            }
            if (!release.SupportsArchitecture(DorsanorReleaseArchitecture.WindowsX64)) return ReleaseUnavailable;
            if (release.UpdateScope is not (ApplicationUpdateScope.Standard or ApplicationUpdateScope.GapFill)) return ReleaseUnavailable;
            // If a current installation passes its own probe and is started, the run ends with 0
            // and nothing is downloaded.
            if (await TryLaunchCurrentInstallationAsync(release)) return 0;
            var downloadProgress = new InlineProgress(
                value => progress.Write("Downloading", value));
            var package = await updateService.DownloadAsync(release, downloadProgress);
            progress.Write("Verified");
            // The setup's own exit code is returned unchanged as the result of the bootstrap.
            return await RunSetupAsync(package.LauncherPath, args);
        }
        catch (AppUpdateException error)
        {
            await WriteDiagnosticsAsync(error);
            // Any error code not listed here, including ones added later, falls into the default
            // case and is reported as 41.
            return error.Code switch
            {
                AppUpdateErrorCode.InvalidTrustedKeys or AppUpdateErrorCode.KeyIdMismatch or AppUpdateErrorCode.InvalidSignature or
                AppUpdateErrorCode.DowngradePrevented or AppUpdateErrorCode.TimestampNotTrusted or AppUpdateErrorCode.TimestampOutsideWindow or AppUpdateErrorCode.TimestampInvalid => TrustFailure,
                AppUpdateErrorCode.AuthorizationRequired or AppUpdateErrorCode.DownloadUnauthorized => ReleaseAuthorizationFailure,
                AppUpdateErrorCode.DownloadHashMismatch or AppUpdateErrorCode.DownloadSizeMismatch => DownloadIntegrityFailure,
                AppUpdateErrorCode.DownloadFailed or AppUpdateErrorCode.DownloadRemovalFailed => DownloadFailure,
                AppUpdateErrorCode.InstallerLaunchFailed => SetupStartFailure,
                _ => SetupOrHealthCheckFailure
            };
        }
        catch (ReleaseValidationException error)
        {
            await WriteDiagnosticsAsync(error);
            return TrustFailure;
        }
        catch (ResumeMetadataException error)
        {
            await WriteDiagnosticsAsync(error);
            return LocalPreparationFailure;
        }
        catch (Exception error)
        {
            await WriteDiagnosticsAsync(error);
            return UnexpectedFailure;
        }
    }

    /// <summary>
    /// Sends each reported download percentage straight to the callback. Unlike
    /// `Progress&lt;T&gt;`, it does not post to a synchronization context.
    /// </summary>
    private sealed class InlineProgress(Action<int> report) : IProgress<int> { public void Report(int value) => report(value); }

    private sealed class BootstrapProgress
    {
        private readonly string? _progressPath, _resultPath;
        public BootstrapProgress(string? progressPath, string? resultPath) { _progressPath = progressPath; _resultPath = resultPath; }
        public static BootstrapProgress FromArguments(IEnumerable<string> args) =>
            new(Value(args, "/LFVBOOTSTRAPPROGRESS="), Value(args, "/LFVBOOTSTRAPRESULT="));
        /// <summary>
        /// The progress file holds one line, `stage|percent`. For example, `Write("Downloading",
        /// 150)` writes `Downloading|100`, and `Write("Checking")` writes `Checking|-1`, because -1
        /// means no percentage.
        /// </summary>
        public void Write(string stage, int? percent = null)
        {
            if (string.IsNullOrWhiteSpace(_progressPath)) return;
            var value = $"{stage}|{(percent.HasValue ? Math.Clamp(percent.Value, 0, 100) : -1)}";
            WriteAtomic(_progressPath, value);
        }
        public void Complete(int result)
        {
            // Only success writes the final `Complete` stage. The result file, when a path was
            // given, gets every exit code, failures included.
            if (result == 0) Write("Complete");
            if (!string.IsNullOrWhiteSpace(_resultPath)) WriteAtomic(_resultPath, result.ToString(CultureInfo.InvariantCulture));
        }
        private static string? Value(IEnumerable<string> args, string prefix) =>
            args.FirstOrDefault(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))?[prefix.Length..].Trim('"');
        private static void WriteAtomic(string path, string value)
        {
            // Writing to a `.new` file and then moving it over the target means a reader sees
            // either the old content or the full new content. IO and access errors are ignored so
            // that progress reporting cannot change the result.
            try { var temporary = path + ".new"; File.WriteAllText(temporary, value); File.Move(temporary, path, true); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    internal static string InstallerLanguageArgument(IEnumerable<string> args)
    {
        // The prefix is matched in any letter case, but the value must be one of the lowercase
        // names below. So `/LFVINSTALLLANGUAGE=german` adds ` /LANG=german`, while `=German` adds
        // nothing.
        var language = args.FirstOrDefault(x => x.StartsWith("/LFVINSTALLLANGUAGE=", StringComparison.OrdinalIgnoreCase))?
            .Split('=', 2)[1];
        return language is "ukrainian" or "english" or "spanish" or "russian" or "german" or "french" or "polish" ? $" /LANG={language}" : "";
    }

    private static async Task<int> RunSetupAsync(string setupPath, string[] args)
    {
        var startInfo = new ProcessStartInfo(setupPath,
            "/LFVAUTOUPDATE /LFVRECOVERY /LFVBOOTSTRAP" + InstallerLanguageArgument(args))
        {
            WorkingDirectory = Path.GetDirectoryName(setupPath)!,
            UseShellExecute = true
        };

        // If `Start` returns null, the thrown exception reaches the general handler in
        // `BootstrapAsync` and the run ends with 90.
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("DORSANOR Setup could not be started.");
        await process.WaitForExitAsync();
        return process.ExitCode;
    }

    private static async Task<bool> TryLaunchCurrentInstallationAsync(ApplicationUpdateInfo release)
    {
        var installation = FindInstalledApplication();
        // Returns false when no installation is found, when the release version cannot be parsed,
        // or when the installed version is older than the release.
        if (!installation.HasValue || !DorsanorReleaseVersion.TryParse(release.Version, out var releaseVersion) || installation.Value.Version < releaseVersion) return false;
        // The installed launcher is first run with a probe argument and a 75-second limit. Any
        // nonzero result, including 124 for a timeout or -1 for a start failure, sends the caller
        // on to the download.
        if (await RunAsync(installation.Value.LauncherPath, "/LFVPROBEONLY", TimeSpan.FromSeconds(75)) != 0) return false;
        Process.Start(new ProcessStartInfo(installation.Value.LauncherPath)
        { WorkingDirectory = Path.GetDirectoryName(installation.Value.LauncherPath)!, UseShellExecute = true });
        return true;
    }

    private static (string LauncherPath, Version Version)? FindInstalledApplication()
    {
        // The search order is machine 64-bit, machine 32-bit, user 64-bit, then user 32-bit. The
        // first entry whose launcher file exists and whose version parses is returned.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var uninstallKey = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{8F6C0F2A-7B1A-4D0A-9B14-0D3B5B7E8A01}_is1");
                var path = uninstallKey?.GetValue("InstallLocation") as string;
                var rawVersion = uninstallKey?.GetValue("DisplayVersion") as string;
                var launcher = string.IsNullOrWhiteSpace(path) ? null : Path.Combine(path, "DORSANOR.RecoveryLauncher.exe");
                if (launcher is not null && File.Exists(launcher) && DorsanorReleaseVersion.TryParse(rawVersion, out var version)) return (launcher, version);
            }
        return null;
    }

    private static async Task<int> RunAsync(string fileName, string arguments, TimeSpan timeout)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = Path.GetDirectoryName(fileName)!,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (process is null) return -1;
            using var timeoutSource = new CancellationTokenSource(timeout);
            try { await process.WaitForExitAsync(timeoutSource.Token); }
            catch (OperationCanceledException) { try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } return 124; }
            return process.ExitCode;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { return -1; }
    }

    private static void TryRemove(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static async Task WriteDiagnosticsAsync(Exception error)
    {
        var path = Environment.GetEnvironmentVariable("DORSANOR_BOOTSTRAP_DIAGNOSTICS");
        if (string.IsNullOrWhiteSpace(path)) return;
        // All write errors are swallowed, so a bad diagnostics path cannot replace the exit code
        // that the caller has already chosen.
        try { await File.WriteAllTextAsync(path, error.ToString()); }
        catch (Exception) { }
    }
}
