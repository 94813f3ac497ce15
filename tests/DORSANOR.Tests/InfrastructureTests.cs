using DORSANOR.Application;
using DORSANOR.Domain;
using DORSANOR.Infrastructure;
using DORSANOR.Sync;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DORSANOR.Tests;

/// <summary>
/// The metadata schema, the keys of the firmware database catalogue and export selections, each
/// case under its own temporary AppPaths root.
/// </summary>
public sealed class InfrastructureTests : IDisposable
{
    private readonly AppPaths paths = new(Path.Combine(Path.GetTempPath(), "dorsanor-infrastructure-" + Guid.NewGuid().ToString("N")));
    private readonly SqliteMetadataRepository repository;

    public InfrastructureTests()
    {
        paths.Initialize();
        repository = new SqliteMetadataRepository(paths, new JsonAuditLog(paths));
    }

    public void Dispose() => Directory.Delete(paths.Root, true);

    private long UserVersion(long? set = null)
    {
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = paths.Database, Pooling = false }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = set is null ? "PRAGMA user_version" : $"PRAGMA user_version={set}";
        return Convert.ToInt64(command.ExecuteScalar() ?? set);
    }

    [Fact]
    public async Task InitializeBuildsTheSchemaOnceAndRefusesANewerOne()
    {
        await repository.InitializeAsync();
        // A second start finds the current version and migrates nothing again.
        await repository.InitializeAsync();
        Assert.Equal(15, UserVersion());
        Assert.Empty(await repository.ListAsync());

        UserVersion(16);
        var failure = await Assert.ThrowsAsync<OperationFailure>(() => repository.InitializeAsync());
        Assert.Equal(ErrorCode.Integrity, failure.Code);
    }

    private async Task<(int Added, int Existing, int Updated)> ImportAsync(FirmwareDatabaseVariant variant)
    {
        var result = await repository.ImportAsync([variant]);
        return (result.Added, result.AlreadyPresent, result.Updated);
    }

    [Fact]
    public async Task CatalogueEntriesAreKeyedByTheirIdentityElseByTheirContent()
    {
        await repository.InitializeAsync();
        var sha = new string('A', 64);
        var entry = new FirmwareDatabaseVariant(sha.ToLowerInvariant(), new UserMetadata(Hw: "1"), FirmwareState.Modified, " Stage ", ["egr", "Stage1"], "source", DateTimeOffset.UnixEpoch, "note");

        Assert.Equal((1, 0, 0), await ImportAsync(entry));
        Assert.Equal((0, 1, 0), await ImportAsync(entry));
        // Without an identity the key is the content: label case and spacing, the order and case of
        // the modification names do not change it, so this entry updates the one stored.
        Assert.Equal((0, 0, 1), await ImportAsync(entry with { VariantLabel = "stage", ModificationNames = ["STAGE1", "EGR", " "], Note = "changed" }));
        // An identity arriving for the same content takes over the row stored under the content key.
        var identity = new string('b', 64);
        Assert.Equal((0, 0, 1), await ImportAsync(entry with { LogicalVariantId = identity }));
        // Under its identity an entry stays the same entry whatever its content.
        Assert.Equal((0, 0, 1), await ImportAsync(entry with { LogicalVariantId = identity, VariantLabel = "Other" }));

        var stored = Assert.Single(await repository.FindAsync(sha));
        Assert.Equal(identity.ToUpperInvariant(), stored.LogicalVariantId);
        Assert.Equal("Other", stored.VariantLabel);
    }

    [Fact]
    public void ExportSelectionKeepsWhatItsDateCriterionPutsInItsRange()
    {
        var day = new DateTimeOffset(2026, 1, 10, 0, 0, 0, TimeSpan.Zero);
        SyncVariant Variant() => new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), FirmwareState.Original, "");
        var (early, late) = (Variant(), Variant());
        // Added: the binary's date. Last changed: the date of the variant's current provenance.
        var dataset = new SyncDataset("device", 0, day,
            [new(early.BinaryId, new string('A', 64), 1, day.AddDays(-5)), new(late.BinaryId, new string('B', 64), 1, day)],
            [new(early.ProvenanceId, early.BinaryId, "early.bin", "", day, day, ""), new(late.ProvenanceId, late.BinaryId, "late.bin", "", day, day.AddDays(1), "")],
            [new(early.FirmwareId, new UserMetadata()), new(late.FirmwareId, new UserMetadata())],
            [early, late], [], [new(Guid.NewGuid(), late.VariantId, early.VariantId, RelationshipKind.ParentOriginal)],
            [new Customer(Guid.NewGuid(), "Customer", "", "", day, day)], [], [], []);

        // The range is half-open: what changed on its first day is in, what changed on the day it
        // ends is out, and so is the link that has only one end left.
        var changedOnDay = DataExportSelectionFilter.Apply(dataset, new(day, day.AddDays(1), DataExportDateCriterion.LastChanged, true, false, true));
        Assert.Equal(early, Assert.Single(changedOnDay.Variants));
        Assert.Equal(early.BinaryId, Assert.Single(changedOnDay.Binaries).BinaryId);
        Assert.Empty(changedOnDay.Relationships);
        Assert.Single(changedOnDay.Customers);
        // The same firmware by the date it was added; customers only when asked for.
        var addedBefore = new DataExportSelection(day.AddDays(-5), day, DataExportDateCriterion.Added, true, true);
        Assert.Equal(new DataExportPreview(1, 0), DataExportSelectionFilter.Preview(dataset, addedBefore));
        Assert.Equal(early, Assert.Single(DataExportSelectionFilter.Apply(dataset, addedBefore).Variants));

        Assert.Same(dataset, DataExportSelectionFilter.Apply(dataset, DataExportSelection.FullBackup));
        var empty = Assert.Throws<OperationFailure>(() => DataExportSelectionFilter.Validate(new(day, day, DataExportDateCriterion.Added, true, true)));
        Assert.Equal(ErrorCode.Validation, empty.Code);
    }
}
