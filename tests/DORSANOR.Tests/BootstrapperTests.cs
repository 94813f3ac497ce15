/*
 * Runs the built Bootstrapper as a child dotnet process in a temporary home, against a local
 * release server, and checks exit codes, result files and what the program downloads or starts.
 * InitializeAsync starts the server and copies the Bootstrapper output into App. Each test then
 * publishes a setup script through PublishSetup. RunAsync starts the program with environment
 * variables that point it at that server, its certificate and its update key. The setup and
 * launcher scripts write to files under the temporary HOME, which the tests read to see whether,
 * and with what arguments, they were started.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using DORSANOR.Stubs.DorsanorServer;
using Xunit;

namespace DORSANOR.Tests;

/// <summary>Runs the built Bootstrapper as a process against the stand-in DORSANOR server.</summary>
public sealed class BootstrapperTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own fresh root, which
    /// DisposeAsync deletes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("dorsanor-bootstrap-").FullName;
    private DorsanorServerHost _server = null!;
    private string Home => Path.Combine(_root, "home");
    private string App => Path.Combine(_root, "app");
    /// <summary>
    /// With HOME set to Home, .NET places local application data under HOME/.local/share on Unix;
    /// the program keeps its downloaded setups in this folder beneath it.
    /// </summary>
    private string Updates => Path.Combine(Home, ".local", "share", "SelviRia", "DORSANOR", "updates");

    public async Task InitializeAsync()
    {
        // The local application data folder must exist, or .NET reports none for it.
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        // The server keeps its files under root/server, so the recursive delete in DisposeAsync
        // removes them as well.
        _server = await DorsanorServerHost.StartAsync(Path.Combine(_root, "server"));
        // The program is copied so that a test can place files beside it.
        Directory.CreateDirectory(App);
        foreach (var file in Directory.EnumerateFiles(TestPaths.BootstrapperOutput))
            File.Copy(file, Path.Combine(App, Path.GetFileName(file)));
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        // The server is disposed first, so it no longer holds files under the root while the root
        // is deleted.
        Directory.Delete(_root, true);
    }

    private string PublishSetup(int exitCode, string version = "2.1.0")
    {
        var setup = Path.Combine(_root, "setup.exe");
        // The setup is a shell script that writes its arguments to HOME/setup-args.txt and exits
        // with exitCode, so a test can see whether it ran and which code came back.
        File.WriteAllText(setup, $"echo \"$@\" > \"$HOME/setup-args.txt\"\nexit {exitCode}\n");
        // Returns the release handle that ReleaseFilePath takes.
        return _server.PublishRelease(setup, version);
    }

    private async Task<int> RunAsync(string? updateKeyPem = null, IDictionary<string, string>? environment = null, params string[] args)
    {
        // Both output streams are redirected and drained below, so the child's messages stay out
        // of the test output.
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(App, "DORSANOR.Bootstrapper.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["HOME"] = Home;
        // The stub folder comes first on PATH, so its commands shadow the system ones for the
        // child.
        start.Environment["PATH"] = TestPaths.ShellStubs + ":" + Environment.GetEnvironmentVariable("PATH");
        // Points the child's OpenSSL-based TLS at the server's certificate so that it trusts the
        // server.
        start.Environment["SSL_CERT_FILE"] = _server.CertificatePemPath;
        start.Environment["DORSANOR_SERVER_BASE_URL"] = _server.BaseUri.ToString();
        // By default this is the public key matching the server's manifest signatures; a test
        // passes a different key to make verification fail.
        start.Environment["DORSANOR_UPDATE_PUBLIC_KEY_PEM"] = updateKeyPem ?? File.ReadAllText(_server.UpdatePublicKeyPemPath);
        start.Environment["DORSANOR_BOOTSTRAP_DIAGNOSTICS"] = Path.Combine(_root, "diagnostics.txt");
        // These are applied after the fixed variables, so a test's values override them.
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        // Both streams are read while the process runs; waiting for exit first could hang once a
        // pipe buffer fills.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        await Task.WhenAll(output, error);
        return process.ExitCode;
    }

    [Fact]
    public async Task Release_is_downloaded_verified_and_started_with_its_exit_code_and_language()
    {
        PublishSetup(0);
        var progress = Path.Combine(_root, "progress.txt");
        var result = Path.Combine(_root, "result.txt");

        // The three switches name the progress file, the result file and the install language.
        var code = await RunAsync(args: [$"/LFVBOOTSTRAPPROGRESS={progress}", $"/LFVBOOTSTRAPRESULT={result}", "/LFVINSTALLLANGUAGE=german"]);

        Assert.Equal(0, code);
        // After a finished run, the progress file holds only "Complete|-1" and the result file
        // holds the setup's exit code.
        Assert.Equal("Complete|-1", File.ReadAllText(progress));
        Assert.Equal("0", File.ReadAllText(result));
        Assert.True(File.Exists(Path.Combine(Home, "setup-args.txt")));
        // The kept setup is named with its version and a suffix that the wildcard matches, and
        // exactly one is expected.
        Assert.Single(Directory.GetFiles(Updates, "DORSANOR-Setup-2.1.0-*.exe"));
    }

    [Fact]
    public async Task Setup_exit_code_comes_back()
    {
        PublishSetup(7);
        var result = Path.Combine(_root, "result.txt");

        Assert.Equal(7, await RunAsync(args: $"/LFVBOOTSTRAPRESULT={result}"));
        Assert.Equal("7", File.ReadAllText(result));
    }

    /// <summary>
    /// Only the listed lower-case name yields " /LANG=german", with its leading space. The
    /// capitalised form yields an empty string, so matching is case-sensitive, and the other switch
    /// in the list adds nothing.
    /// </summary>
    [Theory]
    [InlineData("/LFVINSTALLLANGUAGE=german", " /LANG=german")]
    [InlineData("/LFVINSTALLLANGUAGE=German", "")]
    public void Installer_language_is_passed_only_when_listed(string argument, string expected)
        => Assert.Equal(expected, DORSANOR.Bootstrapper.Program.InstallerLanguageArgument(["/LFVBOOTSTRAPRESULT=x", argument]));

    [Fact]
    public async Task No_release_gives_30()
    {
        // With no release published, the program exits with 30.
        Assert.Equal(30, await RunAsync());
    }

    [Fact]
    public async Task Probe_mode_checks_health_and_release_without_downloading()
    {
        PublishSetup(0);
        var probe = new Dictionary<string, string> { ["DORSANOR_BOOTSTRAP_INTERNAL_MODE"] = "DORSANOR_SETUP_PROBE" };

        // The environment variable selects probe mode. The health check gives 41 until a file
        // named DORSANOR.RecoveryLauncher.exe sits beside the program, and 0 after that. The
        // release check gives 0 because a release exists, and no check switch gives 40. The final
        // assertion shows that the setup never ran.
        Assert.Equal(41, await RunAsync(environment: probe, args: "/LFVBOOTSTRAPHEALTHCHECK"));
        File.WriteAllText(Path.Combine(App, "DORSANOR.RecoveryLauncher.exe"), "");
        Assert.Equal(0, await RunAsync(environment: probe, args: "/LFVBOOTSTRAPHEALTHCHECK"));
        Assert.Equal(0, await RunAsync(environment: probe, args: "/LFVBOOTSTRAPRELEASECHECK"));
        Assert.Equal(40, await RunAsync(environment: probe));
        Assert.False(File.Exists(Path.Combine(Home, "setup-args.txt")));
    }

    [Fact]
    public async Task Manifest_signed_by_another_key_gives_20()
    {
        PublishSetup(0);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        // A fresh P-256 key that did not sign the manifest gives 20, and the setup is not started.
        Assert.Equal(20, await RunAsync(updateKeyPem: other.ExportSubjectPublicKeyInfoPem()));
        Assert.False(File.Exists(Path.Combine(Home, "setup-args.txt")));
    }

    [Fact]
    public async Task Download_altered_after_publishing_gives_33_and_keeps_nothing()
    {
        var release = PublishSetup(0);
        var stored = File.ReadAllBytes(_server.ReleaseFilePath(release));
        // Flipping one bit of the first stored byte keeps the size but changes the hash, so the
        // downloaded file no longer matches what was published.
        stored[0] ^= 0x20;
        File.WriteAllBytes(_server.ReleaseFilePath(release), stored);

        Assert.Equal(33, await RunAsync());
        // The rejected download leaves no setup file behind in the updates folder.
        Assert.Empty(Directory.GetFiles(Updates, "DORSANOR-Setup-*"));
    }

    [Fact]
    public async Task Installed_copy_at_least_as_new_is_started_without_download()
    {
        PublishSetup(0, "2.1.0");
        var install = Path.Combine(_root, "installed");
        Directory.CreateDirectory(install);
        var launcher = Path.Combine(install, "DORSANOR.RecoveryLauncher.exe");
        File.WriteAllText(launcher, "#!/bin/sh\necho \"$@\" >> \"$HOME/launcher-runs.txt\"\nexit 0\n");
        File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The test lays out an uninstall entry as folders and value files under HOME/.registry.
        // Because DisplayVersion equals the published 2.1.0, the launcher in InstallLocation is
        // started and nothing is downloaded.
        var key = Path.Combine(Home, ".registry", "HKEY_CURRENT_USER", "Software", "Microsoft", "Windows", "CurrentVersion", "Uninstall", "{8F6C0F2A-7B1A-4D0A-9B14-0D3B5B7E8A01}_is1");
        Directory.CreateDirectory(key);
        File.WriteAllText(Path.Combine(key, "InstallLocation"), install);
        File.WriteAllText(Path.Combine(key, "DisplayVersion"), "2.1.0");

        Assert.Equal(0, await RunAsync());
        // This holds both when the updates folder was never created and when it holds no
        // executable.
        Assert.False(Directory.Exists(Updates) && Directory.EnumerateFiles(Updates, "*.exe").Any());
        // The probe runs first; the started copy may still be writing when the program returns.
        for (var i = 0; i < 50 && File.ReadAllLines(Path.Combine(Home, "launcher-runs.txt")).Length < 2; i++) await Task.Delay(100);
        // The first run gets /LFVPROBEONLY and the second gets no arguments, which echo writes as
        // an empty line.
        Assert.Equal(["/LFVPROBEONLY", ""], File.ReadAllLines(Path.Combine(Home, "launcher-runs.txt")));
    }
}

/// <summary>
/// For example, tests running from tests/DORSANOR.Tests/bin/Release/net10.0/ give the folder name
/// Release once the trailing separator is trimmed, so the program is taken from
/// DORSANOR.Bootstrapper/bin/Release/net10.0.
/// </summary>
internal static class TestPaths
{
    /// <summary>The repository root, found from the test's output folder.</summary>
    public static string Repository { get; } = FindRepository();
    public static string ShellStubs => Path.Combine(Repository, "stubs", "shell");
    /// <summary>The Bootstrapper's output folder in the configuration the tests were built in.</summary>
    public static string BootstrapperOutput => Path.Combine(Repository, "DORSANOR.Bootstrapper", "bin",
        new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name, "net10.0");

    private static string FindRepository()
    {
        // Walks up until a folder holds DORSANOR.sln. If none does, Parent becomes null at the
        // file system root and the next FullName throws.
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "DORSANOR.sln"))) folder = folder.Parent!;
        return folder.FullName;
    }
}
