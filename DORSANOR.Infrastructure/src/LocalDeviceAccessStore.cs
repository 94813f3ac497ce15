/*
 * Keeps a signed local-access lease and a denial marker in files encrypted for the current Windows
 * user, and separately moves encrypted sync packages between the local dataset store and a peer.
 * LocalDeviceAccessStore has ResolveAsync read the cached lease, detect a clock set back, and
 * decide whether the cache serves or the server must be asked. On an explicit refusal it deletes
 * the lease and writes a denial marker through MarkDeniedAsync. ResolveAsync and InvalidateAsync
 * hold an in-process semaphore plus a cross-process lock file while touching these files.
 * LocalSyncPackageTransport merges a remote package three ways against a stored baseline package,
 * reading the remote stream twice.
 */
using DORSANOR.Application;
using DORSANOR.Sync;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace DORSANOR.Infrastructure;

/// <summary>
/// The cached lease is a LocalAccessCache record stored through SaveAsync; retryAfter lives only in
/// memory, so a new instance asks the server again at once.
/// </summary>
internal sealed class LocalDeviceAccessStore(AppPaths paths, DorsanorServerConfiguration configuration, DorsanorDeviceKeyStore keys, ISyncStateStore states, DorsanorAccountSessionStore sessions, IAuditLog audit, TimeProvider? timeProvider = null)
{
    /// <summary>
    /// Both the wall time and the monotonic timestamp used by the set-back clock checks come from
    /// this provider.
    /// </summary>
    private readonly TimeProvider clock = timeProvider ?? TimeProvider.System;
    /// <summary>
    /// Held for the whole of ResolveAsync, including the server request, so retryAfter is read and
    /// written by one caller at a time; the lock file only guards file access against other
    /// processes.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Default means no backoff; a failed request sets it one minute ahead and a verified lease
    /// resets it.
    /// </summary>
    private DateTimeOffset retryAfter;

    /// <summary>
    /// Each call writes a new random nonce, so a cached lease that acknowledged an earlier marker
    /// is blocked again. Writing a temporary file and moving it over the marker means a reader
    /// never sees a half-written file. The method takes no lock itself; ResolveAsync calls it while
    /// holding LockAsync.
    /// </summary>
    internal static async Task MarkDeniedAsync(AppPaths paths, string owner, string scope, string reason, CancellationToken ct)
    {
        var clear = JsonSerializer.SerializeToUtf8Bytes(new LocalAccessDenial(owner, scope, Guid.NewGuid().ToString("N"), reason), Json);
        var tmp = paths.LocalDeviceAccess + "." + Guid.NewGuid().ToString("N") + ".deny.tmp";
        try { await File.WriteAllBytesAsync(tmp, ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser), ct); File.Move(tmp, paths.LocalDeviceAccess + ".deny", true); }
        finally { CryptographicOperations.ZeroMemory(clear); if (File.Exists(tmp)) File.Delete(tmp); }
    }
    /// <summary>
    /// With the cached lease gone, the next ResolveAsync returns null until the server grants a new
    /// lease; any denial marker is left in place.
    /// </summary>
    public async Task InvalidateAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try { await using var _ = await LockAsync(ct); File.Delete(paths.LocalDeviceAccess); } finally { gate.Release(); }
    }
    /// <summary>
    /// Returns the claims of a lease signed for this device key, installation, subject and account,
    /// or null when no such lease can be had, so access is refused. A cached lease serves until it
    /// expires, the clock is seen to run back, or a denial marker it has not yet outlived appears.
    /// The server is asked when forced, when no cached lease serves, and once a lease is past half
    /// its lifetime; after a failed request it is asked again only after retryAfter, unless forced.
    /// </summary>
    public async Task<LocalAccessClaims?> ResolveAsync(ISyncControl sync, bool force, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            var owner = (await keys.GetOrCreateAsync(ct)).Thumbprint;
            var installation = (await states.LoadAsync(ct)).DeviceId;
            // Without a signed-in account the lease is scoped to the empty account.
            var scope = (await sessions.LoadAsync(ct))?.AccountId ?? "";
            // Taken once, before the lock, and reused for every check and for the record saved
            // after a successful request.
            var now = clock.GetUtcNow();
            var uptime = clock.GetTimestamp();
            LocalAccessCache? cached = null;
            LocalAccessClaims? claims = null;
            LocalAccessDenial? denial;
            await using (await LockAsync(ct))
            {
                denial = await ReadDenialAsync(owner, scope, ct);
                // A cache that cannot be decrypted, parsed or verified is treated as absent rather
                // than failing the call.
                try { cached = await ReadAsync(ct); if (cached is not null) claims = Verify(cached.Lease, owner, installation, scope); }
                catch (Exception e) when (e is CryptographicException or JsonException or InvalidDataException or FormatException or ArgumentException)
                { audit.Write("DeviceAccess", "CacheRejected", e.GetType().Name); cached = null; }
                // A clock behind the last observation, or one that moved less than the time passed
                // since then on the same boot, was set back; the lease is then expired for good.
                if (cached is { Expired: false } && claims is not null && (now >= claims.ExpiresAt || now < cached.ObservedAt - ClockSkew ||
                    uptime >= cached.Uptime && now - cached.ObservedAt < clock.GetElapsedTime(cached.Uptime, uptime) - ClockSkew))
                { cached = cached with { Expired = true }; await SaveAsync(cached, ct); }
                else if (cached is { Expired: false } && now - cached.ObservedAt > TimeSpan.FromMinutes(1))
                { cached = cached with { ObservedAt = now, Uptime = uptime }; await SaveAsync(cached, ct); }
            }
            // A denial marker ends the cached lease until a lease received after it acknowledges it.
            var usable = cached is { Expired: false } && claims is not null && (denial is null || denial.Nonce == cached.AcknowledgedDenial);
            // Half-lifetime refresh: a lease issued for 4 days is returned from cache for 2 days
            // after it was received, then the server is asked, with the cache still serving if
            // that request fails.
            if (!force && usable && now - cached!.ReceivedAt < (claims!.ExpiresAt - claims.IssuedAt) / 2) return claims;
            // During the backoff a usable cached lease is still returned, otherwise null.
            if (!force && now < retryAfter) return usable ? claims : null;
            try
            {
                var lease = await sync.GetLocalAccessLeaseAsync(ct);
                // Verify runs before saving, so a lease that does not verify is never cached and
                // falls to the failure handler below.
                var fresh = Verify(lease, owner, installation, scope);
                // The denial nonce read before the request is recorded, so this lease outlives
                // that marker; a marker written later carries a new nonce and blocks it again. A
                // lease whose claims say not allowed is saved and returned as well.
                await using (await LockAsync(ct)) await SaveAsync(new LocalAccessCache(lease, now, now, uptime, AcknowledgedDenial: denial?.Nonce), ct);
                retryAfter = default;
                sync.LocalAccessDecisionConfirmed();
                audit.Write("DeviceAccess", fresh.Allowed ? "LeaseAllowed" : "LeaseDenied", fresh.Reason);
                return fresh;
            }
            catch (DorsanorServerException e) when (e.Code is "DORSANOR_DEVICE_REVOKED" or "DORSANOR_DEVICE_SECURITY_BLOCKED" or "DORSANOR_ACCOUNT_SUSPENDED")
            {
                // An explicit refusal ends the cached lease at once.
                await using (await LockAsync(ct)) { File.Delete(paths.LocalDeviceAccess); await MarkDeniedAsync(paths, owner, scope, e.Code, ct); }
                audit.Write("DeviceAccess", "Denied", e.Code);
                return null;
            }
            catch (Exception e) when (!ct.IsCancellationRequested && e is DorsanorServerException or HttpRequestException or TaskCanceledException
                or NotSupportedException or CryptographicException or JsonException or InvalidDataException or FormatException or ArgumentException)
            {
                // An unreachable server or a lease that does not verify leaves only the cached lease.
                retryAfter = now + TimeSpan.FromMinutes(1);
                audit.Write("DeviceAccess", "LeaseUnavailable", e.GetType().Name);
                return usable ? claims : null;
            }
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// A marker for another key or account is ignored. One that cannot be decrypted or parsed
    /// counts as a security block whose nonce is the SHA-256 of its bytes, so it stays the same for
    /// the same file and a lease received while it exists can acknowledge it.
    /// </summary>
    private async Task<LocalAccessDenial?> ReadDenialAsync(string owner, string scope, CancellationToken ct)
    {
        if (!File.Exists(paths.LocalDeviceAccess + ".deny")) return null;
        var encrypted = await File.ReadAllBytesAsync(paths.LocalDeviceAccess + ".deny", ct);
        try { var clear = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser); try { var value = JsonSerializer.Deserialize<LocalAccessDenial>(clear, Json); return value?.Owner == owner && value.AccountId == scope ? value : null; } finally { CryptographicOperations.ZeroMemory(clear); } }
        catch (Exception e) when (e is CryptographicException or JsonException) { audit.Write("DeviceAccess", "DenialCacheRejected", e.GetType().Name); return new LocalAccessDenial(owner, scope, Convert.ToHexString(SHA256.HashData(encrypted)), "DORSANOR_DEVICE_SECURITY_BLOCKED"); }
    }
    /// <summary>
    /// The signature covers the domain prefix plus the base64 payload text and is checked before
    /// decoding. The claims must then match this key, installation, account and subject, last more
    /// than zero and at most five days, and carry ExpiredEntitlements whenever EntitlementsExpireAt
    /// is set. Any mismatch throws for the caller to handle.
    /// </summary>
    internal LocalAccessClaims Verify(DorsanorLocalAccessLease lease, string owner, string installation, string scope)
    {
        using var ecdsa = ECDsa.Create(); ecdsa.ImportFromPem(configuration.UpdatePublicKeyPem);
        var message = Encoding.UTF8.GetBytes("DORSANOR-LOCAL-ACCESS-V1\n" + lease.Payload);
        if (!ecdsa.VerifyData(message, Convert.FromBase64String(lease.Signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) throw new CryptographicException();
        var value = JsonSerializer.Deserialize<LocalAccessClaims>(Convert.FromBase64String(lease.Payload), Json) ?? throw new InvalidDataException();
        if (value.Purpose != "DORSANOR-LOCAL-ACCESS-V1" || value.Owner != owner || value.InstallationId != installation || value.AccountId != scope || value.SubjectId != AnonymousDeviceIdentity.GetSubjectId() || value.ExpiresAt <= value.IssuedAt || value.ExpiresAt - value.IssuedAt > TimeSpan.FromDays(5) || value.EntitlementsExpireAt.HasValue && value.ExpiredEntitlements is null) throw new InvalidDataException("Device access binding is invalid.");
        return value;
    }
    /// <summary>
    /// Returns null only when the file is absent; decryption and parse errors reach the caller.
    /// </summary>
    private async Task<LocalAccessCache?> ReadAsync(CancellationToken ct)
    {
        if (!File.Exists(paths.LocalDeviceAccess)) return null;
        var clear = ProtectedData.Unprotect(await File.ReadAllBytesAsync(paths.LocalDeviceAccess, ct), Entropy, DataProtectionScope.CurrentUser);
        try { return JsonSerializer.Deserialize<LocalAccessCache>(clear, Json); } finally { CryptographicOperations.ZeroMemory(clear); }
    }
    /// <summary>
    /// Opening the lock file with FileShare.None is the lock, and disposing the stream releases it.
    /// Attempts 0 to 239 each wait 50 ms, about 12 seconds in all, after which the IOException
    /// escapes. The lock file itself is never deleted.
    /// </summary>
    private async Task<FileStream> LockAsync(CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try { return new FileStream(paths.LocalDeviceAccess + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 240) { await Task.Delay(50, ct); }
        }
    }
    /// <summary>
    /// Same temporary-file-and-move pattern as the denial marker; callers hold LockAsync around it.
    /// </summary>
    private async Task SaveAsync(LocalAccessCache value, CancellationToken ct)
    {
        var clear = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        var tmp = paths.LocalDeviceAccess + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { var encrypted = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser); await File.WriteAllBytesAsync(tmp, encrypted, ct); File.Move(tmp, paths.LocalDeviceAccess, true); }
        finally { CryptographicOperations.ZeroMemory(clear); if (File.Exists(tmp)) File.Delete(tmp); }
    }
    /// <summary>
    /// Changing this makes existing files unreadable: the cached lease is then rejected, and any
    /// existing denial marker becomes a security block.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DORSANOR.LocalDeviceAccess.v1");
    /// <summary>
    /// Tolerance used by both set-back tests in ResolveAsync.
    /// </summary>
    private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

/// <summary>
/// The device subject a local access lease is bound to: upper-case hex SHA-256 of the machine name
/// and the current user's SID, so it is the same for one user on one machine and differs elsewhere.
/// </summary>
internal static class AnonymousDeviceIdentity
{
    public static string GetSubjectId()
    {
        // A user without a SID fails here instead of producing a subject.
        var user = WindowsIdentity.GetCurrent().User?.Value ?? throw new OperationFailure(ErrorCode.FilesystemUnsafe);
        // Length-delimited, so no two machine and user pairs give the same text.
        var subject = $"DORSANOR-DEVICE-SUBJECT-V1\n{Environment.MachineName.Length}:{Environment.MachineName}{user}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(subject)));
    }
}

/// <summary>
/// The sync key is loaded for each call and zeroed when the call ends.
/// </summary>
public sealed class LocalSyncPackageTransport(ISyncDatasetStore datasets, ISyncKeyStore keys, AppPaths paths) : ISyncPackageTransport
{
    public async Task WriteLocalPackageAsync(Stream output, CancellationToken ct = default)
    {
        var key = await RequireKeyAsync(ct);
        // Binary contents are pulled into the package through CopyBinaryAsync while it is written.
        try { var dataset = await datasets.ExportAsync(ct); await SyncPackage.WriteAsync(output, key, dataset, (d, p, token) => datasets.CopyBinaryAsync(d, p, token), ct); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    public async Task<SyncMergeResult> MergeRemotePackageAsync(Stream input, CancellationToken ct = default)
    {
        // The stream is read twice, so it has to be seekable.
        if (!input.CanSeek) throw new InvalidOperationException("Encrypted remote package stream must be seekable.");
        var key = await RequireKeyAsync(ct);
        try
        {
            input.Position = 0;
            // First pass reads only the dataset; binaries are skipped until the merge has
            // succeeded.
            var remote = await SyncPackage.ReadAsync(input, key, (binary, _, _) => Task.CompletedTask, ct);
            var local = await datasets.ExportAsync(ct);
            // Without a baseline the ancestor is empty, so both sides count as having added
            // everything.
            var ancestor = await ReadBaselineAsync(key, ct) ?? Empty(local.DeviceId);
            var merge = SyncMerge.ThreeWay(ancestor, local, remote);
            // A failed merge returns before any binary is staged or applied, leaving the local
            // store unchanged.
            if (!merge.Succeeded) return merge;
            var staged = new Dictionary<Guid, string>();
            input.Position = 0;
            await SyncPackage.ReadAsync(input, key, async (remoteBinary, plaintext, token) =>
            { if (local.Binaries.Any(x => x.Sha256.Equals(remoteBinary.Sha256, StringComparison.OrdinalIgnoreCase))) return; var path = await datasets.StageBinaryAsync(remoteBinary, plaintext, token); if (path is not null) staged.TryAdd(merge.Dataset.Binaries.Single(x => x.Sha256.Equals(remoteBinary.Sha256, StringComparison.OrdinalIgnoreCase)).BinaryId, path); }, ct);
            await datasets.ApplyAsync(merge.Dataset, staged, ct);
            return merge;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    public async Task CommitBaselineAsync(Stream package, CancellationToken ct = default)
    {
        if (!package.CanSeek) throw new InvalidOperationException("Encrypted package stream must be seekable.");
        var temporary = paths.SyncBaseline + ".tmp";
        try
        {
            package.Position = 0;
            // Flush(true) puts the copy on disk before it replaces the baseline. The baseline
            // stays encrypted, so reading it later needs the same key.
            await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous)) { await package.CopyToAsync(output, ct); output.Flush(true); }
            File.Move(temporary, paths.SyncBaseline, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private async Task<SyncDataset?> ReadBaselineAsync(byte[] key, CancellationToken ct)
    {
        if (!File.Exists(paths.SyncBaseline)) return null;
        await using var input = new FileStream(paths.SyncBaseline, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
        // Only the dataset is needed as the ancestor, so binary contents are skipped.
        return await SyncPackage.ReadAsync(input, key, (_, _, _) => Task.CompletedTask, ct); }
    private async Task<byte[]> RequireKeyAsync(CancellationToken ct) => await keys.LoadAsync(ct) ?? throw new InvalidOperationException("Portable sync key is not configured.");
    /// <summary>
    /// Version 0, the Unix epoch and empty collections for the given device.
    /// </summary>
    private static SyncDataset Empty(string device) => new(device, 0, DateTimeOffset.UnixEpoch, Array.Empty<SyncBinaryDescriptor>(), Array.Empty<DORSANOR.Domain.ProvenanceRecord>(), Array.Empty<DORSANOR.Domain.FirmwareRecord>(), Array.Empty<SyncVariant>(), Array.Empty<DORSANOR.Domain.SolutionVariant>(), Array.Empty<DORSANOR.Domain.FirmwareRelationship>(), Array.Empty<DORSANOR.Domain.Customer>(), Array.Empty<DORSANOR.Domain.CustomerVehicle>(), Array.Empty<DORSANOR.Domain.CustomerComment>(), Array.Empty<SyncAssociation>());
}
