// Stand-in for the DORSANOR server: hosts the endpoint groups (one file per area: Updates.cs,
// Accounts.cs, Sync.cs) over HTTPS on 127.0.0.1 with a self-signed certificate it writes out as
// PEM, so clients trust it through SSL_CERT_FILE. Tests start it in-process; Program.cs starts it
// from the command line.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DORSANOR.Stubs.DorsanorServer;

public sealed class DorsanorServerHost : IAsyncDisposable
{
    private readonly WebApplication app;
    private readonly Updates updates;
    private readonly Accounts accounts;

    private DorsanorServerHost(WebApplication app, Updates updates, Accounts accounts, Uri baseUri, string certificatePemPath)
    {
        this.app = app;
        this.updates = updates;
        this.accounts = accounts;
        BaseUri = baseUri;
        CertificatePemPath = certificatePemPath;
    }

    /// <summary>The server's base address, with a trailing slash (DORSANOR_SERVER_BASE_URL).</summary>
    public Uri BaseUri { get; }
    /// <summary>The server certificate as PEM (SSL_CERT_FILE).</summary>
    public string CertificatePemPath { get; }
    /// <summary>The update signing public key as PEM (DORSANOR_UPDATE_PUBLIC_KEY_PEM).</summary>
    public string UpdatePublicKeyPemPath => updates.PublicKeyPemPath;

    /// <summary>Starts the server on 127.0.0.1; port 0 takes any free port. State lives in dataDirectory.</summary>
    public static async Task<DorsanorServerHost> StartAsync(string dataDirectory, int port = 0)
    {
        dataDirectory = Path.GetFullPath(dataDirectory);
        Directory.CreateDirectory(dataDirectory);
        var certificatePemPath = Path.Combine(dataDirectory, "server-cert.pem");
        var certificate = CreateCertificate(certificatePemPath);
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = dataDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        // Firmware payloads may be larger than Kestrel's default request body limit.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = null);
        var app = builder.Build();
        var updates = new Updates(dataDirectory);
        updates.Map(app);
        var accounts = new Accounts(dataDirectory);
        accounts.Map(app);
        new Sync(dataDirectory, accounts).Map(app);
        await app.StartAsync();
        var address = app.Urls.Single();
        return new DorsanorServerHost(app, updates, accounts, new Uri(address.TrimEnd('/') + "/"), certificatePemPath);
    }

    /// <summary>Publishes a setup file as the latest update; returns the new release id.</summary>
    public string PublishRelease(string setupFilePath, string version) => updates.Publish(setupFilePath, version);

    /// <summary>The stored setup file of a release (the bytes the download endpoint serves).</summary>
    public string ReleaseFilePath(string releaseId) => updates.ReleaseFilePath(releaseId)
        ?? throw new ArgumentException($"Unknown release {releaseId}.", nameof(releaseId));

    /// <summary>The last registration code "mailed" to the address (<data>/mail/<email>.txt).</summary>
    public string ReadRegistrationCode(string email) => File.ReadAllText(accounts.MailPath(email)).Trim();

    /// <summary>Completes when the server stops (Ctrl+C, SIGTERM or StopAsync).</summary>
    public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

    public Task StopAsync() => app.StopAsync();

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }

    /// <summary>
    /// A self-signed certificate for 127.0.0.1 and localhost, marked as a CA so that OpenSSL takes
    /// it as a trust anchor, written out as PEM.
    /// </summary>
    private static X509Certificate2 CreateCertificate(string pemPath)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyCertSign, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        File.WriteAllText(pemPath, created.ExportCertificatePem() + "\n");
        // Round trip through PKCS#12 so the private key is usable by the TLS stack on every OS.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
    }
}
