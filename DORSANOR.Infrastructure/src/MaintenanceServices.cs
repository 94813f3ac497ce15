/*
 * Covers local maintenance services: measuring storage use, signalling applied syncs, keeping sync
 * and restore apart, persisting sync state as JSON, and keeping keys and tokens encrypted with
 * Windows DPAPI for the current user. The JSON and master-key writes go to a temporary file, flush
 * it to disk, then move it into place. State reads and writes share one semaphore, so a
 * read-modify-write cannot interleave with another call on the same instance. Sync entries may
 * share the turnstile, but a restore holds it while it waits, so later syncs queue behind it.
 */
namespace DORSANOR.Infrastructure;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public sealed class StorageInformationService(AppPaths paths) : DORSANOR.Application.IStorageInformationService
{
    public Task<DORSANOR.Application.StorageInformation> GetAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Stays 0 when the root directory does not exist, so a fresh install reports no usage
        // rather than failing.
        long used = 0;
        if (Directory.Exists(paths.Root))
            foreach (var file in new DirectoryInfo(paths.Root).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                ct.ThrowIfCancellationRequested();
                // checked makes an impossible sum throw OverflowException instead of wrapping
                // negative; a file removed during the scan is skipped.
                try { used = checked(used + file.Length); }
                catch (FileNotFoundException) { }
            }
        // Free space is read from the drive holding the root; a null root path becomes a
        // StorageUnavailable failure.
        var drive = Path.GetPathRoot(paths.Root) ?? throw new DORSANOR.Application.OperationFailure(DORSANOR.Application.ErrorCode.StorageUnavailable);
        return Task.FromResult(new DORSANOR.Application.StorageInformation(used, new DriveInfo(drive).AvailableFreeSpace));
    }
}

public sealed class SyncAppliedNotifier
{
    private long version;
    public event Action? Applied;
    public long Version => System.Threading.Interlocked.Read(ref version);
    /// <summary>
    /// The version is bumped before handlers run, so a handler reading Version already sees the new
    /// count.
    /// </summary>
    internal void Publish()
    {
        System.Threading.Interlocked.Increment(ref version);
        Applied?.Invoke();
    }
}
public sealed class SyncRestoreCoordinator : DORSANOR.Sync.ISyncRestoreCoordinator
{
    /// <summary>
    /// resource admits one holder at a time, whether sync or restore; turnstile only gates entry.
    /// </summary>
    private readonly SemaphoreSlim turnstile = new(1, 1), resource = new(1, 1);
    public async ValueTask<System.IAsyncDisposable> EnterSyncAsync(CancellationToken ct = default)
    {
        // A sync passes straight through the turnstile, but blocks here while a restore holds it,
        // so a waiting restore is not overtaken by later syncs.
        await turnstile.WaitAsync(ct);
        turnstile.Release();
        await resource.WaitAsync(ct);
        // Cancellation while waiting on resource leaves nothing held, because the turnstile was
        // already released.
        return new Lease(() => resource.Release());
    }
    public async ValueTask<System.IAsyncDisposable> EnterRestoreAsync(CancellationToken ct = default)
    {
        await turnstile.WaitAsync(ct);
        try
        {
            await resource.WaitAsync(ct);
            // The restore keeps the turnstile until its lease is disposed, so no new sync can
            // start during it.
            return new Lease(() => { resource.Release(); turnstile.Release(); });
        }
        catch { turnstile.Release(); throw; }
    }
    private sealed class Lease(Action release) : System.IAsyncDisposable
    {
        private Action? releaseAction = release;
        public ValueTask DisposeAsync()
        {
            // Exchange makes disposal idempotent: a second DisposeAsync finds null and does not
            // release the semaphores again.
            System.Threading.Interlocked.Exchange(ref releaseAction, null)?.Invoke();
            return ValueTask.CompletedTask;
        }
    }
}

public sealed class JsonSyncStateStore(AppPaths paths) : DORSANOR.Sync.ISyncStateStore
{
    private readonly SemaphoreSlim gate = new(1, 1);
    public async Task<DORSANOR.Sync.SyncState> LoadAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            if (File.Exists(paths.SyncState))
            {
                await using var input = new FileStream(paths.SyncState, FileMode.Open, FileAccess.Read, FileShare.Read);
                // A file holding JSON null is treated as corrupt rather than returned as null.
                return await JsonSerializer.DeserializeAsync<DORSANOR.Sync.SyncState>(input, cancellationToken: ct) ?? throw new InvalidDataException("Invalid sync state.");
            }
            // A missing file yields a new state with a random identifier, written out at once so
            // later loads return the same identifier.
            var state = new DORSANOR.Sync.SyncState(Guid.NewGuid().ToString("N"), null, false, null, null, false, false, 0, 0, 0, null, null, null, 0);
            var temp = paths.SyncState + ".tmp";
            try
            {
                await using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await JsonSerializer.SerializeAsync(stream, state, (JsonSerializerOptions?)null, ct);
                    // Flushing to disk before the move keeps the replaced file from ever holding
                    // partly written JSON.
                    stream.Flush(true);
                }
                File.Move(temp, paths.SyncState, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            return state;
        }
        finally { gate.Release(); }
    }
    public async Task SaveAsync(DORSANOR.Sync.SyncState state, CancellationToken ct = default)
    {
        // Every call writes the same temporary path, so the gate must be held before the temporary
        // file is touched.
        await gate.WaitAsync(ct);
        var temp = paths.SyncState + ".tmp";
        try
        {
        await using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(stream, state, (JsonSerializerOptions?)null, ct);
            stream.Flush(true);
        }
        File.Move(temp, paths.SyncState, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); gate.Release(); }
    }
    public async Task<DORSANOR.Sync.SyncState> UpdateAsync(Func<DORSANOR.Sync.SyncState, DORSANOR.Sync.SyncState> update, CancellationToken ct = default)
    {
        // The gate is held across read, update and write so concurrent updates cannot lose each
        // other's changes; update runs under the gate and must not call back into this store,
        // since SemaphoreSlim is not reentrant.
        await gate.WaitAsync(ct);
        var temp = paths.SyncState + ".tmp";
        try
        {
            DORSANOR.Sync.SyncState current;
            if (File.Exists(paths.SyncState))
            {
                await using var input = new FileStream(paths.SyncState, FileMode.Open, FileAccess.Read, FileShare.Read);
                current = await JsonSerializer.DeserializeAsync<DORSANOR.Sync.SyncState>(input, cancellationToken: ct) ?? throw new InvalidDataException("Invalid sync state.");
            }
            else
                current = new DORSANOR.Sync.SyncState(Guid.NewGuid().ToString("N"), null, false, null, null, false, false, 0, 0, 0, null, null, null, 0);
            // If update throws, nothing is written and the stored state is unchanged.
            var updated = update(current);
            await using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, updated, (JsonSerializerOptions?)null, ct);
                stream.Flush(true);
            }
            File.Move(temp, paths.SyncState, true);
            return updated;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); gate.Release(); }
    }
}

public sealed class WindowsSyncKeyStore(AppPaths paths) : DORSANOR.Sync.ISyncKeyStore
{
    /// <summary>
    /// The entropy is mixed into DPAPI protection; data saved with it can only be unprotected with
    /// the same bytes.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SelviRia Firmware Vault portable sync key");
    public async Task<byte[]?> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(paths.SyncKey)) return null;
        var bytes = await File.ReadAllBytesAsync(paths.SyncKey, ct);
        // The on-disk ciphertext is wiped once decrypted; the returned plaintext key belongs to
        // the caller to clear.
        try { return ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    public async Task SaveAsync(byte[] key, CancellationToken ct = default)
    {
        // Only 32-byte keys are accepted, matching the 256-bit message.
        if (key.Length != 32) throw new ArgumentException("Sync key must be 256 bits.", nameof(key));
        var protectedBytes = ProtectedData.Protect(key, Entropy, DataProtectionScope.CurrentUser);
        try { await File.WriteAllBytesAsync(paths.SyncKey, protectedBytes, ct); }
        finally { CryptographicOperations.ZeroMemory(protectedBytes); }
    }
    public Task ClearAsync(CancellationToken ct = default)
    {
        // File.Delete does not throw when the file is already absent, so clearing twice is
        // harmless.
        File.Delete(paths.SyncKey);
        return Task.CompletedTask;
    }
}

public sealed class WindowsGoogleOAuthTokenStore(AppPaths paths) : DORSANOR.Sync.IGoogleOAuthTokenStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SelviRia Firmware Vault Google Drive OAuth token");

    public async Task<DORSANOR.Sync.GoogleOAuthToken?> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(paths.GoogleToken)) return null;
        var bytes = await File.ReadAllBytesAsync(paths.GoogleToken, ct);
        try
        {
            var json = ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser);
            // Both the ciphertext and the decrypted JSON are wiped, even when deserialisation
            // fails.
            try { return JsonSerializer.Deserialize<DORSANOR.Sync.GoogleOAuthToken>(json); }
            finally { CryptographicOperations.ZeroMemory(json); }
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public async Task SaveAsync(DORSANOR.Sync.GoogleOAuthToken token, CancellationToken ct = default)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(token);
        try
        {
            var encrypted = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
            try { await File.WriteAllBytesAsync(paths.GoogleToken, encrypted, ct); }
            finally { CryptographicOperations.ZeroMemory(encrypted); }
        }
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    public Task ClearAsync(CancellationToken ct = default)
    {
        File.Delete(paths.GoogleToken);
        return Task.CompletedTask;
    }
}

public sealed class WindowsProtectedKeyProvider(AppPaths paths, DORSANOR.Application.IAuditLog log) : DORSANOR.Application.IProtectedKeyProvider
{
    private readonly object gate = new();

    public byte[] GetKey()
    {
        // The lock serialises callers in this process; the non-overwriting move below handles a
        // race with another process.
        lock (gate)
        {
        var path = Path.Combine(paths.Keys, "master.dpapi");
        string? temp = null;
        byte[]? generated = null;
        try
        {
            // The key path is checked by AppPaths.RejectReparseAncestors before any file is read
            // or created.
            AppPaths.RejectReparseAncestors(path);
            if (File.Exists(path))
                return ReadKey(path);
            // With no key file but existing objects, a new key could not decrypt them, so
            // generation is refused and reported as unavailable.
            if (Directory.EnumerateFiles(paths.Objects).Any())
                throw new CryptographicException();

            generated = RandomNumberGenerator.GetBytes(32);
            var protectedKey = ProtectedData.Protect(generated, null, DataProtectionScope.CurrentUser);
            // A unique name plus CreateNew keeps two creators from writing into the same temporary
            // file.
            temp = Path.Combine(paths.Keys, Guid.NewGuid().ToString("N") + ".tmp");
            using (var temporary = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                temporary.Write(protectedKey);
                temporary.Flush(flushToDisk: true);
            }
            try
            {
                File.Move(temp, path, overwrite: false);
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another caller initialised the key first. Adopt its
                // key; never replace it and orphan existing objects.
                CryptographicOperations.ZeroMemory(generated);
                generated = ReadKey(path);
            }
            var result = generated;
            // Clearing generated hands ownership to the caller, so the finally block does not wipe
            // the returned key.
            generated = null;
            return result;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            // Crypto, IO and access errors all become one ProtectedStorageUnavailable failure
            // after an audit entry.
            log.Write("ProtectedKey", "Unavailable");
            throw new DORSANOR.Application.OperationFailure(DORSANOR.Application.ErrorCode.ProtectedStorageUnavailable);
        }
        finally
        {
            if (generated is not null) CryptographicOperations.ZeroMemory(generated);
            // A temporary file left by a failed write is deleted; if deletion fails, that is
            // logged rather than masking the original outcome.
            if (temp is not null && File.Exists(temp)) try { File.Delete(temp); } catch (IOException) { log.Write("ProtectedKeyCleanup", "ProtectedTemporaryFileRemains"); } catch (UnauthorizedAccessException) { log.Write("ProtectedKeyCleanup", "ProtectedTemporaryFileRemains"); }
        }
        }
    }

    private static byte[] ReadKey(string path)
    {
        var length = new FileInfo(path).Length;
        // The size is bounded before reading so an oversized file is never loaded, and checked
        // again after reading in case the file changed in between.
        if (length < 32 || length > 16 * 1024) throw new CryptographicException();
        var protectedKey = File.ReadAllBytes(path);
        if (protectedKey.Length < 32 || protectedKey.Length > 16 * 1024) throw new CryptographicException();
        var key = ProtectedData.Unprotect(protectedKey, null, DataProtectionScope.CurrentUser);
        // Only a 32-byte plaintext is accepted; anything else is wiped and rejected, for example
        // 16 bytes after unprotect.
        if (key.Length == 32) return key;
        CryptographicOperations.ZeroMemory(key);
        throw new CryptographicException();
    }
}
