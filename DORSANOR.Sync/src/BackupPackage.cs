/*
 * Wraps a sync package in a password-protected backup stream. WriteAsync merges binaries that
 * share a SHA-256 and derives a 32-byte key with PBKDF2-SHA256 from the password and a fresh salt.
 * It writes a header, then hands the stream and key to SyncPackage.WriteAsync. ReadAsync reverses
 * this: ReadKeyAsync checks the header, derives the key again, and SyncPackage.ReadAsync consumes
 * the rest of the stream. Keys, salts and password bytes are zeroed in finally blocks once used.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using DORSANOR.Domain;

namespace DORSANOR.Sync;

public static class BackupPackage
{
    private static readonly byte[] Magic = "LFVBKUP1"u8.ToArray();
    /// <summary>
    /// Version 1 headers hold only the salt, and version 2 adds four Int32 KDF parameters; both are
    /// derived with the current constants, so these constants also define how version 1 packages
    /// are read.
    /// </summary>
    private const int LegacyVersion = 1;
    private const int Version = 2;
    private const int Pbkdf2Sha256 = 1;
    /// <summary>
    /// Written into version 2 headers, and ReadKeyAsync rejects any header whose value differs, so
    /// changing this makes existing version 2 backups unreadable.
    /// </summary>
    private const int Iterations = 600_000;
    private const int KeySize = 32;
    private const int SaltSize = 16;

    public static async Task WriteAsync(Stream output, string password, SyncDataset dataset, Func<SyncBinaryDescriptor, Stream, CancellationToken, Task> copyBinary, CancellationToken ct = default, Func<SyncBinaryDescriptor, Stream, CancellationToken, Task<bool>>? copyCompressedBinary = null)
    {
        ValidatePassword(password);
        // Merging duplicates first means each distinct SHA-256 is stored once and every reference
        // points at the kept descriptor.
        dataset = BackupBinaryDeduplication.Normalize(dataset) with { BackupSelectivePayloads = true };
        // A fresh salt per write gives a different key for each backup, even with the same
        // password.
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        byte[] key = Derive(password, salt);
        try
        {
            await output.WriteAsync(Magic, ct);
            // The header is 8 magic bytes, a little-endian version, four little-endian Int32
            // values (KDF id, iterations, key size, salt size) and 16 salt bytes: 44 bytes before
            // the payload.
            byte[] version = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(version, Version);
            await output.WriteAsync(version, ct);
            await WriteInt32Async(output, Pbkdf2Sha256, ct);
            await WriteInt32Async(output, Iterations, ct);
            await WriteInt32Async(output, KeySize, ct);
            await WriteInt32Async(output, SaltSize, ct);
            await output.WriteAsync(salt, ct);
            await SyncPackage.WriteAsync(output, key, dataset, copyBinary, ct, selectiveBinaries: true, copyCompressedBinary);
        }
        finally
        {
            // This runs in finally, so the key is cleared even when a write throws or is
            // cancelled.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(salt);
        }
    }

    public static async Task<SyncDataset> ReadAsync(Stream input, string password, Func<SyncBinaryDescriptor, Stream, CancellationToken, Task> acceptBinary, CancellationToken ct = default, Func<SyncBinaryDescriptor, CancellationToken, Task<bool>>? skipBinary = null, Action<int, int>? progress = null, Func<SyncBinaryDescriptor, Stream, CancellationToken, Task>? acceptCompressedBinary = null)
    {
        // The header must be consumed here so that the stream is positioned at the start of the
        // inner package.
        byte[] key = await ReadKeyAsync(input, password, ct);
        try { return await SyncPackage.ReadAsync(input, key, acceptBinary, ct, skipBinary, progress, acceptCompressedBinary); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    private static async Task<byte[]> ReadKeyAsync(Stream input, string password, CancellationToken ct)
    {
        ValidatePassword(password);
        byte[] magic = new byte[Magic.Length]; await ReadExactlyAsync(input, magic, ct);
        // Any mismatch means the stream is not a backup package, and nothing further is read.
        if (!CryptographicOperations.FixedTimeEquals(magic, Magic)) throw new SyncPackageException("Unknown backup package.");
        byte[] version = new byte[4]; await ReadExactlyAsync(input, version, ct); int packageVersion = BinaryPrimitives.ReadInt32LittleEndian(version);
        byte[] salt;
        if (packageVersion == LegacyVersion)
        {
            salt = new byte[SaltSize]; await ReadExactlyAsync(input, salt, ct);
        }
        else if (packageVersion == Version)
        {
            int kdf = await ReadInt32Async(input, ct), iterations = await ReadInt32Async(input, ct), keySize = await ReadInt32Async(input, ct), saltSize = await ReadInt32Async(input, ct);
            // Only the exact parameters this class writes are accepted, because Derive always uses
            // the constants whatever the header says.
            if (kdf != Pbkdf2Sha256 || iterations != Iterations || keySize != KeySize || saltSize != SaltSize) throw new SyncPackageException("Unsupported backup key derivation parameters.");
            salt = new byte[saltSize]; await ReadExactlyAsync(input, salt, ct);
        }
        else throw new SyncPackageException("Unsupported backup package version.");
        try { return Derive(password, salt); } finally { CryptographicOperations.ZeroMemory(salt); }
    }

    private static byte[] Derive(string password, byte[] salt)
    {
        byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
        try { return Rfc2898DeriveBytes.Pbkdf2(passwordBytes, salt, Iterations, HashAlgorithmName.SHA256, KeySize); }
        finally { CryptographicOperations.ZeroMemory(passwordBytes); }
    }

    private static void ValidatePassword(string password)
    {
        // Length counts UTF-16 chars, not UTF-8 bytes; whitespace-only passwords are rejected, and
        // so is anything outside 10 to 1024 chars.
        if (string.IsNullOrWhiteSpace(password) || password.Length < 10 || password.Length > 1024) throw new SyncPackageException("A backup password of at least 10 characters is required.");
    }

    private static async Task ReadExactlyAsync(Stream input, Memory<byte> destination, CancellationToken ct)
    {
        int read = 0;
        // Stream.ReadAsync may return fewer bytes than requested, so it loops; a zero result means
        // end of stream before the field was filled.
        while (read < destination.Length) { int n = await input.ReadAsync(destination[read..], ct); if (n == 0) throw new SyncPackageException("Truncated backup package."); read += n; }
    }

    private static async Task WriteInt32Async(Stream output, int value, CancellationToken ct)
    {
        byte[] bytes = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(bytes, value); await output.WriteAsync(bytes, ct);
    }

    private static async Task<int> ReadInt32Async(Stream input, CancellationToken ct)
    {
        byte[] bytes = new byte[4]; await ReadExactlyAsync(input, bytes, ct); return BinaryPrimitives.ReadInt32LittleEndian(bytes);
    }
}

internal static class BackupBinaryDeduplication
{
    /// <summary>
    /// Groups descriptors by SHA-256, ignoring case, and keeps one per group: the preferred entry
    /// for that hash if given, otherwise the lowest BinaryId. For example, ids A &lt; B with one
    /// hash keep A, and references to B are rewritten to A.
    /// </summary>
    public static SyncDataset Normalize(SyncDataset dataset, IReadOnlyDictionary<string, SyncBinaryDescriptor>? preferredByHash = null)
    {
        // With no binaries there is nothing to merge, so the dataset is returned as is.
        if (dataset.Binaries.Count == 0) return dataset;
        var choices = new Dictionary<string, SyncBinaryDescriptor>(StringComparer.OrdinalIgnoreCase);
        var binaryMap = new Dictionary<Guid, Guid>();
        foreach (IGrouping<string, SyncBinaryDescriptor> group in dataset.Binaries.GroupBy(static x => x.Sha256, StringComparer.OrdinalIgnoreCase))
        {
            if (group.Select(static x => x.Size).Distinct().Count() != 1) throw new SyncPackageException("One SHA-256 has conflicting lengths.");
            SyncBinaryDescriptor choice = preferredByHash is not null && preferredByHash.TryGetValue(group.Key, out SyncBinaryDescriptor? preferred)
                ? preferred : group.OrderBy(static x => x.BinaryId).First();
            // A preferred descriptor may come from outside the group, so its size is checked
            // against the group's single size.
            if (choice.Size != group.First().Size) throw new SyncPackageException("One SHA-256 has conflicting lengths.");
            choices[group.Key] = choice;
            foreach (SyncBinaryDescriptor binary in group) binaryMap[binary.BinaryId] = choice.BinaryId;
        }
        // Sorting the kept descriptors by BinaryId makes the output order independent of input
        // order.
        return dataset with
        {
            Binaries = choices.Values.OrderBy(static x => x.BinaryId).ToArray(),
            Provenance = dataset.Provenance.Select(x => x with { BinaryId = binaryMap[x.BinaryId] }).ToArray(),
            Variants = dataset.Variants.Select(x => x with { BinaryId = binaryMap[x.BinaryId] }).ToArray(),
            BundleFiles = dataset.BundleFiles.Select(x => x with { BinaryId = binaryMap[x.BinaryId] }).ToArray(),
            SourceArtifacts = dataset.SourceArtifacts.Select(x => x with { BinaryId = binaryMap[x.BinaryId] }).ToArray()
        };
    }
}
