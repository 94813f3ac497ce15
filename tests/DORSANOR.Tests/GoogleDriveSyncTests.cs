/*
 * Runs one or more libraries, each with its own services and storage under a temporary root,
 * against an in-process Google OAuth and Drive server. The tests cover authorization, two-way
 * sync, conflicts, a wrong passphrase and disconnect. Every HTTP request from a library passes
 * through a GoogleHosts handler, which rewrites Google host names to the local server, can run a
 * hook just before sending, and records each method and status. Library builds the Drive provider,
 * SyncCoordinator and SyncControl by hand over the state, key and dataset stores of its services,
 * so Sync shares state with those services. Libraries opened through OpenAsync are disposed before
 * the server stops, and the root folder is deleted last.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using DORSANOR.Application;
using DORSANOR.Domain;
using DORSANOR.Infrastructure;
using DORSANOR.Stubs.GoogleDrive;
using DORSANOR.Stubs.ProjectReader;
using DORSANOR.Sync;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Xunit;

namespace DORSANOR.Tests;

/// <summary>
/// Libraries syncing through Google Drive: each composed with AddLocalInfrastructure plus the
/// Google stack (SyncControl over GoogleDriveSyncProvider, SyncCoordinator,
/// LocalSyncPackageTransport), talking to the stand-in in stubs/GoogleDrive.
/// </summary>
public sealed class GoogleDriveSyncTests : IAsyncLifetime
{
    private const string Passphrase = "correct horse battery staple";
    private readonly string root = Directory.CreateTempSubdirectory("dorsanor-gdrive-").FullName;
    private readonly List<Library> libraries = [];
    private GoogleDriveHost google = null!;

    /// <summary>
    /// The static constructor sets the client id once, before any instance exists, and so before
    /// any Library loads its OAuth configuration.
    /// </summary>
    static GoogleDriveSyncTests() => Environment.SetEnvironmentVariable("DORSANOR_GOOGLE_CLIENT_ID", "dorsanor-tests.apps.googleusercontent.com");

    public async Task InitializeAsync() => google = await GoogleDriveHost.StartAsync(Path.Combine(root, "google"));

    public async Task DisposeAsync()
    {
        // Libraries are disposed before the server stops, so their coordinators and clients finish
        // while the server is still answering.
        foreach (var library in libraries) await library.DisposeAsync();
        await google.DisposeAsync();
        Directory.Delete(root, true);
    }

    private async Task<Library> OpenAsync(string name)
    {
        // Each library is tracked as soon as it opens, so DisposeAsync releases it even when a
        // test fails later.
        var library = await Library.OpenAsync(Path.Combine(root, name), google.BaseUri);
        libraries.Add(library);
        return library;
    }

    [Fact]
    public async Task Authorizes_through_the_loopback_redirect_and_refreshes_without_the_browser()
    {
        // A token that expires within the provider's two-minute margin is refreshed on next use.
        google.AccessTokenLifetime = TimeSpan.FromMinutes(1);
        var a = await OpenAsync("a");

        await a.Sync.AuthorizeAsync();
        var first = await a.Tokens.LoadAsync();
        Assert.NotNull(first);
        Assert.NotEmpty(first.RefreshToken);
        // This Drive call is the one that triggers the refresh; the null result shows that no
        // package has been uploaded yet.
        Assert.Null(await a.Drive.GetAsync());

        var refreshed = await a.Tokens.LoadAsync();
        // The browser was opened only once, so the refresh used the stored refresh token alone;
        // that refresh token is kept while the access token changes.
        Assert.Equal(1, a.BrowserOpenings);
        Assert.NotEqual(first.AccessToken, refreshed!.AccessToken);
        Assert.Equal(first.RefreshToken, refreshed.RefreshToken);
    }

    [Fact]
    public async Task Two_libraries_with_one_passphrase_sync_firmware_customer_and_project_source_both_ways()
    {
        var a = await OpenAsync("a");
        var b = await OpenAsync("b");
        // Library a holds a firmware image, a customer and a project source before connecting, so
        // its first connect uploads all three kinds of record.
        var firmware = await a.ImportFirmwareAsync();
        await a.SaveCustomerAsync("Workshop A");
        var source = await a.SaveProjectSourceAsync();

        await a.Sync.ConnectAsync(Passphrase);
        // Library b connects with the same passphrase, so connecting also pulls and applies a's
        // package; its state then shows no error and nothing pending.
        await b.Sync.ConnectAsync(Passphrase);

        var stateB = await b.Sync.StateAsync();
        Assert.Null(stateB.LastError);
        Assert.False(stateB.Pending);
        // Library b finds the firmware by the hex SHA-256 of the bytes that a imported, and the
        // export must return those bytes unchanged.
        Assert.Equal(firmware, await b.ExportFirmwareAsync(Convert.ToHexString(SHA256.HashData(firmware))));
        Assert.Contains("Workshop A", await b.CustomerNamesAsync());
        Assert.Contains(source, await b.SourceHashesAsync());

        await b.SaveCustomerAsync("Workshop B");
        await b.Sync.SyncNowAsync();
        // Library b pushes its new customer first, so a's next sync reads it back.
        await a.Sync.SyncNowAsync();

        Assert.Contains("Workshop B", await a.CustomerNamesAsync());
        var stateA = await a.Sync.StateAsync();
        Assert.Null(stateA.LastError);
        // After a's sync, the revision stored in its state equals the one Drive reports, which
        // shows that a holds the latest package.
        Assert.Equal((await a.Drive.GetAsync())!.Revision, stateA.RemoteRevision);
    }

    [Fact]
    public async Task Remote_change_between_reading_and_uploading_is_a_conflict_in_the_state()
    {
        var a = await OpenAsync("a");
        var b = await OpenAsync("b");
        await a.Sync.ConnectAsync(Passphrase);
        await b.Sync.ConnectAsync(Passphrase);
        await a.SaveCustomerAsync("Workshop A");
        await b.SaveCustomerAsync("Workshop B");
        // B uploads after A has read the remote revision and before A's update reaches Drive.
        a.Google.BeforeSend = async request =>
        {
            // Only the PATCH is intercepted; every other request from a passes through untouched.
            if (request.Method != HttpMethod.Patch) return;
            a.Google.BeforeSend = null;
            await b.Sync.SyncNowAsync();
        };

        await a.Sync.SyncNowAsync();

        // Drive answered a's upload with 412 Precondition Failed, because b had changed the
        // revision that a's upload was conditioned on.
        Assert.Contains((HttpMethod.Patch, HttpStatusCode.PreconditionFailed), a.Google.Answers);
        var state = await a.Sync.StateAsync();
        Assert.True(state.Conflict);
        Assert.True(state.Pending);
        // LastError holds the message of a default SyncRevisionConflictException, so the test
        // builds one to compare against.
        Assert.Equal(new SyncRevisionConflictException().Message, state.LastError);
        // The next sync takes B's change in and uploads both.
        await a.Sync.SyncNowAsync();
        Assert.False((await a.Sync.StateAsync()).Conflict);
        Assert.Equal(["Workshop A", "Workshop B"], (await a.CustomerNamesAsync()).Order());
    }

    [Fact]
    public async Task Wrong_passphrase_on_the_second_device_leaves_its_data_unchanged_and_the_state_says_why()
    {
        var a = await OpenAsync("a");
        var b = await OpenAsync("b");
        await a.SaveCustomerAsync("Workshop A");
        await a.Sync.ConnectAsync(Passphrase);
        // The revision that a uploaded is kept so the test can show later that b wrote nothing
        // over it.
        var remote = (await a.Drive.GetAsync())!.Revision;
        await b.SaveCustomerAsync("Workshop B");

        await b.Sync.ConnectAsync("another passphrase");

        // Library b still holds only its own customer, so nothing from a's package was applied.
        Assert.Equal(["Workshop B"], await b.CustomerNamesAsync());
        var state = await b.Sync.StateAsync();
        Assert.True(state.Pending);
        // RemoteRevision stays null on b because it never accepted a remote package.
        Assert.Null(state.RemoteRevision);
        Assert.StartsWith("The sync package cannot be authenticated", state.LastError);
        // Nothing was uploaded over A's package.
        Assert.Equal(remote, (await a.Drive.GetAsync())!.Revision);
    }

    [Fact]
    public async Task Disconnect_forgets_the_key_and_the_remote_revision_and_revokes_the_grant()
    {
        var a = await OpenAsync("a");
        await a.SaveCustomerAsync("Workshop A");
        await a.Sync.ConnectAsync(Passphrase);
        Assert.NotNull((await a.Sync.StateAsync()).RemoteRevision);
        var token = (await a.Tokens.LoadAsync())!;

        await a.Sync.DisconnectAsync();

        Assert.Null(await a.Keys.LoadAsync());
        Assert.Null(await a.Tokens.LoadAsync());
        var state = await a.Sync.StateAsync();
        Assert.Null(state.RemoteRevision);
        Assert.False(state.Pending);
        // The refresh token no longer works at Google.
        using var http = new HttpClient(new GoogleHosts(google.BaseUri));
        using var refresh = await http.PostAsync("https://oauth2.googleapis.com/token", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["client_id"] = GoogleOAuthConfigurationSource.Load().ClientId, ["refresh_token"] = token.RefreshToken, ["grant_type"] = "refresh_token" }));
        Assert.Equal(HttpStatusCode.BadRequest, refresh.StatusCode);
    }

    /// <summary>
    /// Sends the Google hosts to the stand-in (scheme, host and port rewritten), runs BeforeSend
    /// first and keeps the status of every answer.
    /// </summary>
    private sealed class GoogleHosts(Uri google) : DelegatingHandler(new SocketsHttpHandler())
    {
        /// <summary>
        /// A public field that a test sets and each send reads; a hook that sets it to null disarms
        /// itself for later requests.
        /// </summary>
        public Func<HttpRequestMessage, Task>? BeforeSend;
        public List<(HttpMethod, HttpStatusCode)> Answers { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only these three Google hosts are rewritten, keeping the path and query; any other
            // host, such as the loopback listener, is sent as it is.
            if (request.RequestUri!.Host is "accounts.google.com" or "oauth2.googleapis.com" or "www.googleapis.com")
                request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = google.Scheme, Host = google.Host, Port = google.Port }.Uri;
            // The hook is awaited before the request goes out, so any work it does, such as
            // another library's sync, is finished first.
            if (BeforeSend is { } hook) await hook(request);
            var response = await base.SendAsync(request, ct);
            // The list is locked because sends through one handler can overlap.
            lock (Answers) Answers.Add((request.Method, response.StatusCode));
            return response;
        }
    }

    /// <summary>One library: its own AppPaths root, services and Google stack.</summary>
    private sealed class Library : IAsyncDisposable
    {
        private readonly ServiceProvider services;
        private readonly HttpClient http;
        private readonly HttpClient browser;
        /// <summary>
        /// The browser callback changes this with Interlocked, since the callback may run on
        /// another thread.
        /// </summary>
        private int browserOpenings;

        private Library(AppPaths paths, ServiceProvider services, Uri google)
        {
            Paths = paths;
            this.services = services;
            // This handler backs the provider's client, which is how tests reach its BeforeSend
            // hook and its Answers.
            Google = new GoogleHosts(google);
            http = new HttpClient(Google);
            // The browser follows the stand-in's redirect to the loopback listener.
            browser = new HttpClient(new GoogleHosts(google));
            var configuration = GoogleOAuthConfigurationSource.Load();
            Tokens = new WindowsGoogleOAuthTokenStore(paths);
            Drive = new GoogleDriveSyncProvider(http, configuration, Tokens,
                uri => { Interlocked.Increment(ref browserOpenings); _ = browser.GetAsync(uri); }, authorizationTimeout: TimeSpan.FromSeconds(30));
            // The state, key and dataset stores come from the library's services, so Sync and
            // those services see the same sync state and key.
            var states = services.GetRequiredService<ISyncStateStore>();
            Keys = services.GetRequiredService<ISyncKeyStore>();
            Coordinator = new SyncCoordinator(Drive, states, new LocalSyncPackageTransport(services.GetRequiredService<ISyncDatasetStore>(), Keys, paths));
            Sync = new SyncControl(Drive, Coordinator, states, Keys, configuration);
        }

        public AppPaths Paths { get; }
        public GoogleHosts Google { get; }
        public WindowsGoogleOAuthTokenStore Tokens { get; }
        public GoogleDriveSyncProvider Drive { get; }
        public ISyncKeyStore Keys { get; }
        public SyncCoordinator Coordinator { get; }
        public SyncControl Sync { get; }
        public int BrowserOpenings => browserOpenings;

        public static async Task<Library> OpenAsync(string folder, Uri google)
        {
            var services = await TestSupport.LibraryAsync(folder, configure: collection =>
            {
                // The automatic trigger syncs in the background; here the test syncs, and a change is
                // only marked, durably, before the call returns.
                collection.RemoveAll<IPersistentChangeNotifier>();
                collection.AddSingleton<IPersistentChangeNotifier>(sp => sp.GetRequiredService<DurableSyncChangeNotifier>());
            });
            return new Library(services.GetRequiredService<AppPaths>(), services, google);
        }

        private string NewFile(string name, byte[] content)
        {
            // Files are written next to the library root, not inside it, and take the root's
            // folder name as a prefix, so two libraries never overwrite each other's files.
            var path = Path.Combine(Paths.Root, "..", Path.GetFileName(Paths.Root) + "-" + name);
            File.WriteAllBytes(path, content);
            return Path.GetFullPath(path);
        }

        /// <summary>Imports a random firmware image, shared by sync; returns its bytes.</summary>
        public async Task<byte[]> ImportFirmwareAsync()
        {
            // 64 KiB of random bytes makes each import a new image with its own SHA-256.
            var content = RandomNumberGenerator.GetBytes(64 * 1024);
            var path = NewFile("ecu.bin", content);
            var firmware = services.GetRequiredService<IFirmwareService>();
            var analysis = await firmware.AnalyzeAsync(path);
            Assert.True(analysis.Succeeded, analysis.Error.ToString());
            // SyncEnabled marks the image for inclusion in sync packages.
            var import = await firmware.ImportAsync(new ImportRequest(path, analysis.Value.File, new UserMetadata(Make: "VW", Model: "Golf"),
                FirmwareState.Original, "Stock", "", "Bench read", DateTimeOffset.UtcNow, "") { SyncEnabled = true });
            Assert.True(import.Succeeded, import.Error.ToString());
            return content;
        }

        /// <summary>The firmware with this SHA-256, exported from the library.</summary>
        public async Task<byte[]> ExportFirmwareAsync(string sha256)
        {
            var firmware = services.GetRequiredService<IFirmwareService>();
            var library = await firmware.LibraryAsync();
            // Single fails the test unless exactly one library entry has this hash.
            var entry = Assert.Single(library.Value, x => x.Binary.Sha256 == sha256);
            // The export lands next to the root, using the same naming scheme as NewFile.
            var destination = Path.GetFullPath(Path.Combine(Paths.Root, "..", Path.GetFileName(Paths.Root) + "-export.bin"));
            var export = await firmware.ExportAsync(entry.Variant.VariantId, destination);
            Assert.True(export.Succeeded, export.Error.ToString());
            return await File.ReadAllBytesAsync(destination);
        }

        public async Task SaveCustomerAsync(string name)
        {
            // A null id creates a new customer on every call.
            var saved = await services.GetRequiredService<ICustomerService>().SaveAsync(new CustomerEdit(null, name));
            Assert.True(saved.Succeeded, saved.Error.ToString());
        }

        public async Task<IReadOnlyList<string>> CustomerNamesAsync()
            => (await services.GetRequiredService<ICustomerService>().SearchAsync()).Value.Select(x => x.DisplayName).ToList();

        /// <summary>Saves a project source file, shared by sync; returns its SHA-256.</summary>
        public async Task<string> SaveProjectSourceAsync()
        {
            var solution = RandomNumberGenerator.GetBytes(512);
            // The file holds the reader header and the ProjectSource lines, then a solution entry
            // whose last field is the count of random bytes appended after the text.
            var path = NewFile("project.txt", [.. Encoding.UTF8.GetBytes($"{ProjectTextReader.Header}\nkind=ProjectSource\nEcuFamily=EDC17C46\nsolution=Stage 1|Stage1|{solution.Length}\n"), .. solution]);
            var sources = services.GetRequiredService<IProjectSourceService>();
            var analysis = await sources.AnalyzeAsync(path);
            Assert.True(analysis.Succeeded, analysis.Error.ToString());
            var saved = await sources.SaveAsync(new SourceArtifactSaveRequest(path, analysis.Value.File, analysis.Value.Metadata, "Customer", DateTimeOffset.UtcNow, "")
                { SyncEnabled = true });
            Assert.True(saved.Succeeded, saved.Error.ToString());
            // This hash is what SourceHashesAsync on the other library must list after a sync.
            return saved.Value.Binary.Sha256;
        }

        public async Task<IReadOnlyList<string>> SourceHashesAsync()
            => (await services.GetRequiredService<IProjectSourceService>().ListAsync()).Value.Select(x => x.Binary.Sha256).ToList();

        public async ValueTask DisposeAsync()
        {
            // The coordinator is disposed before the clients it sends through, and the service
            // provider last.
            Coordinator.Dispose();
            http.Dispose();
            browser.Dispose();
            await services.DisposeAsync();
        }
    }
}
