/*
 * Exercises the encrypted vault store against real files. Each test stores a random or
 * Brotli-compressed payload, then reads it back through CopyVerifiedAsync, or alters the stored
 * object, the master key file or the input hash and checks the ErrorCode raised. Reads take a
 * BinaryObject record, so the test builds one itself from the hash and storage key the store
 * returns. Two more tests check the data root's permissions, path validation for external files,
 * and the pending state that the sync change notifier writes.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using DORSANOR.Application;
using DORSANOR.Domain;
using DORSANOR.Infrastructure;
using Xunit;

namespace DORSANOR.Tests;

/// <summary>
/// The encrypted vault, the protected root and DPAPI-protected files, each under its own temporary
/// AppPaths root.
/// </summary>
public sealed class InfrastructureStorageTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own GUID-named root under
    /// the temp folder.
    /// </summary>
    private readonly AppPaths paths = new(Path.Combine(Path.GetTempPath(), "dorsanor-storage-" + Guid.NewGuid().ToString("N")));
    private readonly JsonAuditLog log;
    private readonly EncryptedVaultStore vault;

    public InfrastructureStorageTests()
    {
        paths.Initialize();
        log = new JsonAuditLog(paths);
        // The vault and its key provider share one root and one audit log; the master key test
        // later finds the key file under paths.Keys.
        vault = new EncryptedVaultStore(paths, new WindowsProtectedKeyProvider(paths, log), log);
    }

    /// <summary>
    /// The recursive delete removes everything the test created under the root.
    /// </summary>
    public void Dispose() => Directory.Delete(paths.Root, true);

    // Three chunks, the last one partial.
    private static byte[] Payload() => RandomNumberGenerator.GetBytes(2 * 64 * 1024 + 1000);

    /// <summary>
    /// Convert.ToHexString yields upper-case hex, which is the form the tests pass as Sha256.
    /// </summary>
    private static FileAnalysis Analysis(byte[] payload) => new(payload.Length, Convert.ToHexString(SHA256.HashData(payload)));

    private async Task<BinaryObject> StoreAsync(byte[] payload)
    {
        var analysis = Analysis(payload);
        var key = await vault.StoreAsync(new MemoryStream(payload), analysis);
        // The record pairs the returned storage key with the payload's hash and size, which are
        // what the read verifies against.
        return new BinaryObject(Guid.NewGuid(), analysis.Sha256, payload.Length, key, DateTimeOffset.UtcNow);
    }

    private async Task<byte[]> ReadAsync(BinaryObject binary)
    {
        var output = new MemoryStream();
        await vault.CopyVerifiedAsync(binary, output);
        return output.ToArray();
    }

    [Fact]
    public async Task StoredPayloadComesBackByteForByteAndIsEncryptedAtRest()
    {
        var payload = Payload();
        var binary = await StoreAsync(payload);

        Assert.Equal(payload, await ReadAsync(binary));
        Assert.True(await vault.PayloadExistsAsync(binary));
        var stored = await File.ReadAllBytesAsync(Path.Combine(paths.Objects, binary.StorageKey + ".lfvo"));
        // Not finding the first 64 plaintext bytes anywhere in the object file shows the payload
        // is not written in the clear.
        Assert.Equal(-1, stored.AsSpan().IndexOf(payload.AsSpan(0, 64)));
        await vault.DeletePayloadAsync(binary);
        Assert.False(await vault.PayloadExistsAsync(binary));
    }

    [Theory]
    [InlineData("magic")]
    [InlineData("cipher")]
    [InlineData("truncated")]
    [InlineData("renamed")]
    public async Task AlteredObjectIsRefusedBeforeAnyByteIsWritten(string alteration)
    {
        var binary = await StoreAsync(Payload());
        var file = Path.Combine(paths.Objects, binary.StorageKey + ".lfvo");
        var bytes = await File.ReadAllBytesAsync(file);
        switch (alteration)
        {
            case "magic": bytes[0] ^= 1; break;
            // The object is larger than 132,072 bytes, so its middle byte lies well past the first
            // byte that the magic case changes.
            case "cipher": bytes[bytes.Length / 2] ^= 1; break;
            case "truncated": bytes = bytes[..^1]; break;
        }
        if (alteration == "renamed")
        {
            // A valid object under another key does not pass for that key's payload.
            binary = new BinaryObject(binary.BinaryId, binary.Sha256, binary.Size, Guid.NewGuid().ToString("N"), binary.CreatedAt);
            // The unchanged bytes are written under the new key's file name, so only the key they
            // are read under differs.
            file = Path.Combine(paths.Objects, binary.StorageKey + ".lfvo");
        }
        await File.WriteAllBytesAsync(file, bytes);

        var output = new MemoryStream();
        var failure = await Assert.ThrowsAsync<OperationFailure>(() => vault.CopyVerifiedAsync(binary, output));
        Assert.Equal(ErrorCode.IntegrityFailure, failure.Code);
        // An empty output shows the read fails before any plaintext reaches the destination, even
        // when the damage is near the end.
        Assert.Equal(0, output.Length);
    }

    [Fact]
    public async Task InputThatDoesNotMatchItsAnalysisIsRefusedAndLeavesNothing()
    {
        var payload = Payload();
        // Sixty-four 'A' characters form a well-formed hash that does not match the payload.
        var wrong = Analysis(payload) with { Sha256 = new string('A', 64) };

        var failure = await Assert.ThrowsAsync<OperationFailure>(() => vault.StoreAsync(new MemoryStream(payload), wrong));
        Assert.Equal(ErrorCode.ChangedInput, failure.Code);
        // An empty objects folder shows that the refused store leaves no partial object behind.
        Assert.Empty(Directory.EnumerateFiles(paths.Objects));
    }

    [Fact]
    public async Task CompressedInputIsStoredAsItsPlainPayload()
    {
        var payload = new byte[300_000];
        var compressed = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the BrotliStream is disposed, which
        // flushes the compressed 300,000 zero bytes.
        using (var brotli = new BrotliStream(compressed, CompressionLevel.Fastest, leaveOpen: true)) brotli.Write(payload);
        compressed.Position = 0;
        // The analysis describes the decompressed bytes, so StoreCompressedAsync is checked
        // against the plain payload.
        var analysis = Analysis(payload);

        var key = await vault.StoreCompressedAsync(compressed, analysis);

        Assert.Equal(payload, await ReadAsync(new BinaryObject(Guid.NewGuid(), analysis.Sha256, payload.Length, key, DateTimeOffset.UtcNow)));
    }

    [Fact]
    public async Task AlteredMasterKeyMakesTheVaultUnavailable()
    {
        var binary = await StoreAsync(Payload());
        var master = Path.Combine(paths.Keys, "master.dpapi");
        var bytes = await File.ReadAllBytesAsync(master);
        // Flipping the key file's last byte after a successful store makes the later read fail as
        // ProtectedStorageUnavailable, not as an integrity failure of the object.
        bytes[^1] ^= 1;
        await File.WriteAllBytesAsync(master, bytes);

        var failure = await Assert.ThrowsAsync<OperationFailure>(() => ReadAsync(binary));
        Assert.Equal(ErrorCode.ProtectedStorageUnavailable, failure.Code);
    }

    [Fact]
    public void RootIsOpenToItsOwnerOnlyAndExternalPathsMustLieOutsideIt()
    {
        // Unix file modes are only checked off Windows; the expected mode is owner read, write and
        // execute only, 0700.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(paths.Root));

        var inside = Assert.Throws<OperationFailure>(() => paths.ValidateExternal(Path.Combine(paths.Objects, "firmware.bin")));
        Assert.Equal(ErrorCode.PathOutsideVault, inside.Code);
        // A path under the temp folder but outside the root passes without throwing.
        paths.ValidateExternal(Path.Combine(Path.GetTempPath(), "firmware.bin"));
    }

    [Fact]
    public async Task CommittedChangeIsMarkedPendingOnDisk()
    {
        new DurableSyncChangeNotifier(new JsonSyncStateStore(paths), log).Committed("FirmwareImported");

        // A second store instance loads the state, so the assertions read what Committed wrote to
        // disk; one commit on a fresh root gives version 1.
        var state = await new JsonSyncStateStore(paths).LoadAsync();
        Assert.True(state.Pending);
        Assert.True(state.LocalChangesPending);
        Assert.Equal(1, state.LocalChangeVersion);
    }
}
