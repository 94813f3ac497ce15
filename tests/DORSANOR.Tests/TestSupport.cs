using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DORSANOR.Application;
using DORSANOR.Domain;
using DORSANOR.Infrastructure;
using DORSANOR.Stubs.DorsanorServer;
using DORSANOR.Stubs.ProjectReader;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace DORSANOR.Tests;

/// <summary>What several test classes share.</summary>
internal static class TestSupport
{
    /// <summary>
    /// Composes a library over a new AppPaths root as its caller does (AddLocalInfrastructure and
    /// the stand-in project-file reader), behind the licence gate (its registration taken out)
    /// unless gated; configure changes the registrations before the provider is built.
    /// </summary>
    public static async Task<ServiceProvider> LibraryAsync(string root, bool gated = false, Action<IServiceCollection>? configure = null)
    {
        var paths = new AppPaths(root);
        paths.Initialize();
        var services = new ServiceCollection();
        services.AddLocalInfrastructure(paths).AddProjectReader();
        if (!gated) services.RemoveAll<IDorsanorFeatureAccess>();
        configure?.Invoke(services);
        var provider = services.BuildServiceProvider();
        await provider.GetRequiredService<IMetadataRepository>().InitializeAsync();
        return provider;
    }

    /// <summary>
    /// Stores a payload in the vault and a firmware variant over it, as an import does.
    /// </summary>
    public static async Task StoreFirmwareAsync(IVaultStore vault, IMetadataRepository repository, byte[] payload, string[]? recipients = null)
    {
        var sha = Convert.ToHexString(SHA256.HashData(payload));
        var binary = new BinaryObject(Guid.NewGuid(), sha, payload.Length, await vault.StoreAsync(new MemoryStream(payload), new FileAnalysis(payload.Length, sha)), DateTimeOffset.UtcNow);
        var firmware = new FirmwareRecord(Guid.NewGuid(), new UserMetadata());
        await using var session = await repository.BeginImportAsync();
        await session.SaveAsync(binary, true, new ProvenanceRecord(Guid.NewGuid(), binary.BinaryId, "ecu.bin", "test", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, ""), firmware,
            new FirmwareVariant(Guid.NewGuid(), firmware.FirmwareId, binary.BinaryId, FirmwareState.Original, "Stock") { SyncRecipientDeviceIds = recipients }, [], default);
        await session.CommitAsync(default);
    }

    /// <summary>
    /// An HttpClient that trusts the stand-in server's certificate: SSL_CERT_FILE set inside a
    /// running process does not reach the native TLS, so the composition is handed this client.
    /// </summary>
    public static HttpClient TrustingHttpClient(DorsanorServerHost server)
    {
        var handler = new SocketsHttpHandler();
        handler.SslOptions.CertificateChainPolicy = new X509ChainPolicy { TrustMode = X509ChainTrustMode.CustomRootTrust };
        handler.SslOptions.CertificateChainPolicy.CustomTrustStore.Add(X509Certificate2.CreateFromPem(File.ReadAllText(server.CertificatePemPath)));
        return new HttpClient(handler);
    }

    /// <summary>
    /// Deletes a test's root. A commit starts the library's best-effort sync trigger, which may
    /// still write in the root for a moment after the call returns.
    /// </summary>
    public static async Task DeleteRootAsync(string root)
    {
        for (var attempt = 0; ; attempt++)
            try { Directory.Delete(root, true); return; }
            catch (IOException) when (attempt < 30) { await Task.Delay(100); }
    }
}
