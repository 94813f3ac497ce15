using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using DORSANOR.Application;
using DORSANOR.Domain;

namespace DORSANOR.Infrastructure;

/// <summary>
/// Keeps each payload in objects/&lt;StorageKey&gt;.lfvo, encrypted with AES-GCM in 64 KiB chunks
/// under a key derived from the protected master key and a random salt per object. The header is
/// magic, salt and plaintext size; every chunk is authenticated with the header and the storage key,
/// so a changed, truncated, reordered or renamed object fails to decrypt.
/// </summary>
public sealed class EncryptedVaultStore(AppPaths paths, IProtectedKeyProvider keys, IAuditLog log) : IVaultStore
{
    private static readonly byte[] Magic = "LFVOBJ01"u8.ToArray();
    private static readonly byte[] KeyInfo = "DORSANOR vault object key v1"u8.ToArray();
    private const int SaltSize = 32;
    private const int HeaderSize = 8 + SaltSize + 8;
    private const int ChunkSize = 64 * 1024;
    private const int TagSize = 16;

    /// <summary>
    /// A new random storage key names the object; input that does not match the expected size and
    /// SHA-256 is refused with ChangedInput and leaves nothing behind.
    /// </summary>
    public Task<string> StoreAsync(Stream input, FileAnalysis expected, CancellationToken ct = default) =>
        WriteAsync(input, expected, Guid.NewGuid().ToString("N"), ct);

    public async Task RestoreAsync(Stream input, BinaryObject binary, FileAnalysis expected, CancellationToken ct = default)
    {
        // The payload is written back under the existing key only when it is the one the record
        // describes.
        if (expected.Size != binary.Size || !expected.Sha256.Equals(binary.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new OperationFailure(ErrorCode.ChangedInput);
        await WriteAsync(input, expected, binary.StorageKey, ct);
    }

    public Task<bool> PayloadExistsAsync(BinaryObject binary, CancellationToken ct = default) =>
        Task.FromResult(File.Exists(ObjectPath(binary.StorageKey)));

    public Task DeletePayloadAsync(BinaryObject binary, CancellationToken ct = default)
    {
        // Deleting a missing object does not throw, so a cleanup may run twice.
        File.Delete(ObjectPath(binary.StorageKey));
        return Task.CompletedTask;
    }

    public async Task CopyVerifiedAsync(BinaryObject binary, Stream destination, CancellationToken ct = default)
    {
        var master = keys.GetKey();
        try
        {
            // A missing object surfaces as FileNotFoundException, which callers report as a
            // missing object.
            await using var input = new FileStream(ObjectPath(binary.StorageKey), FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
            // The first pass only decrypts and hashes, so no byte reaches destination before the
            // whole payload has been verified against the record.
            await DecryptAsync(input, master, binary, null, ct);
            input.Position = 0;
            await DecryptAsync(input, master, binary, destination, ct);
        }
        finally { CryptographicOperations.ZeroMemory(master); }
    }

    /// <summary>
    /// Compressed input is Brotli; it is stored decompressed, and the size check stops a stream
    /// that inflates past the expected size.
    /// </summary>
    public async Task<string> StoreCompressedAsync(Stream compressed, FileAnalysis expected, CancellationToken ct = default)
    {
        await using var raw = new BrotliStream(compressed, CompressionMode.Decompress, leaveOpen: true);
        return await StoreAsync(raw, expected, ct);
    }

    public async Task RestoreCompressedAsync(Stream compressed, BinaryObject binary, FileAnalysis expected, CancellationToken ct = default)
    {
        await using var raw = new BrotliStream(compressed, CompressionMode.Decompress, leaveOpen: true);
        await RestoreAsync(raw, binary, expected, ct);
    }

    private string ObjectPath(string storageKey) => Path.Combine(paths.Objects, storageKey + ".lfvo");

    private async Task<string> WriteAsync(Stream input, FileAnalysis expected, string storageKey, CancellationToken ct)
    {
        // The key is taken before anything is written to objects, because the key provider reads
        // objects without a key file as a lost key.
        var master = keys.GetKey();
        var staging = Path.Combine(paths.Objects, storageKey + ".staging");
        var plain = new byte[ChunkSize];
        try
        {
            var header = new byte[HeaderSize];
            Magic.CopyTo(header, 0);
            RandomNumberGenerator.Fill(header.AsSpan(8, SaltSize));
            BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(8 + SaltSize), expected.Size);
            var associated = AssociatedData(header, storageKey);
            using var gcm = CreateCipher(master, header);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var cipher = new byte[ChunkSize + TagSize];
            long total = 0;
            await using (var output = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None, ChunkSize, FileOptions.Asynchronous))
            {
                await output.WriteAsync(header, ct);
                for (long index = 0; ; index++)
                {
                    // Every chunk but the last is full, which is how DecryptAsync splits the file.
                    var read = await input.ReadAtLeastAsync(plain, ChunkSize, throwOnEndOfStream: false, ct);
                    if (read == 0) break;
                    total += read;
                    if (total > expected.Size) throw new OperationFailure(ErrorCode.ChangedInput);
                    hash.AppendData(plain, 0, read);
                    gcm.Encrypt(Nonce(index), plain.AsSpan(0, read), cipher.AsSpan(0, read), cipher.AsSpan(read, TagSize), associated);
                    await output.WriteAsync(cipher.AsMemory(0, read + TagSize), ct);
                    if (read < ChunkSize) break;
                }
                if (total != expected.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new OperationFailure(ErrorCode.ChangedInput);
                // Flushed to disk before the rename, so a crash leaves a staging file, never a
                // partial object.
                output.Flush(flushToDisk: true);
            }
            File.Move(staging, ObjectPath(storageKey), overwrite: true);
            return storageKey;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(master);
            CryptographicOperations.ZeroMemory(plain);
            if (File.Exists(staging)) File.Delete(staging);
        }
    }

    /// <summary>
    /// Decrypts every chunk into destination, or only hashes when destination is null, and refuses
    /// the object with IntegrityFailure when a chunk fails authentication or the plaintext does not
    /// match the record's size and SHA-256.
    /// </summary>
    private async Task DecryptAsync(FileStream input, byte[] master, BinaryObject binary, Stream? destination, CancellationToken ct)
    {
        var plain = new byte[ChunkSize];
        try
        {
            var header = new byte[HeaderSize];
            await input.ReadExactlyAsync(header, ct);
            var size = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(8 + SaltSize));
            // The file length must be exactly header, payload and one tag per chunk.
            if (!header.AsSpan(0, Magic.Length).SequenceEqual(Magic) || size != binary.Size ||
                input.Length != HeaderSize + size + (size + ChunkSize - 1) / ChunkSize * TagSize)
                throw new CryptographicException();
            var associated = AssociatedData(header, binary.StorageKey);
            using var gcm = CreateCipher(master, header);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var cipher = new byte[ChunkSize + TagSize];
            for (long index = 0, left = size; left > 0; index++)
            {
                var length = (int)Math.Min(ChunkSize, left);
                await input.ReadExactlyAsync(cipher.AsMemory(0, length + TagSize), ct);
                gcm.Decrypt(Nonce(index), cipher.AsSpan(0, length), cipher.AsSpan(length, TagSize), plain.AsSpan(0, length), associated);
                hash.AppendData(plain, 0, length);
                if (destination is not null) await destination.WriteAsync(plain.AsMemory(0, length), ct);
                left -= length;
            }
            if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(binary.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException();
        }
        catch (Exception exception) when (exception is CryptographicException or EndOfStreamException)
        {
            log.Write("Vault", "IntegrityFailure", binary.StorageKey);
            throw new OperationFailure(ErrorCode.IntegrityFailure);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    private static AesGcm CreateCipher(byte[] master, byte[] header)
    {
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, master, 32, header.AsSpan(8, SaltSize).ToArray(), KeyInfo);
        try { return new AesGcm(key, TagSize); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// Each object has its own key, so the chunk index alone is a unique nonce.
    /// </summary>
    private static byte[] Nonce(long index)
    {
        var nonce = new byte[12];
        BinaryPrimitives.WriteInt64LittleEndian(nonce.AsSpan(4), index);
        return nonce;
    }

    private static byte[] AssociatedData(byte[] header, string storageKey) =>
        [.. header, .. Encoding.ASCII.GetBytes(storageKey)];
}
