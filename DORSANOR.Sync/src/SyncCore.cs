/*
 * Declares the sync contracts and shared values: a provider that connects, looks up a remote file
 * (possibly none), downloads it into a stream and uploads a package stream with an optional
 * expected revision, plus stores for a key and an OAuth token and a coordinator for sync and
 * restore scopes. PortableSyncKey turns a passphrase into a 32-byte key, and the enums and
 * constants hold conflict choices, the remote file name and the package version.
 */
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DORSANOR.Sync;

public interface ISyncProvider
{
    Task ConnectAsync(CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
    Task<RemoteSyncFile?> GetAsync(CancellationToken ct = default);
    Task DownloadAsync(RemoteSyncFile remote, Stream destination, CancellationToken ct = default);
    Task<SyncUploadResult> UploadAsync(Stream encryptedPackage, string? expectedRevision, CancellationToken ct = default);
}

public static class PortableSyncKey
{
    /// <summary>
    /// Blank or whitespace passphrases and salts shorter than 16 bytes are rejected first. The
    /// passphrase is UTF-8 encoded and run through PBKDF2 with HMAC-SHA256 for the given
    /// iterations, 600,000 by default. The result is 32 bytes, so a key can be rebuilt only with
    /// the same salt and iteration count.
    /// </summary>
    public static byte[] Derive(string passphrase, byte[] salt, int iterations = 600_000)
    {
        if (string.IsNullOrWhiteSpace(passphrase) || salt.Length < 16)
            throw new ArgumentException("A passphrase and 128-bit salt are required.");
        return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase), salt, iterations,
            HashAlgorithmName.SHA256, 32);
    }
}

public enum SyncConflictResolution
{
    KeepLocal,
    UseRemote
}

public enum BackupConflictChoice { KeepLocal, UseIncoming, Merge, Skip }
public enum BackupDuplicateChoice { Merge, Skip, SeparateLogicalRecord, RestoreRetired }
public interface ISyncKeyStore { Task<byte[]?> LoadAsync(CancellationToken ct = default); Task SaveAsync(byte[] key, CancellationToken ct = default); Task ClearAsync(CancellationToken ct = default); }
public interface IGoogleOAuthTokenStore { Task<GoogleOAuthToken?> LoadAsync(CancellationToken ct = default); Task SaveAsync(GoogleOAuthToken token, CancellationToken ct = default); Task ClearAsync(CancellationToken ct = default); }
public interface ISyncRestoreCoordinator { ValueTask<IAsyncDisposable> EnterSyncAsync(CancellationToken ct = default); ValueTask<IAsyncDisposable> EnterRestoreAsync(CancellationToken ct = default); }
public static class SyncConstants { public const string RemoteFileName = "SelviRiaFirmwareVault.lfvsync"; public const string GoogleDriveScope = "https://www.googleapis.com/auth/drive.appdata"; public const int PackageVersion = 1; }
