/*
 * Records for a data export: what to include and over which dates, a count preview, storage usage,
 * and a firmware reference by hash and variant key.
 */
namespace DORSANOR.Application;

public sealed record StorageInformation(long DataUsed, long FreeDiskSpace);

public sealed record DataExportSelection(
    DateTimeOffset? FromInclusive,
    DateTimeOffset? ToExclusive,
    DataExportDateCriterion DateCriterion,
    bool IncludeFirmware,
    bool IncludeProjects,
    bool IncludeCustomers = false)
{
    /// <summary>
    /// Both presets leave the date range unbounded and differ only in IncludeCustomers.
    /// </summary>
    public static DataExportSelection FullBackup { get; } = new(null, null, DataExportDateCriterion.Added, true, true, true);
    public static DataExportSelection FullFirmwareDatabase { get; } = new(null, null, DataExportDateCriterion.Added, true, true, false);
}

public sealed record DataExportPreview(int Firmware, int Projects, int Customers = 0, int Vehicles = 0, int Comments = 0);

public sealed record FirmwareDatabaseReference(string Sha256, string VariantKey);
