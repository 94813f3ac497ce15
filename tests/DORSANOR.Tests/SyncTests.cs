/*
 * Tests the sync layer: which binaries a device owns, selective projection, the password-protected
 * backup package and three-way merge. The helpers build a minimal dataset in memory, write it into
 * a backup package and read it back. The helper dataset gives each file a descriptor plus one
 * provenance, firmware and variant record, all keyed by the binary's Guid. The write helper can
 * Brotli-compress one chosen payload, and the read helper collects the payloads it is handed into
 * a dictionary keyed by binary id.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using DORSANOR.Domain;
using DORSANOR.Infrastructure;
using DORSANOR.Sync;
using Xunit;

namespace DORSANOR.Tests;

public class SyncTests
{
    private const string Password = "correct horse battery";
    /// <summary>
    /// A fixed timestamp, so datasets serialized before and after a round trip can be compared as
    /// equal JSON strings.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2024, 1, 2, 3, 4, 5, TimeSpan.Zero);

    private static SyncDataset Dataset(Customer[]? customers = null, SyncLibraryLogo[]? logos = null, params (Guid Id, byte[] Bytes)[] files)
    {
        // The hash is uppercase hex of SHA-256 over the bytes, and the size is the byte count;
        // these are the values a reader can check a payload against.
        var binaries = files.Select(f => new SyncBinaryDescriptor(f.Id, Convert.ToHexString(SHA256.HashData(f.Bytes)), f.Bytes.Length, T0)).ToArray();
        var provenance = binaries.Select(b => new ProvenanceRecord(b.BinaryId, b.BinaryId, "f.bin", "test", T0, T0, "")).ToArray();
        var firmware = binaries.Select(b => new FirmwareRecord(b.BinaryId, new UserMetadata(Make: "VW"))).ToArray();
        // Every id of the variant is the binary's Guid, so the provenance and firmware built above
        // resolve by the same id.
        var variants = binaries.Select(b => new SyncVariant(b.BinaryId, b.BinaryId, b.BinaryId, b.BinaryId, FirmwareState.Original, "v") { SyncRecipientDeviceIds = [] }).ToArray();
        // Collections the caller does not pass stay empty, so null customers or logos become empty
        // arrays rather than nulls.
        return new SyncDataset("dev", 1, T0, binaries, provenance, firmware, variants, [], [], customers ?? [], [], [], []) { LibraryLogos = logos ?? [] };
    }

    private static Customer Customer(Guid id, string name, string phone = "1") => new(id, name, phone, "a@b.c", T0, T0);

    private static async Task<(SyncDataset Dataset, Dictionary<Guid, byte[]> Payloads)> RoundTrip(byte[] package, string password, Func<SyncBinaryDescriptor, CancellationToken, Task<bool>>? skip = null, Action<int, int>? progress = null, bool keepCompressed = false)
    {
        var payloads = new Dictionary<Guid, byte[]>();
        // Buffers the whole stream, so a later call for the same binary id would overwrite the
        // earlier entry.
        async Task Copy(SyncBinaryDescriptor binary, Stream stream, CancellationToken ct) { var copy = new MemoryStream(); await stream.CopyToAsync(copy, ct); payloads[binary.BinaryId] = copy.ToArray(); }
        // The same Copy serves as the compressed-payload sink only when keepCompressed is set;
        // otherwise null is passed for it.
        var dataset = await BackupPackage.ReadAsync(new MemoryStream(package), password, Copy, default, skip, progress, keepCompressed ? Copy : null);
        return (dataset, payloads);
    }

    private static async Task<byte[]> Backup(SyncDataset dataset, IReadOnlyDictionary<Guid, byte[]> files, string password = Password, Guid? compressed = null)
    {
        var output = new MemoryStream();
        await BackupPackage.WriteAsync(output, password, dataset, (binary, stream, ct) => stream.WriteAsync(files[binary.BinaryId], ct).AsTask(), default,
            async (binary, stream, ct) =>
            {
                // Returning false declines every binary except the one chosen for compression.
                if (binary.BinaryId != compressed) return false;
                // leaveOpen keeps the package stream usable for the writer after the Brotli stream
                // is disposed; the disposal flushes the final Brotli block before true is
                // returned.
                await using (var brotli = new BrotliStream(stream, CompressionLevel.Fastest, leaveOpen: true)) await brotli.WriteAsync(files[binary.BinaryId], ct);
                return true;
            });
        return output.ToArray();
    }

    /// <summary>
    /// A bundle file of the owner's variant makes only its own binary owned; another device's
    /// binary keeps its own recipients.
    /// </summary>
    [Fact]
    public void ABinaryIsOwnedOnlyThroughTheRecordsThatUseIt()
    {
        var (mine, theirs) = (Guid.NewGuid(), Guid.NewGuid());
        var dataset = Dataset(null, null, (mine, [1]), (theirs, [2]));
        dataset = dataset with
        {
            Variants = [dataset.Variants[0] with { SyncOwnerDeviceId = "me", SyncRecipientDeviceIds = ["x"] }, dataset.Variants[1] with { SyncOwnerDeviceId = "other", SyncRecipientDeviceIds = ["y"] }],
            BundleFiles = [new FirmwareBundleFile(Guid.NewGuid(), mine, mine, mine, "Flash", 0)]
        };

        // mine is owned by "me" through the bundle file, so its recipients are those of its
        // variant, ["x"].
        Assert.Equal(["x"], DatasetRecords.RecipientsForOwnedBinary(dataset, mine, "me").Recipients);
        // No record owned by "me" uses theirs; its variant belongs to "other".
        Assert.False(DatasetRecords.RecipientsForOwnedBinary(dataset, theirs, "me").Owned);
    }

    /// <summary>
    /// Two variants over one binary, one of them not synced: the projection keeps the synced
    /// variant's provenance and not the other's.
    /// </summary>
    [Fact]
    public void SelectiveProjectionKeepsOnlyTheProvenanceOfTheSelectedVariants()
    {
        var shared = Guid.NewGuid();
        var dataset = Dataset(null, null, (shared, [1]));
        var copy = new ProvenanceRecord(Guid.NewGuid(), shared, "copy.bin", "test", T0, T0, "");
        dataset = dataset with
        {
            Provenance = [.. dataset.Provenance, copy],
            Variants = [dataset.Variants[0], new SyncVariant(Guid.NewGuid(), shared, shared, copy.ProvenanceId, FirmwareState.Original, "copy") { SyncEnabled = false, SyncRecipientDeviceIds = [] }]
        };

        // Only the enabled variant's provenance survives. Its id equals shared because the helper
        // reuses the binary Guid for provenance.
        Assert.Equal([shared], SelectiveSyncDataset.Project(dataset).Provenance.Select(x => x.ProvenanceId));
    }

    [Fact]
    public async Task BackupPackageRoundTripsDatasetAndPayloadsAndLeavesUnusedBinariesOut()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), orphan = Guid.NewGuid();
        // a is random and so barely compressible, while b is all zeros and so shrinks under
        // Brotli, which the length check further down relies on.
        var files = new Dictionary<Guid, byte[]> { [a] = RandomNumberGenerator.GetBytes(200_000), [b] = new byte[70_000], [orphan] = [1, 2, 3] };
        var dataset = Dataset(null, null, (a, files[a]), (b, files[b]));
        // A descriptor no record uses travels without its bytes in a backup.
        dataset = dataset with { Binaries = [.. dataset.Binaries, new SyncBinaryDescriptor(orphan, Convert.ToHexString(SHA256.HashData(files[orphan])), 3, T0)] };
        var package = await Backup(dataset, files, compressed: b);

        var steps = new List<(int, int)>();
        // The skip callback declines nothing, so every used payload is handed over; progress is
        // recorded as (done, total).
        var (read, payloads) = await RoundTrip(package, Password, (binary, _) => Task.FromResult(false), (done, total) => steps.Add((done, total)));
        // After reading, the binaries come back ordered by id and BackupSelectivePayloads is set,
        // so the expected dataset is adjusted the same way before the JSON is compared.
        Assert.Equal(JsonSerializer.Serialize(dataset with { Binaries = [.. dataset.Binaries.OrderBy(x => x.BinaryId)], BackupSelectivePayloads = true }), JsonSerializer.Serialize(read));
        Assert.Equal(files[a], payloads[a]);
        Assert.Equal(files[b], payloads[b]);
        Assert.False(payloads.ContainsKey(orphan));
        // Only the two used binaries count toward the total: one report before any payload, then
        // one after each, giving (0,2), (1,2), (2,2).
        Assert.Equal(new[] { (0, 2), (1, 2), (2, 2) }, steps);

        // A payload the reader already holds is read through but not handed over; a compressed
        // payload goes as Brotli bytes to a reader that takes them.
        var (_, selected) = await RoundTrip(package, Password, (binary, _) => Task.FromResult(binary.BinaryId == a), keepCompressed: true);
        // a is skipped, so only b reaches the sink.
        Assert.Equal(new[] { b }, selected.Keys);
        // Decompressing the kept bytes proves they are a Brotli stream of b's original content.
        var plain = new MemoryStream(); new BrotliStream(new MemoryStream(selected[b]), CompressionMode.Decompress).CopyTo(plain);
        Assert.True(selected[b].Length < files[b].Length);
        Assert.Equal(files[b], plain.ToArray());
    }

    [Fact]
    public async Task BackupPackageRefusesWrongPasswordTruncationAlterationAndShortPassword()
    {
        Guid a = Guid.NewGuid();
        var files = new Dictionary<Guid, byte[]> { [a] = RandomNumberGenerator.GetBytes(150_000) };
        var package = await Backup(Dataset(null, null, (a, files[a])), files);
        // Flips one bit 100 bytes before the end, leaving the length intact so that only the
        // integrity check can catch it.
        var altered = package.ToArray(); altered[^100] ^= 1;

        // Each case must raise SyncPackageException: a wrong password, 20 bytes cut off, the
        // flipped bit, and a password too short to write with.
        await Assert.ThrowsAsync<SyncPackageException>(() => RoundTrip(package, "wrong horse battery"));
        await Assert.ThrowsAsync<SyncPackageException>(() => RoundTrip(package[..^20], Password));
        await Assert.ThrowsAsync<SyncPackageException>(() => RoundTrip(altered, Password));
        await Assert.ThrowsAsync<SyncPackageException>(() => Backup(Dataset(), files, "short"));
    }

    [Fact]
    public void ThreeWayMergesBothSidesReportsConflictAndAppliesResolution()
    {
        Guid x = Guid.NewGuid(), y = Guid.NewGuid(), z = Guid.NewGuid();
        var logo = new SyncLibraryLogo("make", "VW", Guid.NewGuid(), "AA", 1, ".png");
        // Only local changes x, only remote changes y's phone, and both sides change z and the
        // logo's size differently.
        var baseline = Dataset([Customer(x, "X"), Customer(y, "Y"), Customer(z, "Z")], [logo]);
        var local = Dataset([Customer(x, "X local"), Customer(y, "Y"), Customer(z, "Z local")], [logo with { Size = 2 }]);
        var remote = Dataset([Customer(x, "X"), Customer(y, "Y", "2"), Customer(z, "Z remote")], [logo with { Size = 3 }]);

        var merged = SyncMerge.ThreeWay(baseline, local, remote);
        // A change on one side only is taken as it is: x keeps the local name and y the remote
        // phone "2".
        Assert.Equal("X local", merged.Dataset.Customers.Single(c => c.CustomerId == x).DisplayName);
        Assert.Equal("2", merged.Dataset.Customers.Single(c => c.CustomerId == y).Phone);
        // Only the entities edited on both sides become conflicts, one Customer and one
        // LibraryLogo.
        Assert.Equal(new[] { "Customer", "LibraryLogo" }, merged.Conflicts.Select(c => c.EntityType).Order());
        Assert.Equal(z, merged.Conflicts.Single(c => c.EntityType == "Customer").EntityId);

        // A resolution given for each conflict's EntityId, the logo's derived from its text key.
        var resolutions = merged.Conflicts.ToDictionary(c => new SyncEntityKey(c.EntityType, c.EntityId.ToString()), _ => SyncConflictResolution.UseRemote);
        // Passing a resolution for every conflict lets the merge succeed and take the remote
        // values, "Z remote" and size 3.
        var resolved = SyncMerge.ThreeWay(baseline, local, remote, resolutions);
        Assert.True(resolved.Succeeded);
        Assert.Equal("Z remote", resolved.Dataset.Customers.Single(c => c.CustomerId == z).DisplayName);
        Assert.Equal(3, resolved.Dataset.LibraryLogos.Single().Size);
    }
}
