// Stand-in for the DORSANOR server's update area (it replaces GET dorsanor/updates/latest and
// GET dorsanor/updates/{releaseId}/download, and the release publishing behind them). It signs
// manifests with its own P-256 key, kept in the data folder, exactly as
// ApplicationUpdateService.VerifyManifest checks them, and answers from what it stored there.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DORSANOR.Stubs.DorsanorServer;

public enum UpdateScope { Standard = 0, GapFill = 1 }

/// <summary>The manifest as the client reads it (camelCase JSON, the scope as a number).</summary>
public sealed record UpdateManifest(string Version, string ReleaseId, long Size, string Sha256, string FileName, DateTimeOffset PublishedAt,
    string SignatureAlgorithm, string Signature, UpdateScope UpdateScope, string[] Architectures);

internal sealed class Updates
{
    private readonly string releases;
    private readonly ECDsa signingKey;

    public Updates(string dataDirectory)
    {
        releases = Path.Combine(dataDirectory, "updates");
        Directory.CreateDirectory(releases);
        (signingKey, PublicKeyPemPath) = DorsanorServerHost.SigningKey(dataDirectory, "update");
    }

    public string PublicKeyPemPath { get; }

    private string LatestPath => Path.Combine(releases, "latest");
    private string ManifestPath(string releaseId) => Path.Combine(releases, releaseId, "manifest.json");

    public void Map(IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/dorsanor/updates");
        group.MapGet("/latest", () => File.Exists(LatestPath)
            ? Results.File(ManifestPath(File.ReadAllText(LatestPath).Trim()), "application/json")
            : Results.NoContent());
        group.MapGet("/{releaseId}/download", (string releaseId) => ReleaseFilePath(releaseId) is { } path
            ? Results.File(path, "application/octet-stream")
            : Results.NotFound());
    }

    /// <summary>Copies the setup file in, signs and stores its manifest and makes it the latest.</summary>
    public string Publish(string setupFilePath, string version)
    {
        var releaseId = Guid.NewGuid().ToString("N");
        var fileName = Path.GetFileName(setupFilePath);
        var stored = Path.Combine(releases, releaseId, fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(stored)!);
        File.Copy(setupFilePath, stored);
        byte[] digest;
        using (var stream = File.OpenRead(stored)) digest = SHA256.HashData(stream);
        var now = DateTimeOffset.UtcNow;
        var publishedAt = new DateTimeOffset(now.Ticks - now.Ticks % TimeSpan.TicksPerMillisecond, TimeSpan.Zero);
        var manifest = new UpdateManifest(version, releaseId, new FileInfo(stored).Length, Convert.ToHexString(digest), fileName, publishedAt,
            "ECDSA_P256_SHA256", "", UpdateScope.Standard, ["WindowsX64"]);
        manifest = manifest with { Signature = Convert.ToBase64String(signingKey.SignData(CanonicalText(manifest), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) };
        File.WriteAllText(ManifestPath(releaseId), JsonSerializer.Serialize(manifest, JsonSerializerOptions.Web));
        File.WriteAllText(LatestPath, releaseId);
        return releaseId;
    }

    /// <summary>The stored file of a release, or null when the release is unknown.</summary>
    public string? ReleaseFilePath(string releaseId)
    {
        if (!Guid.TryParseExact(releaseId, "N", out _) || !File.Exists(ManifestPath(releaseId))) return null;
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(File.ReadAllText(ManifestPath(releaseId)), JsonSerializerOptions.Web)!;
        return Path.Combine(releases, releaseId, manifest.FileName);
    }

    /// <summary>The text the client verifies (ApplicationUpdateService.VerifyManifest).</summary>
    private static byte[] CanonicalText(UpdateManifest m)
    {
        var timestamp = m.PublishedAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        return Encoding.UTF8.GetBytes($"DORSANOR-UPDATE-V1\n{m.Version}\n{m.Size}\n{m.Sha256.ToUpperInvariant()}\n{m.FileName}\n{m.ReleaseId}\n{timestamp}");
    }
}
