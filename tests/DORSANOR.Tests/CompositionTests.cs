using DORSANOR.Application;
using DORSANOR.Domain;
using DORSANOR.Infrastructure;
using DORSANOR.Stubs.DorsanorServer;
using DORSANOR.Stubs.ProjectReader;
using DORSANOR.Sync;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace DORSANOR.Tests;

/// <summary>
/// The library as its caller composes it (AddLocalInfrastructure and the stand-in project-file
/// reader), each test under its own temporary AppPaths root.
/// </summary>
public sealed class CompositionTests : IAsyncLifetime
{
    private readonly string root = Directory.CreateTempSubdirectory("dorsanor-composition-").FullName;
    private readonly ServiceCollection services = new();
    private AppPaths paths = null!;
    private ServiceProvider? provider;

    public Task InitializeAsync()
    {
        paths = new AppPaths(Path.Combine(root, "library"));
        paths.Initialize();
        services.AddLocalInfrastructure(paths).AddProjectReader();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        if (provider is not null) await provider.DisposeAsync();
        Directory.Delete(root, true);
    }

    private async Task<IFirmwareService> FirmwareAsync()
    {
        provider = services.BuildServiceProvider();
        await provider.GetRequiredService<IMetadataRepository>().InitializeAsync();
        return provider.GetRequiredService<IFirmwareService>();
    }

    /// <summary>Imports a small file from outside the library as an Original.</summary>
    private async Task<Outcome<ImportResult>> ImportAsync(IFirmwareService firmware)
    {
        var file = Path.Combine(root, "firmware.bin");
        await File.WriteAllBytesAsync(file, Enumerable.Range(0, 4096).Select(x => (byte)(x * 7)).ToArray());
        FileAnalysis expected;
        await using (var input = File.OpenRead(file)) expected = await provider!.GetRequiredService<IFileAnalyzer>().AnalyzeAsync(input);
        return await firmware.ImportAsync(new ImportRequest(file, expected, new UserMetadata(), FirmwareState.Original,
            "firmware", "", "test", DateTimeOffset.UtcNow, ""));
    }

    [Fact]
    public void Every_registered_service_resolves()
    {
        provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
        foreach (var descriptor in services)
            Assert.NotNull(provider.GetRequiredService(descriptor.ServiceType));
    }

    /// <summary>
    /// With the licence gate in force and no lease: no server configured, or the stand-in server
    /// refusing the lease as it always does.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Without_a_lease_the_gate_refuses_library_calls_with_ConnectionRequired(bool server)
    {
        await using var host = server ? await DorsanorServerHost.StartAsync(Path.Combine(root, "server")) : null;
        var recorder = new Recorder(host);
        services.Replace(ServiceDescriptor.Singleton(new DorsanorServerConfiguration(host?.BaseUri, "")));
        services.Replace(ServiceDescriptor.Singleton(new HttpClient(recorder)));
        var firmware = await FirmwareAsync();

        Assert.Equal(ErrorCode.ConnectionRequired, (await ImportAsync(firmware)).Error);
        Assert.Equal(ErrorCode.ConnectionRequired, (await firmware.LibraryAsync()).Error);
        // With a server, the refusal is its answer to the lease request, not a failed connection.
        Assert.Equal(server, recorder.Exchanges.Contains(("/dorsanor/devices/local-access", 403)));
    }

    /// <summary>
    /// A save that commits while the startup sync holds the automatic trigger is synced as soon as
    /// that sync ends, not at the next poll.
    /// </summary>
    [Fact]
    public async Task A_commit_during_the_startup_sync_is_synced_when_it_ends()
    {
        var sync = new BlockingSync();
        services.Replace(ServiceDescriptor.Singleton<ISyncControl>(sync));
        provider = services.BuildServiceProvider();
        var settings = provider.GetRequiredService<ISettingsStore>();
        await settings.SaveAsync(await settings.LoadAsync() with { GoogleSyncEnabled = true });
        var notifier = provider.GetRequiredService<AutomaticSyncNotifier>();

        await notifier.ResumePendingAsync();
        Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref sync.Syncs) == 1, TimeSpan.FromSeconds(10)));
        notifier.Committed("CustomerSaved");
        // The commit's own trigger finds the gate held and leaves.
        await Task.Delay(500);
        sync.Release.SetResult();

        Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref sync.Syncs) == 2, TimeSpan.FromSeconds(10)));
    }

    /// <summary>A configured sync whose first run waits for Release; counts the runs.</summary>
    private sealed class BlockingSync : ISyncControl
    {
        public readonly TaskCompletionSource Release = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public int Syncs;
        public Task<bool> IsSyncKeyConfiguredAsync(CancellationToken ct = default) => Task.FromResult(true);
        public Task SyncNowAsync(CancellationToken ct = default) => Interlocked.Increment(ref Syncs) == 1 ? Release.Task : Task.CompletedTask;
        public Task<SyncState> StateAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task ConnectAsync(string passphrase, CancellationToken ct = default) => throw new NotSupportedException();
        public Task DisconnectAsync(CancellationToken ct = default) => throw new NotSupportedException();
    }

    /// <summary>
    /// Trusts the stand-in server's own certificate and records each request's path and status.
    /// </summary>
    private sealed class Recorder : DelegatingHandler
    {
        public List<(string Path, int Status)> Exchanges { get; } = new();

        public Recorder(DorsanorServerHost? host)
        {
            var trusted = host is null ? null : X509Certificate2.CreateFromPem(File.ReadAllText(host.CertificatePemPath));
            InnerHandler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, certificate, _, _) => trusted is not null && certificate is not null && certificate.RawData.SequenceEqual(trusted.RawData)
            };
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            lock (Exchanges) Exchanges.Add((request.RequestUri!.AbsolutePath, (int)response.StatusCode));
            return response;
        }
    }
}
