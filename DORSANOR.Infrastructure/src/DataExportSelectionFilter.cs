using DORSANOR.Application;
using DORSANOR.Sync;

namespace DORSANOR.Infrastructure;

/// <summary>
/// Applies a DataExportSelection to exported data. An entry is in range when the date its criterion
/// names (added, or last changed) lies in the half-open range [FromInclusive, ToExclusive). A firmware
/// variant counts as added when its binary was stored and as changed when its current provenance was
/// written, as the firmware database dates it.
/// </summary>
internal static class DataExportSelectionFilter
{
    /// <summary>
    /// An unknown criterion, or a range that ends at or before its start, fails validation.
    /// </summary>
    public static void Validate(DataExportSelection selection)
    {
        if (!Enum.IsDefined(selection.DateCriterion) || selection.FromInclusive >= selection.ToExclusive) throw new OperationFailure(ErrorCode.Validation);
    }

    public static bool Match(DataExportSelection selection, DateTimeOffset added, DateTimeOffset updated)
    {
        var date = selection.DateCriterion == DataExportDateCriterion.LastChanged ? updated : added;
        return (selection.FromInclusive is null || date >= selection.FromInclusive) && (selection.ToExclusive is null || date < selection.ToExclusive);
    }

    /// <summary>
    /// Counts what Apply would keep.
    /// </summary>
    public static DataExportPreview Preview(SyncDataset dataset, DataExportSelection selection)
    {
        var selected = Apply(dataset, selection);
        return new DataExportPreview(selected.Variants.Count, selected.SourceArtifacts.Count, selected.Customers.Count, selected.Vehicles.Count, selected.Comments.Count);
    }

    /// <summary>
    /// Keeps the variants, projects and customers in range, each with what belongs to it, through
    /// SelectiveSyncDataset. Vehicles and comments follow their customer, and a customer's link to
    /// firmware stays only when both ends are kept. A selection that leaves nothing out returns the
    /// dataset as it is, so a full backup keeps every row.
    /// </summary>
    public static SyncDataset Apply(SyncDataset dataset, DataExportSelection selection)
    {
        Validate(selection);
        if (selection.FromInclusive is null && selection.ToExclusive is null && selection.IncludeFirmware && selection.IncludeProjects && selection.IncludeCustomers) return dataset;
        var added = dataset.Binaries.ToDictionary(x => x.BinaryId, x => x.CreatedAt);
        var changed = dataset.Provenance.ToDictionary(x => x.ProvenanceId, x => x.ImportedAt);
        HashSet<Guid> variantIds = selection.IncludeFirmware ? dataset.Variants.Where(x => Match(selection, added[x.BinaryId], changed[x.ProvenanceId])).Select(x => x.VariantId).ToHashSet() : [];
        HashSet<Guid> artifactIds = selection.IncludeProjects ? dataset.SourceArtifacts.Where(x => Match(selection, x.CreatedAt, x.UpdatedAt)).Select(x => x.SourceArtifactId).ToHashSet() : [];
        HashSet<Guid> customerIds = selection.IncludeCustomers ? dataset.Customers.Where(x => Match(selection, x.CreatedAt, x.UpdatedAt)).Select(x => x.CustomerId).ToHashSet() : [];
        var selected = SelectiveSyncDataset.Select(dataset, variantIds, artifactIds, preserveCrossLinks: false);
        var vehicles = dataset.Vehicles.Where(x => customerIds.Contains(x.CustomerId)).ToArray();
        var vehicleIds = vehicles.Select(x => x.VehicleId).ToHashSet();
        return selected with
        {
            Customers = dataset.Customers.Where(x => customerIds.Contains(x.CustomerId)).ToArray(),
            Vehicles = vehicles,
            Comments = dataset.Comments.Where(x => customerIds.Contains(x.CustomerId)).ToArray(),
            Associations = selected.Associations.Where(x => vehicleIds.Contains(x.VehicleId)).ToArray()
        };
    }
}
