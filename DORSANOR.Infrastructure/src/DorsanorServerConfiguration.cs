/*
 * Builds the DORSANOR server settings: base address, recovery public key and update public key,
 * each taken from environment variables or from AssemblyMetadata attributes on the entry assembly.
 * The base address prefers the environment and is kept only as an absolute https URI, with a
 * trailing slash added. Any other value leaves the configuration without a server. The recovery
 * key prefers the environment, while the update key prefers the embedded value. Environment keys
 * may contain literal \n sequences that become newlines. Embedded keys are Base64, and invalid
 * Base64 yields an empty key.
 */
using System.Reflection;
using System.Text;

namespace DORSANOR.Infrastructure;

public sealed record DorsanorServerConfiguration(
    Uri? BaseUri,
    string RecoveryPublicKeyPem,
    string UpdatePublicKeyPem = "")
{
    /// <summary>
    /// Only an https base counts as configured. Load already drops other schemes, and this check
    /// also covers records constructed directly.
    /// </summary>
    public bool IsConfigured => BaseUri is { Scheme: "https" };

    public static DorsanorServerConfiguration Load()
    {
        var configured = Environment.GetEnvironmentVariable("DORSANOR_SERVER_BASE_URL")?.Trim();
        if (string.IsNullOrWhiteSpace(configured))
            configured = Metadata("DORSANORServerBaseUrl");
        var publicKey = Environment.GetEnvironmentVariable("DORSANOR_RECOVERY_PUBLIC_KEY_PEM")?.Replace("\\n", "\n") ?? "";
        if (string.IsNullOrWhiteSpace(publicKey))
        {
            var encoded = Metadata("DORSANORRecoveryPublicKeyPemBase64");
            try
            {
                if (!string.IsNullOrWhiteSpace(encoded))
                    publicKey = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            }
            catch (FormatException)
            {
                publicKey = "";
            }
        }
        var updatePublicKey = ResolveUpdatePublicKey(
            Metadata("DORSANORUpdatePublicKeyPemBase64"),
            Environment.GetEnvironmentVariable("DORSANOR_UPDATE_PUBLIC_KEY_PEM"));
        if (!Uri.TryCreate(configured, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return new DorsanorServerConfiguration(null, publicKey, updatePublicKey);
        if (!uri.AbsolutePath.EndsWith('/'))
            uri = new Uri(uri.AbsoluteUri + "/");
        return new DorsanorServerConfiguration(uri, publicKey, updatePublicKey);
    }

    /// <summary>
    /// Matches the metadata key exactly (case-sensitive) and trims the value. Returns null when
    /// there is no entry assembly or no matching attribute.
    /// </summary>
    private static string? Metadata(string name)
        => Assembly.GetEntryAssembly()?.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, name, StringComparison.Ordinal))
            ?.Value?.Trim();

    internal static string DecodePublicKey(string? encoded)
    {
        try
        {
            return string.IsNullOrWhiteSpace(encoded)
                ? ""
                : Encoding.UTF8.GetString(Convert.FromBase64String(encoded!));
        }
        catch (FormatException)
        {
            return "";
        }
    }

    internal static string ResolveUpdatePublicKey(string? embeddedBase64, string? environmentValue)
    {
        var embedded = DecodePublicKey(embeddedBase64);
        if (!string.IsNullOrWhiteSpace(embedded)) return embedded;
        return environmentValue?.Replace("\\n", "\n") ?? "";
    }
}
