// Stand-in for the DORSANOR server: hosts the endpoint groups (one file per area: Updates.cs,
// Accounts.cs, Recovery.cs, Devices.cs, Support.cs, Chat.cs, Sync.cs) over HTTPS on 127.0.0.1 with a self-signed certificate it writes out as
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
    private readonly Recovery recovery;
    private readonly Support support;

    private DorsanorServerHost(WebApplication app, Updates updates, Accounts accounts, Recovery recovery, Support support, Uri baseUri, string certificatePemPath)
    {
        this.app = app;
        this.updates = updates;
        this.accounts = accounts;
        this.recovery = recovery;
        this.support = support;
        BaseUri = baseUri;
        CertificatePemPath = certificatePemPath;
    }

    /// <summary>The server's base address, with a trailing slash (DORSANOR_SERVER_BASE_URL).</summary>
    public Uri BaseUri { get; }
    /// <summary>The server certificate as PEM (SSL_CERT_FILE).</summary>
    public string CertificatePemPath { get; }
    /// <summary>The update signing public key as PEM (DORSANOR_UPDATE_PUBLIC_KEY_PEM).</summary>
    public string UpdatePublicKeyPemPath => updates.PublicKeyPemPath;
    /// <summary>The recovery signing public key as PEM (DORSANOR_RECOVERY_PUBLIC_KEY_PEM).</summary>
    public string RecoveryPublicKeyPemPath => recovery.PublicKeyPemPath;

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
        var recovery = new Recovery(dataDirectory, accounts);
        recovery.Map(app);
        new Devices(dataDirectory, accounts).Map(app);
        var support = new Support(dataDirectory, accounts);
        support.Map(app);
        new Chat(dataDirectory, accounts).Map(app);
        new Sync(dataDirectory, accounts).Map(app);
        await app.StartAsync();
        var address = app.Urls.Single();
        return new DorsanorServerHost(app, updates, accounts, recovery, support, new Uri(address.TrimEnd('/') + "/"), certificatePemPath);
    }

    /// <summary>Publishes a setup file as the latest update; returns the new release id.</summary>
    public string PublishRelease(string setupFilePath, string version) => updates.Publish(setupFilePath, version);

    /// <summary>The stored setup file of a release (the bytes the download endpoint serves).</summary>
    public string ReleaseFilePath(string releaseId) => updates.ReleaseFilePath(releaseId)
        ?? throw new ArgumentException($"Unknown release {releaseId}.", nameof(releaseId));

    /// <summary>The last registration code "mailed" to the address (<data>/mail/<email>.txt).</summary>
    public string ReadRegistrationCode(string email) => File.ReadAllText(accounts.MailPath(email)).Trim();

    /// <summary>The last recovery credential "mailed" to the address (<data>/mail/<email>.recovery.txt).</summary>
    public string ReadRecoveryCredential(string email) => File.ReadAllText(recovery.MailPath(email)).Trim();

    /// <summary>Plays the support desk: adds its reply to a ticket; returns the reply's message id.</summary>
    public string AddSupportReply(string ticketId, string message) => support.Reply(ticketId, message);

    /// <summary>Completes when the server stops (Ctrl+C or SIGTERM).</summary>
    public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }

    /// <summary>
    /// The P-256 signing key <data>/<name>-signing-key.pem, made on first start, and the path of
    /// its public key, written out as <data>/<name>-public-key.pem.
    /// </summary>
    internal static (ECDsa Key, string PublicKeyPemPath) SigningKey(string dataDirectory, string name)
    {
        var key = ECDsa.Create();
        var keyPath = Path.Combine(dataDirectory, name + "-signing-key.pem");
        if (File.Exists(keyPath)) key.ImportFromPem(File.ReadAllText(keyPath));
        else
        {
            key.GenerateKey(ECCurve.NamedCurves.nistP256);
            File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem() + "\n");
        }
        var publicKeyPemPath = Path.Combine(dataDirectory, name + "-public-key.pem");
        File.WriteAllText(publicKeyPemPath, key.ExportSubjectPublicKeyInfoPem() + "\n");
        return (key, publicKeyPemPath);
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
