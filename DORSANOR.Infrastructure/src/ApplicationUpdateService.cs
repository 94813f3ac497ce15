/*
 * Finds, validates and downloads application installers from the configured server into the
 * updates folder. GetLatestAsync fetches the release manifest and checks its fields, and also
 * checks its ECDSA signature when a public key is configured. CheckAsync uses GetLatestAsync to
 * report only a newer version. DownloadAsync reuses an installer already on disk when its size and
 * SHA-256 match. Otherwise it streams the file into a ".download" temporary while hashing, renames
 * it into place once verified, writes a JSON receipt beside it and deletes other installers.
 * CleanupIncompleteDownloads removes leftover temporaries and is called at the start of each
 * download.
 */
using DORSANOR.Application;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace DORSANOR.Infrastructure;

public sealed class ApplicationUpdateService(HttpClient http, DorsanorServerConfiguration configuration, AppPaths paths, JsonAuditLog log)
{
    /// <summary>
    /// Only top-level files are scanned. A file that cannot be deleted is left for a later call
    /// rather than stopping the loop.
    /// </summary>
    public static void CleanupIncompleteDownloads(AppPaths paths, IAuditLog? log = null)
    {
        if (!Directory.Exists(paths.Updates)) return;
        foreach (var file in Directory.EnumerateFiles(paths.Updates, "*.download", SearchOption.TopDirectoryOnly))
        {
            try
            {
                File.Delete(file);
                log?.Write("ApplicationUpdate", "IncompleteDownloadRemoved", Path.GetFileName(file));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
    public async Task<ApplicationUpdateInfo?> CheckAsync(Version currentVersion, CancellationToken ct = default)
    {
        var latest = await GetLatestAsync(ct);
        // Example: with current version 1.4.0 and a manifest version of 1.5.0, the manifest is
        // returned. An equal or older version yields null.
        return latest is not null && DorsanorReleaseVersion.TryParse(latest.Version, out var version) && version > currentVersion ? latest : null;
    }

    public async Task<ApplicationUpdateInfo?> GetLatestAsync(CancellationToken ct = default)
    {
        if (!configuration.IsConfigured) return null;
        using var response = await http.GetAsync(new Uri(configuration.BaseUri, "dorsanor/updates/latest"), ct);
        // 204 and 404 both mean nothing is published and yield null. Every other non-success
        // status throws through EnsureSuccessStatusCode.
        if (response.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        var update = await response.Content.ReadFromJsonAsync<ApplicationUpdateInfo>(ct) ?? throw new ReleaseValidationException("The update manifest is empty.");
        if (!DorsanorReleaseVersion.TryParse(update.Version, out _)) throw new ReleaseValidationException("The update version is invalid.");
        // 64 is the hex length of a SHA-256 digest. ReleaseId later becomes part of a file name,
        // so invalid file-name characters are refused here.
        if (update.Size <= 0 || update.Sha256.Length != 64 || string.IsNullOrWhiteSpace(update.ReleaseId) ||
            update.ReleaseId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new ReleaseValidationException("The update manifest is invalid.");
        // The signature is verified only when a public key is configured. Without one, the
        // manifest is returned after the field checks alone.
        if (!string.IsNullOrWhiteSpace(configuration.UpdatePublicKeyPem) && !VerifyManifest(update, configuration.UpdatePublicKeyPem)) throw new AppUpdateException(AppUpdateErrorCode.InvalidSignature, "The update manifest signature is invalid.");
        return update;
    }

    public async Task<DownloadedApplicationUpdate> DownloadAsync(ApplicationUpdateInfo update, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(paths.Updates);
        CleanupIncompleteDownloads(paths, log);
        // Never let a retained older installer inadvertently service a new server
        // publication: version alone can collide, so the release id is part of the name.
        if (string.IsNullOrWhiteSpace(update.ReleaseId) || update.ReleaseId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            update.Version.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new ReleaseValidationException("The update manifest is invalid.");
        // Example: version "2.1.0" with release "r42" gives "DORSANOR-Setup-2.1.0-r42.exe".
        var final = Path.Combine(paths.Updates, $"DORSANOR-Setup-{update.Version}-{update.ReleaseId}.exe");
        // The resolved parent must be exactly the updates folder, trailing separators ignored.
        // Otherwise the manifest is rejected.
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(final)), Path.GetFullPath(paths.Updates).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new ReleaseValidationException("The update manifest is invalid.");
        // Reuse an already downloaded installer only when its size and SHA-256 match the manifest.
        if (await VerifyAsync(final, update, ct)) { await WriteReceiptAsync(final, update, ct); return new(update, final); }
        // The ".download" suffix lets CleanupIncompleteDownloads remove the file if this method
        // never finishes.
        var temporary = final + ".download";
        try
        {
            // ResponseHeadersRead streams the body instead of buffering the whole installer in
            // memory.
            using var response = await http.GetAsync(new Uri(configuration.BaseUri, "dorsanor/updates/" + Uri.EscapeDataString(update.ReleaseId) + "/download"), HttpCompletionOption.ResponseHeadersRead, ct);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new AppUpdateException(AppUpdateErrorCode.DownloadUnauthorized, "The update download was refused.");
            if (!response.IsSuccessStatusCode) throw new AppUpdateException(AppUpdateErrorCode.DownloadFailed, "The update download failed.");
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            // FileShare.None keeps other readers off the partial file. WriteThrough pushes each
            // write to disk.
            await using var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[128 * 1024];
            long written = 0;
            int lastPercent = -1;
            while (true)
            {
                var read = await input.ReadAsync(buffer, ct);
                if (read == 0) break;
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                hash.AppendData(buffer, 0, read);
                written += read;
                // The division relies on a positive Size, which GetLatestAsync enforces. Example:
                // 250,000 of 1,000,000 bytes gives 25. The value is capped at 100 and reported
                // only when it changes.
                var percent = (int)Math.Min(100, written * 100 / update.Size);
                if (progress is not null && percent != lastPercent) { progress.Report(percent); lastPercent = percent; }
            }
            await output.FlushAsync(ct);
            var digest = Convert.ToHexString(hash.GetHashAndReset());
            // When both the size and the hash differ, the error code reports the size mismatch.
            if (written != update.Size || !digest.Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new AppUpdateException(written != update.Size ? AppUpdateErrorCode.DownloadSizeMismatch : AppUpdateErrorCode.DownloadHashMismatch, "The downloaded update did not pass integrity verification.");
            // On a same-filesystem publish, Move uses an atomic native rename. We
            // deliberately do not use Copy+Delete/File.Replace for a partial risk.
            await output.DisposeAsync();
            // The output handle is disposed first because it was opened with FileShare.None.
            // Overwrite replaces a same-named file that failed verification.
            File.Move(temporary, final, overwrite: true);
            await WriteReceiptAsync(final, update, ct);
            // Receipts of the removed installers go with them. An IOException skips that pair and
            // the cleanup continues.
            foreach (var old in Directory.EnumerateFiles(paths.Updates, "DORSANOR-Setup-*.exe").Where(i => !i.Equals(final, StringComparison.OrdinalIgnoreCase)))
                try { File.Delete(old); File.Delete(old + ".manifest.json"); } catch (IOException) { }
            log.Write("ApplicationUpdate", "Downloaded", update.Version);
            return new(update, final);
        }
        catch { try { File.Delete(temporary); } catch (IOException) { } throw; }
    }
    /// <summary>
    /// The receipt is the full manifest serialized next to the installer as
    /// "&lt;installer&gt;.manifest.json".
    /// </summary>
    private static Task WriteReceiptAsync(string setupPath, ApplicationUpdateInfo update, CancellationToken ct)
        => File.WriteAllTextAsync(setupPath + ".manifest.json", System.Text.Json.JsonSerializer.Serialize(update), ct);
    public static async Task<bool> VerifyAsync(string path, ApplicationUpdateInfo update, CancellationToken ct = default)
    {
        // Comparing the length first avoids hashing a file that cannot match.
        if (!File.Exists(path) || new FileInfo(path).Length != update.Size) return false;
        await using var stream = File.OpenRead(path);
        var digest = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
        return digest.Equals(update.Sha256, StringComparison.OrdinalIgnoreCase);
    }
    public static bool VerifyManifest(ApplicationUpdateInfo update, string publicKeyPem)
    {
        // Any other algorithm name, or a blank signature, fails verification.
        if (!string.Equals(update.SignatureAlgorithm, "ECDSA_P256_SHA256", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(update.Signature)) return false;
        try
        {
            // The time is normalized to UTC with millisecond precision. For example, 12:00:00.5 at
            // +02:00 becomes "...T10:00:00.500Z".
            var timestamp = update.PublishedAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
            // Fields are joined by newlines in a fixed order, and the hash is upper-cased, so the
            // hex case used in the manifest does not affect the signed bytes.
            var canonical = System.Text.Encoding.UTF8.GetBytes($"DORSANOR-UPDATE-V1\n{update.Version}\n{update.Size}\n{update.Sha256.ToUpperInvariant()}\n{update.FileName}\n{update.ReleaseId}\n{timestamp}");
            using var verifier = ECDsa.Create();
            verifier.ImportFromPem(publicKeyPem);
            // The signature is base64-decoded and read as a DER sequence. Decoding or
            // cryptographic failures make the method return false rather than throw.
            return verifier.VerifyData(canonical, Convert.FromBase64String(update.Signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException) { return false; }
    }
}
