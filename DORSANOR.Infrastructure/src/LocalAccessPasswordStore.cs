/*
 * Keeps a local access password as a salted PBKDF2-SHA256 verifier file, and counts failed
 * attempts in a lockout file protected with Windows DPAPI for the current user. Every public
 * operation except IsConfigured holds a single-slot semaphore, so the lockout check, the password
 * check and any rewrite happen as one step. A verification first consults the lockout state, then
 * hashes the password; each failure increments the counter, and LocalAccessPolicy decides whether
 * it locks. Both files are written to a temporary file, flushed to disk, then swapped in, and
 * unreadable content in either becomes an IntegrityFailure.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DORSANOR.Application;

namespace DORSANOR.Infrastructure;

/// <summary>
/// Local access password. The password is never stored in plaintext:
/// PBKDF2-HMAC-SHA256, 256-bit random salt and secure replacement retain only
/// non-reversible verification material. Password operations are serialised so
/// change/disable/recover cannot verify one state and write another.
/// </summary>
public sealed class LocalAccessPasswordStore : ILocalAccessPassword
{
    /// <summary>
    /// Only new verifiers use this count; stored records carry their own, so changing it leaves
    /// existing passwords verifiable if the stored count is within the range VerifyCoreAsync
    /// accepts.
    /// </summary>
    private const int Iterations = 310_000;
    private AppPaths paths;
    private IAuditLog log;
    private readonly TimeProvider clock;
    /// <summary>
    /// The semaphore is not reentrant: the private Core methods must never wait on it, and public
    /// methods must not call one another while holding it.
    /// </summary>
    private readonly SemaphoreSlim gate;
    /// <summary>
    /// The same entropy must be passed to Protect and Unprotect; changing it makes existing lockout
    /// files fail to decrypt, which ReadLockoutAsync reports as an IntegrityFailure.
    /// </summary>
    private static readonly byte[] LockoutEntropy = Encoding.UTF8.GetBytes("DORSANOR.LocalAccess.Lockout.v1");

    public LocalAccessPasswordStore(AppPaths paths, IAuditLog log, TimeProvider? timeProvider = null)
    {
        this.paths = paths;
        this.log = log;
        clock = timeProvider ?? TimeProvider.System;
        gate = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// This reads file existence without the semaphore, so it can be stale while another operation
    /// is swapping or deleting the file.
    /// </summary>
    public bool IsConfigured => File.Exists(paths.LocalAccessPassword);

    public async Task<bool> VerifyAsync(string? password, CancellationToken ct = default) =>
        (await VerifyWithStatusAsync(password, ct)).Succeeded;

    public async Task<LocalAccessVerification> VerifyWithStatusAsync(string? password, CancellationToken ct = default)
    {
        // WaitAsync sits outside the try, so a cancellation while waiting throws without a Release
        // of a slot that was never taken.
        await gate.WaitAsync(ct);
        try { return await VerifyAttemptCoreAsync(password, ct); }
        finally { gate.Release(); }
    }

    public async Task<LocalAccessLockoutStatus> LockoutStatusAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try { return await ReadLockoutAsync(ct); }
        finally { gate.Release(); }
    }

    public async Task SetAsync(string password, CancellationToken ct = default)
    {
        // Validated before taking the semaphore, so a null or empty password fails without
        // waiting.
        RequirePassword(password);
        await gate.WaitAsync(ct);
        try
        {
            // An existing password is never overwritten here; replacing one goes through
            // ChangeAsync, which verifies first, or RecoverAsync.
            if (IsConfigured) throw new OperationFailure(ErrorCode.Unavailable);
            await WriteCoreAsync(password, ct);
            DeleteLockout();
            log.Write("LocalAccessPassword", "Set");
        }
        finally { gate.Release(); }
    }

    public async Task<bool> ChangeAsync(string? currentPassword, string newPassword, CancellationToken ct = default)
    {
        RequirePassword(newPassword);
        await gate.WaitAsync(ct);
        try
        {
            // A wrong current password counts as a failed attempt and can lock, and while locked
            // this returns false without hashing.
            if (!(await VerifyAttemptCoreAsync(currentPassword, ct)).Succeeded) return false;
            await WriteCoreAsync(newPassword, ct);
            DeleteLockout();
            log.Write("LocalAccessPassword", "Changed");
            return true;
        }
        finally { gate.Release(); }
    }

    public async Task<bool> DisableAsync(string? currentPassword, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            if (!(await VerifyAttemptCoreAsync(currentPassword, ct)).Succeeded) return false;
            File.Delete(paths.LocalAccessPassword);
            DeleteLockout();
            log.Write("LocalAccessPassword", "Disabled");
            return true;
        }
        finally { gate.Release(); }
    }

    public async Task RecoverAsync(string? newPassword, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            // No verification happens here: a null or empty value disables the password, anything
            // else replaces it.
            if (string.IsNullOrEmpty(newPassword)) File.Delete(paths.LocalAccessPassword);
            else await WriteCoreAsync(newPassword, ct);
            DeleteLockout();
            log.Write("LocalAccessPasswordRecovery", string.IsNullOrEmpty(newPassword) ? "Disabled" : "Reset");
        }
        finally { gate.Release(); }
    }

    private async Task<LocalAccessVerification> VerifyAttemptCoreAsync(string? password, CancellationToken ct)
    {
        // One timestamp serves both the lockout check and the new expiry, so they cannot disagree.
        var now = clock.GetUtcNow();
        var state = await ReadLockoutAsync(ct);
        // While locked, the attempt is neither hashed nor counted, so retries during a lockout do
        // not extend it.
        if (state.IsLocked(now)) return new LocalAccessVerification(false, state);
        // An empty password or a missing verifier fails without incrementing the counter.
        if (string.IsNullOrEmpty(password) || !IsConfigured) return new LocalAccessVerification(false, state);
        if (await VerifyCoreAsync(password, ct))
        {
            DeleteLockout();
            log.Write("LocalAccessPassword", "Verified");
            return new LocalAccessVerification(true, new LocalAccessLockoutStatus(0, null));
        }

        // checked makes an overflow throw instead of wrapping to a negative count, which
        // ReadLockoutAsync would reject anyway.
        var failures = checked(state.FailedAttempts + 1);
        // A null duration means the failure is only recorded; for example, with 2 stored failures
        // the count becomes 3, and if the policy returns a duration d, LockedUntil is now plus d
        // and the log says Locked with "3".
        var duration = LocalAccessPolicy.LockoutDuration(failures);
        var next = new LocalAccessLockoutStatus(failures,
            duration is { } applied ? SafeAdd(now, applied) : null);
        await WriteLockoutAsync(next, ct);
        log.Write("LocalAccessPassword", next.LockedUntil is null ? "Rejected" : "Locked", failures.ToString());
        return new LocalAccessVerification(false, next);
    }

    private static DateTimeOffset SafeAdd(DateTimeOffset now, TimeSpan duration)
    {
        // Adding past DateTimeOffset.MaxValue would throw, so any duration at or beyond the
        // headroom clamps to MaxValue, a lock that never expires.
        var headroom = DateTimeOffset.MaxValue - now;
        return duration >= headroom ? DateTimeOffset.MaxValue : now + duration;
    }

    private async Task<LocalAccessLockoutStatus> ReadLockoutAsync(CancellationToken ct)
    {
        // No file means no failures, which is why deleting the file is how DeleteLockout resets
        // the counter.
        if (!File.Exists(paths.LocalAccessLockout)) return new LocalAccessLockoutStatus(0, null);
        try
        {
            AppPaths.RejectReparseAncestors(paths.LocalAccessLockout);
            var protectedBytes = await File.ReadAllBytesAsync(paths.LocalAccessLockout, ct);
            var clear = ProtectedData.Unprotect(protectedBytes, LockoutEntropy, DataProtectionScope.CurrentUser);
            try
            {
                var state = JsonSerializer.Deserialize<LockoutState>(clear)
                    ?? throw new CryptographicException();
                // A wrong version or a negative count is treated like an undecryptable file.
                if (state.Version != 1 || state.FailedAttempts < 0) throw new CryptographicException();
                return new LocalAccessLockoutStatus(state.FailedAttempts, state.LockedUntilUtc);
            }
            finally { CryptographicOperations.ZeroMemory(clear); }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or CryptographicException)
        {
            // Any read, decrypt or parse failure is logged and surfaced as an error rather than
            // read as zero failures, so attempts cannot proceed past a damaged lockout file.
            log.Write("LocalAccessPassword", "LockoutStateUnavailable");
            throw new OperationFailure(ErrorCode.IntegrityFailure);
        }
    }

    private async Task WriteLockoutAsync(LocalAccessLockoutStatus state, CancellationToken ct)
    {
        var clear = JsonSerializer.SerializeToUtf8Bytes(new LockoutState(1, state.FailedAttempts, state.LockedUntil));
        var protectedBytes = ProtectedData.Protect(clear, LockoutEntropy, DataProtectionScope.CurrentUser);
        // A GUID name keeps concurrent or leftover temporary files from colliding.
        var temporary = Path.Combine(paths.Keys, Guid.NewGuid().ToString("N") + ".lockout.tmp");
        try
        {
            await File.WriteAllBytesAsync(temporary, protectedBytes, ct);
            // Reopening and flushing with flushToDisk forces the bytes to storage before the swap
            // makes them the live file.
            using (var stream = new FileStream(temporary, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            { stream.Flush(true); }
            // File.Move without overwrite throws if the destination exists, so an existing file is
            // swapped with File.Replace instead.
            if (File.Exists(paths.LocalAccessLockout)) File.Replace(temporary, paths.LocalAccessLockout, null);
            else File.Move(temporary, paths.LocalAccessLockout);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
            CryptographicOperations.ZeroMemory(protectedBytes);
            // The temporary file survives only when the swap failed; cleanup errors are swallowed
            // so they do not hide the original exception.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private void DeleteLockout()
    {
        // A lockout file that cannot be removed raises an error instead of silently keeping an old
        // failure count.
        try { if (File.Exists(paths.LocalAccessLockout)) File.Delete(paths.LocalAccessLockout); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            log.Write("LocalAccessPassword", "LockoutResetFailed");
            throw new OperationFailure(ErrorCode.IntegrityFailure);
        }
    }

    private async Task<bool> VerifyCoreAsync(string password, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(password) || !File.Exists(paths.LocalAccessPassword)) return false;
        try
        {
            AppPaths.RejectReparseAncestors(paths.LocalAccessPassword);
            var json = await File.ReadAllTextAsync(paths.LocalAccessPassword, ct);
            var record = JsonSerializer.Deserialize<PasswordVerifier>(json)
                ?? throw new CryptographicException();
            // The stored iteration count must lie between 100,000 and 2,000,000, which bounds the
            // work each verification can cost.
            if (record.Version != 1 || record.Iterations is < 100_000 or > 2_000_000)
                throw new CryptographicException();
            var salt = Convert.FromBase64String(record.Salt);
            var expected = Convert.FromBase64String(record.Verifier);
            // Both salt and verifier must be 32 bytes, matching what WriteCoreAsync produces.
            if (salt.Length != 32 || expected.Length != 32) throw new CryptographicException();
            var bytes = Encoding.UTF8.GetBytes(password);
            try
            {
                // The derived length follows the stored verifier, so the comparison below always
                // compares equal-length arrays.
                var computed = Rfc2898DeriveBytes.Pbkdf2(bytes, salt, record.Iterations,
                    HashAlgorithmName.SHA256, expected.Length);
                // FixedTimeEquals takes the same time however many leading bytes match.
                try { return CryptographicOperations.FixedTimeEquals(computed, expected); }
                finally { CryptographicOperations.ZeroMemory(computed); }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
                CryptographicOperations.ZeroMemory(expected);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or FormatException or CryptographicException)
        {
            // Damaged or unreadable verifier files fail as IntegrityFailure, never as a plain
            // wrong password.
            log.Write("LocalAccessPassword", "Unavailable");
            throw new OperationFailure(ErrorCode.IntegrityFailure);
        }
    }

    private async Task WriteCoreAsync(string password, CancellationToken ct)
    {
        // A fresh salt on every write means the same password yields a different verifier each
        // time.
        var salt = RandomNumberGenerator.GetBytes(32);
        var bytes = Encoding.UTF8.GetBytes(password);
        var verifier = Rfc2898DeriveBytes.Pbkdf2(bytes, salt, Iterations, HashAlgorithmName.SHA256, 32);
        var temporary = Path.Combine(paths.Keys, Guid.NewGuid().ToString("N") + ".access.tmp");
        try
        {
            var record = new PasswordVerifier(1, Iterations,
                Convert.ToBase64String(salt), Convert.ToBase64String(verifier));
            // Only the version, iteration count, and base64 salt and verifier are written; the
            // password itself never reaches disk.
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(record), ct);
            using (var stream = new FileStream(temporary, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            { stream.Flush(flushToDisk: true); }
            if (File.Exists(paths.LocalAccessPassword))
                File.Replace(temporary, paths.LocalAccessPassword, null);
            else File.Move(temporary, paths.LocalAccessPassword);
        }
        finally
        {
            // The key material is zeroed whether or not the swap succeeded.
            CryptographicOperations.ZeroMemory(salt);
            CryptographicOperations.ZeroMemory(bytes);
            CryptographicOperations.ZeroMemory(verifier);
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Null and empty both fail with Unavailable, the same code SetAsync uses when a password
    /// already exists.
    /// </summary>
    private static void RequirePassword(string password)
    { if (string.IsNullOrEmpty(password)) throw new OperationFailure(ErrorCode.Unavailable); }

    /// <summary>
    /// The record property names form the on-disk JSON format; renaming one makes existing files
    /// fail to read.
    /// </summary>
    private sealed record PasswordVerifier(int Version, int Iterations, string Salt, string Verifier);
    private sealed record LockoutState(int Version, int FailedAttempts, DateTimeOffset? LockedUntilUtc);
}
