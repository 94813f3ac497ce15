using DORSANOR.Application;
using DORSANOR.Sync;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DORSANOR.Infrastructure;

internal sealed class LocalDeviceAccessStore(AppPaths paths, DorsanorServerConfiguration configuration, DorsanorDeviceKeyStore keys, ISyncStateStore states, DorsanorAccountSessionStore sessions, IAuditLog audit, TimeProvider? timeProvider = null)
{
    private readonly TimeProvider clock = timeProvider ?? TimeProvider.System;
    private readonly SemaphoreSlim gate = new(1, 1);
    private DateTimeOffset retryAfter;

    internal static async Task MarkDeniedAsync(AppPaths paths, string owner, string scope, string reason, CancellationToken ct)
    {
        var clear = JsonSerializer.SerializeToUtf8Bytes(new LocalAccessDenial(owner, scope, Guid.NewGuid().ToString("N"), reason), Json);
        var tmp = paths.LocalDeviceAccess + "." + Guid.NewGuid().ToString("N") + ".deny.tmp";
        // Writing to a unique temporary file and then renaming means a reader sees either the old
        // marker or the full new one.
        try { await File.WriteAllBytesAsync(tmp, ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser), ct); File.Move(tmp, paths.LocalDeviceAccess + ".deny", true); }
        finally { CryptographicOperations.ZeroMemory(clear); if (File.Exists(tmp)) File.Delete(tmp); }
    }
    public async Task InvalidateAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        // The file lock is taken inside the in-process gate, so other processes touching the same
        // cache are also kept out while the file is deleted.
        try { await using var _ = await LockAsync(ct); File.Delete(paths.LocalDeviceAccess); } finally { gate.Release(); }
    }
    private async Task<LocalAccessDenial?> ReadDenialAsync(string owner, string scope, CancellationToken ct)
    {
        // A denial file is not an error by itself; the caller decides what a returned marker
        // means.
        if (!File.Exists(paths.LocalDeviceAccess + ".deny")) return null;
        var encrypted = await File.ReadAllBytesAsync(paths.LocalDeviceAccess + ".deny", ct);
        // A marker written for another owner or account does not apply here and reads as no
        // denial.
        try { var clear = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser); try { var value = JsonSerializer.Deserialize<LocalAccessDenial>(clear, Json); return value?.Owner == owner && value.AccountId == scope ? value : null; } finally { CryptographicOperations.ZeroMemory(clear); } }
        catch (Exception e) when (e is CryptographicException or JsonException) { audit.Write("DeviceAccess", "DenialCacheRejected", e.GetType().Name); return new LocalAccessDenial(owner, scope, Convert.ToHexString(SHA256.HashData(encrypted)), "DORSANOR_DEVICE_SECURITY_BLOCKED"); }
    }
    internal LocalAccessClaims Verify(DorsanorLocalAccessLease lease, string owner, string installation, string scope)
    {
        using var ecdsa = ECDsa.Create(); ecdsa.ImportFromPem(configuration.UpdatePublicKeyPem);
        // The signature covers a fixed purpose prefix plus the base64 payload text, so a signature
        // made for another purpose cannot be replayed here.
        var message = Encoding.UTF8.GetBytes("DORSANOR-LOCAL-ACCESS-V1\n" + lease.Payload);
        if (!ecdsa.VerifyData(message, Convert.FromBase64String(lease.Signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) throw new CryptographicException();
        var value = JsonSerializer.Deserialize<LocalAccessClaims>(Convert.FromBase64String(lease.Payload), Json) ?? throw new InvalidDataException();
        // The lease must be bound to this owner, installation, account and device subject, and its
        // lifetime must be positive and at most five days. A lease with an entitlement expiry but
        // no expired list is rejected.
        if (value.Purpose != "DORSANOR-LOCAL-ACCESS-V1" || value.Owner != owner || value.InstallationId != installation || value.AccountId != scope || value.SubjectId != AnonymousDeviceIdentity.GetSubjectId() || value.ExpiresAt <= value.IssuedAt || value.ExpiresAt - value.IssuedAt > TimeSpan.FromDays(5) || value.EntitlementsExpireAt.HasValue && value.ExpiredEntitlements is null) throw new InvalidDataException("Device access binding is invalid.");
        return value;
    }
    private async Task<LocalAccessCache?> ReadAsync(CancellationToken ct)
    {
        if (!File.Exists(paths.LocalDeviceAccess)) return null;
        var clear = ProtectedData.Unprotect(await File.ReadAllBytesAsync(paths.LocalDeviceAccess, ct), Entropy, DataProtectionScope.CurrentUser);
        try { return JsonSerializer.Deserialize<LocalAccessCache>(clear, Json); } finally { CryptographicOperations.ZeroMemory(clear); }
    }
    private async Task<FileStream> LockAsync(CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // An exclusive open of the lock file is the cross-process lock; disposing the stream
            // releases it.
            try { return new FileStream(paths.LocalDeviceAccess + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 240) { await Task.Delay(50, ct); }
        }
    }
    private async Task SaveAsync(LocalAccessCache value, CancellationToken ct)
    {
        var clear = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        var tmp = paths.LocalDeviceAccess + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Same temporary-file-and-rename pattern as the denial marker; the plaintext is zeroed
        // whether or not the write succeeds.
        try { var encrypted = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser); await File.WriteAllBytesAsync(tmp, encrypted, ct); File.Move(tmp, paths.LocalDeviceAccess, true); }
        finally { CryptographicOperations.ZeroMemory(clear); if (File.Exists(tmp)) File.Delete(tmp); }
    }
    /// <summary>
    /// Fixed entropy ties the protected data to this purpose as well as to the current user.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DORSANOR.LocalDeviceAccess.v1");
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

public sealed class LocalSyncPackageTransport(ISyncDatasetStore datasets, ISyncKeyStore keys, AppPaths paths) : ISyncPackageTransport
{
    public async Task WriteLocalPackageAsync(Stream output, CancellationToken ct = default)
    {
        var key = await RequireKeyAsync(ct);
        // The sync key is zeroed after use even when export or write fails.
        try { var dataset = await datasets.ExportAsync(ct); await SyncPackage.WriteAsync(output, key, dataset, (d, p, token) => datasets.CopyBinaryAsync(d, p, token), ct); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    public async Task<SyncMergeResult> MergeRemotePackageAsync(Stream input, CancellationToken ct = default)
    {
        // The stream is read twice, so it must be able to rewind.
        if (!input.CanSeek) throw new InvalidOperationException("Encrypted remote package stream must be seekable.");
        var key = await RequireKeyAsync(ct);
        try
        {
            // The first pass only reads records; binaries are ignored until the merge result is
            // known.
            input.Position = 0;
            var remote = await SyncPackage.ReadAsync(input, key, (binary, _, _) => Task.CompletedTask, ct);
            var local = await datasets.ExportAsync(ct);
            // Without a stored baseline, an empty dataset is the common ancestor, so every record
            // on either side counts as added.
            var ancestor = await ReadBaselineAsync(key, ct) ?? Empty(local.DeviceId);
            var merge = SyncMerge.ThreeWay(ancestor, local, remote);
            if (!merge.Succeeded) return merge;
            var staged = new Dictionary<Guid, string>();
            input.Position = 0;
            // The package is read a second time only after the merge succeeded, so binaries are
            // staged only for a merge that will be applied. Binaries the local side already has,
            // matched by case-insensitive SHA-256, are skipped.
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
            // Flushing to disk before the rename keeps a crash from leaving a truncated baseline
            // under the final name.
            await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous)) { await package.CopyToAsync(output, ct); output.Flush(true); }
            File.Move(temporary, paths.SyncBaseline, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private async Task<SyncDataset?> ReadBaselineAsync(byte[] key, CancellationToken ct)
    {
        if (!File.Exists(paths.SyncBaseline)) return null;
        await using var input = new FileStream(paths.SyncBaseline, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
        return await SyncPackage.ReadAsync(input, key, (_, _, _) => Task.CompletedTask, ct); }
    private async Task<byte[]> RequireKeyAsync(CancellationToken ct) => await keys.LoadAsync(ct) ?? throw new InvalidOperationException("Portable sync key is not configured.");
    /// <summary>
    /// Version 0 and the Unix epoch mark a dataset with no history.
    /// </summary>
    private static SyncDataset Empty(string device) => new(device, 0, DateTimeOffset.UnixEpoch, Array.Empty<SyncBinaryDescriptor>(), Array.Empty<DORSANOR.Domain.ProvenanceRecord>(), Array.Empty<DORSANOR.Domain.FirmwareRecord>(), Array.Empty<SyncVariant>(), Array.Empty<DORSANOR.Domain.SolutionVariant>(), Array.Empty<DORSANOR.Domain.FirmwareRelationship>(), Array.Empty<DORSANOR.Domain.Customer>(), Array.Empty<DORSANOR.Domain.CustomerVehicle>(), Array.Empty<DORSANOR.Domain.CustomerComment>(), Array.Empty<SyncAssociation>());
}
