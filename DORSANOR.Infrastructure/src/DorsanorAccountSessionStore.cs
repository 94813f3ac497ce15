/*
 * Keeps three per-user secrets on disk: a P-256 device signing key, the signed-in account session
 * and a pending password-recovery request. Each is encrypted with Windows DPAPI in current-user
 * scope, using an entropy value specific to its store, so a blob only unprotects under its own
 * store's entropy. The device key is created once and then reused, and concurrent first runs end
 * up sharing whichever file was moved into place first. Session reads and writes are serialised
 * across threads and processes by an exclusive lock file, and the Core methods must only run while
 * that lock is held. Buffers holding plaintext or protected bytes are zeroed after use.
 */
namespace DORSANOR.Infrastructure;

using System.Security.Cryptography;
using System.Text.Json;
using DORSANOR.Sync;

/// <summary>
/// Stored as JSON inside the protected session file, and System.Text.Json fills any missing
/// parameter that has a default with that default when loading.
/// </summary>
internal sealed record DorsanorAccountSession(
    string AccessToken,
    string AccountId,
    string DeviceId,
    string Email,
    bool SyncEnabled,
    DateTimeOffset VerifiedAt,
    int OfflineGraceHours,
    DorsanorEntitlements? Entitlements = null,
    bool DeviceKeyBound = false,
    bool DeviceSubjectBound = false,
    DateTimeOffset? ActivationExpiresAt = null);

internal sealed class DorsanorDeviceKeyStore
{
    private AppPaths _paths;
    /// <summary>
    /// Extra DPAPI entropy, and the same bytes are needed again to unprotect the key file.
    /// </summary>
    private static readonly byte[] Entropy = "DORSANOR.Device.Identity.v1"u8.ToArray();

    public DorsanorDeviceKeyStore(AppPaths paths)
    {
        this._paths = paths;
    }

    /// <summary>
    /// Loads the persisted key or creates one, then derives the public key and thumbprint from the
    /// private key, so both paths yield the same shape of result. ProtectedData.Unprotect throws
    /// CryptographicException if the file was protected by another user or with different entropy.
    /// </summary>
    public async Task<DorsanorDeviceKey> GetOrCreateAsync(CancellationToken ct = default)
    {
        byte[] privateKey;
        if (File.Exists(this._paths.DorsanorDeviceKey))
        {
            var protectedBytes = await File.ReadAllBytesAsync(this._paths.DorsanorDeviceKey, ct);
            try { privateKey = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser); }
            finally { CryptographicOperations.ZeroMemory(protectedBytes); }
        }
        else
        {
            // The PKCS#8 export is what gets protected and persisted, and it is also the format
            // Sign re-imports.
            using var generated = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            privateKey = generated.ExportPkcs8PrivateKey();
            var protectedBytes = ProtectedData.Protect(privateKey, Entropy, DataProtectionScope.CurrentUser);
            try
            {
                var lostRace = false;
                try
                {
                    Directory.CreateDirectory(this._paths.Keys);
                    // A unique temporary name lets each racing caller write a full file before
                    // trying to claim the final path.
                    var temporary = this._paths.DorsanorDeviceKey + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    await File.WriteAllBytesAsync(temporary, protectedBytes, ct);
                    // Passing false for overwrite makes the move fail if another caller already
                    // placed a key, so an existing key is never replaced.
                    File.Move(temporary, this._paths.DorsanorDeviceKey, false);
                }
                catch (IOException) when (File.Exists(this._paths.DorsanorDeviceKey))
                {
                    lostRace = true;
                }

                // On a lost race, the freshly generated key is discarded and the winner's
                // persisted key is used instead, so every caller signs with one key.
                if (lostRace)
                {
                    CryptographicOperations.ZeroMemory(privateKey);
                    var persisted = await File.ReadAllBytesAsync(this._paths.DorsanorDeviceKey, ct);
                    try { privateKey = ProtectedData.Unprotect(persisted, Entropy, DataProtectionScope.CurrentUser); }
                    finally { CryptographicOperations.ZeroMemory(persisted); }
                }
            }
            finally { CryptographicOperations.ZeroMemory(protectedBytes); }
        }
        try
        {
            using var importer = ECDsa.Create();
            importer.ImportPkcs8PrivateKey(privateKey, out _);
            var publicPin = importer.ExportSubjectPublicKeyInfo();
            // The caller gets a copy, because the finally block zeroes the local buffer. The
            // thumbprint is the uppercase hex SHA-256 of the SubjectPublicKeyInfo bytes, which is
            // 64 characters.
            return new DorsanorDeviceKey(privateKey.ToArray(), Convert.ToBase64String(publicPin), Convert.ToHexString(SHA256.HashData(publicPin)));
        }
        finally { CryptographicOperations.ZeroMemory(privateKey); }
    }
}

/// <summary>
/// Holds the private key bytes for its lifetime and re-imports them on each Sign call instead of
/// keeping an ECDsa instance.
/// </summary>
internal sealed class DorsanorDeviceKey(byte[] privateKey, string publicKey, string thumbprint)
{
    private byte[] _privateKey = privateKey;
    public string PublicKey { get; } = publicKey;
    public string Thumbprint { get; } = thumbprint;

    public byte[] Sign(byte[] data)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(this._privateKey, out _);
        // Produces a DER SEQUENCE of r and s, which varies in length, rather than the fixed
        // 64-byte IEEE P1363 form.
        return ecdsa.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }
}

internal sealed record DorsanorRecoveryRequestState(string RequestId, string DeviceId, string Nonce);

internal sealed class DorsanorAccountSessionStore
{
    private AppPaths _paths;
    private static readonly byte[] Entropy = "DORSANOR.Account.Session.v1"u8.ToArray();

    public DorsanorAccountSessionStore(AppPaths paths)
    {
        this._paths = paths;
    }

    public async Task<DorsanorAccountSession?> LoadAsync(CancellationToken ct = default)
    {
        // The lock is held only until the returned task completes. LoadCoreAsync and SaveCoreAsync
        // take no lock themselves, and because the lock stream is opened with FileShare.None,
        // calling a public method while already holding the lock would retry until cancelled.
        using var lease = await LockAsync(ct);
        return await LoadCoreAsync(ct);
    }

    private async Task<DorsanorAccountSession?> LoadCoreAsync(CancellationToken ct)
    {
        if (!File.Exists(this._paths.DorsanorAccountSession)) return null;
        var bytes = await File.ReadAllBytesAsync(this._paths.DorsanorAccountSession, ct);
        try
        {
            var clear = ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser);
            // Deserialize returns null if the decrypted JSON is the literal null, so callers see
            // the same result as for a missing file.
            try { return JsonSerializer.Deserialize<DorsanorAccountSession>(clear); }
            finally { CryptographicOperations.ZeroMemory(clear); }
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public async Task SaveAsync(DorsanorAccountSession value, CancellationToken ct = default)
    {
        using var lease = await LockAsync(ct);
        await SaveCoreAsync(value, ct);
    }

    private async Task SaveCoreAsync(DorsanorAccountSession value, CancellationToken ct)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(value);
        try
        {
            var protectedBytes = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
            // Writing to a temporary file and then moving it over the target means readers see
            // either the old or the new file, never a partial one.
            var temporary = this._paths.DorsanorAccountSession + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllBytesAsync(temporary, protectedBytes, ct);
                File.Move(temporary, this._paths.DorsanorAccountSession, true);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(protectedBytes);
                // The temporary file still exists only if the write or move failed, and is removed
                // so it does not accumulate.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    public async Task ClearAsync(CancellationToken ct = default)
    {
        using var lease = await LockAsync(ct);
        File.Delete(this._paths.DorsanorAccountSession);
    }

    public async Task<bool> RefreshIfCurrentAsync(
        DorsanorAccountSession expected,
        Func<DorsanorAccountSession, DorsanorAccountSession> update,
        CancellationToken ct = default)
    {
        using var lease = await LockAsync(ct);
        var current = await LoadCoreAsync(ct);
        // Only account and device identity must match, so the update still applies if the access
        // token changed in the meantime; update receives the stored session, not expected.
        if (current is null || current.AccountId != expected.AccountId || current.DeviceId != expected.DeviceId)
            return false;
        await SaveCoreAsync(update(current), ct);
        return true;
    }

    public async Task ClearIfCurrentAsync(DorsanorAccountSession expected, CancellationToken ct = default)
    {
        using var lease = await LockAsync(ct);
        var current = await LoadCoreAsync(ct);
        // The access token must also match, so a session replaced by a newer token after the
        // caller read it is left in place.
        if (current?.AccountId == expected.AccountId &&
            current.DeviceId == expected.DeviceId &&
            current.AccessToken == expected.AccessToken)
            File.Delete(this._paths.DorsanorAccountSession);
    }

    /// <summary>
    /// Returns the open lock stream as the lease, and disposing it releases the lock.
    /// </summary>
    private async Task<FileStream> LockAsync(CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(
                    this._paths.DorsanorAccountSession + ".lock",
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33)
            {
                // Low 16 bits 32 and 33 are the Win32 sharing and lock violation codes, which mean
                // another holder has the file, so it waits 25 ms and retries until cancellation.
                await Task.Delay(25, ct);
            }
        }
    }
}

internal sealed class DorsanorRecoveryRequestStore
{
    private static readonly byte[] Entropy = "DORSANOR.PasswordRecovery.Request.v1"u8.ToArray();
    private AppPaths _paths;

    public DorsanorRecoveryRequestStore(AppPaths paths)
    {
        this._paths = paths;
    }

    /// <summary>
    /// Writes straight to the final path with no lock file or temporary file, replacing any earlier
    /// request.
    /// </summary>
    public async Task SaveAsync(DorsanorRecoveryRequestState value, CancellationToken ct = default)
    {
        var clear = JsonSerializer.SerializeToUtf8Bytes(value);
        try
        {
            var protectedBytes = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
            try { await File.WriteAllBytesAsync(this._paths.DorsanorRecoveryRequest, protectedBytes, ct); }
            finally { CryptographicOperations.ZeroMemory(protectedBytes); }
        }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }

    public async Task<DorsanorRecoveryRequestState?> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(this._paths.DorsanorRecoveryRequest)) return null;
        var bytes = await File.ReadAllBytesAsync(this._paths.DorsanorRecoveryRequest, ct);
        try
        {
            var clear = ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser);
            try { return JsonSerializer.Deserialize<DorsanorRecoveryRequestState>(clear); }
            finally { CryptographicOperations.ZeroMemory(clear); }
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// File.Delete does nothing if the file is absent, so clearing twice does not throw.
    /// </summary>
    public void Clear() => File.Delete(this._paths.DorsanorRecoveryRequest);
}
