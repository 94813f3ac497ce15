/*
 * Holds the records a backup import reports: a preview of what the backup would add, update or
 * conflict on, the counts of changes actually applied, and a result joining the two.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using DORSANOR.Application;
using DORSANOR.Domain;

namespace DORSANOR.Sync;

/// <summary>
/// DuplicateItems swaps a null ExactDuplicateItems for an empty array, so readers of it never get
/// null; the trailing counts default to zero when omitted.
/// </summary>
public sealed record BackupPreview(int NewFirmware, int ExactDuplicates, int NewCustomers, int UpdatedCustomers, int NewVehicles, int Comments, int NewLinks, IReadOnlyList<SyncConflict> Conflicts, IReadOnlyList<BackupExactDuplicate>? ExactDuplicateItems = null, int UnchangedCustomers = 0, int CustomerConflicts = 0, int VehicleConflicts = 0, int CustomerPhotos = 0) { public IReadOnlyList<BackupExactDuplicate> DuplicateItems { get; } = ExactDuplicateItems ?? Array.Empty<BackupExactDuplicate>(); }
/// <summary>
/// The firmware and relationship counts default to zero unless a caller supplies them.
/// </summary>
public sealed record BackupAppliedCounts(int CustomersAdded, int CustomersUpdated, int CustomersSkipped, int CustomerConflicts, int VehiclesAdded, int VehiclesUpdated, int VehiclesSkipped, int VehicleConflicts, int PhotosApplied, int CommentsAdded, int LinksAdded, int FirmwareImported = 0, int MatchingRecordsProcessed = 0, int FirmwareMergedOrUpdated = 0, int FirmwareSkipped = 0, int SeparateLogicalRecordsCreated = 0, int RelationshipsAddedOrRestored = 0);
/// <summary>
/// Counts defaults to null, so a result built with only the preview and flag carries no applied
/// counts.
/// </summary>
public sealed record BackupImportResult(BackupPreview Preview, bool Applied, BackupAppliedCounts? Counts = null);
