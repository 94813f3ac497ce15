using System.Security.Cryptography.X509Certificates;
using DORSANOR.Stubs.DorsanorServer;

namespace DORSANOR.Tests;

/// <summary>What several test classes share.</summary>
internal static class TestSupport
{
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
