/*
 * Defines the contracts for looking up, exporting, importing and deleting firmware variant records
 * keyed by SHA-256, plus the record and import counters they pass around. The service interface
 * takes destination or source strings, while the store interface works on in-memory lists of
 * variants. Both resolve a reference to an active variant's Guid, or null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using DORSANOR.Domain;

namespace DORSANOR.Application;

public sealed record FirmwareDatabaseVariant(
    string Sha256,
    UserMetadata Metadata,
    FirmwareState State,
    string VariantLabel,
    IReadOnlyList<string> ModificationNames,
    string Source,
    DateTimeOffset ObservedAt,
    string Note,
    string OriginalFilename = "",
    FirmwareDatabaseReference? ParentOriginal = null,
    FirmwareDatabaseReference? SameSoftware = null,
    string LogicalVariantId = "")
{
    /// <summary>
    /// Both timestamps are left out of JSON and start equal to ObservedAt unless set through init,
    /// so a deserialized variant reports the same added and updated time.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset AddedAt { get; init; } = ObservedAt;
    [JsonIgnore]
    public DateTimeOffset UpdatedAt { get; init; } = ObservedAt;
}

/// <summary>
/// Updated defaults to 0, and the two Source counts are init-only and stay 0 unless a caller sets
/// them.
/// </summary>
public sealed record FirmwareDatabaseImportResult(int Added, int AlreadyPresent, int Updated = 0)
{
    public int SourceAdded { get; init; }
    public int SourceAlreadyPresent { get; init; }
}

public interface IFirmwareDatabaseStore
{
    Task<IReadOnlyList<FirmwareDatabaseVariant>> ExportAllAsync(CancellationToken ct = default);
    Task<IReadOnlyList<FirmwareDatabaseVariant>> FindAsync(string sha256, CancellationToken ct = default);
    Task<FirmwareDatabaseImportResult> ImportAsync(IReadOnlyList<FirmwareDatabaseVariant> variants, CancellationToken ct = default);
    Task<Guid?> ResolveActiveVariantAsync(FirmwareDatabaseReference reference, CancellationToken ct = default);
    /// <summary>
    /// Implementers that don't override this delete nothing and return false.
    /// </summary>
    Task<bool> DeleteVariantAsync(FirmwareDatabaseReference reference, CancellationToken ct = default) => Task.FromResult(false);
}

public interface IFirmwareDatabaseService
{
    Task<int> ExportAsync(string destination, CancellationToken ct = default);
    Task<FirmwareDatabaseImportResult> ImportAsync(string source, CancellationToken ct = default);
    Task<IReadOnlyList<FirmwareDatabaseVariant>> FindAsync(string sha256, CancellationToken ct = default);
    Task<Guid?> ResolveActiveVariantAsync(FirmwareDatabaseReference reference, CancellationToken ct = default);
    /// <summary>
    /// The default preview reports zero for all five counts.
    /// </summary>
    Task<DataExportPreview> PreviewExportAsync(DataExportSelection selection, CancellationToken ct = default) => Task.FromResult(new DataExportPreview(0, 0, 0, 0, 0));
    /// <summary>
    /// The default ignores the selection and falls back to the two-argument ExportAsync.
    /// </summary>
    Task<int> ExportAsync(string destination, DataExportSelection selection, CancellationToken ct = default) => ExportAsync(destination, ct);
    Task<bool> DeleteVariantAsync(FirmwareDatabaseReference reference, CancellationToken ct = default) => Task.FromResult(false);
}
