/*
 * Database side of an import, run on the session's shared connection and transaction: it finds
 * stored binaries by SHA-256, checks an import request against existing rows, then inserts binary,
 * provenance, firmware, variant, solution, relationship, lineage and bundle-file rows.
 * ValidateRequestAsync stops at the first failed check by throwing OperationFailure, so callers
 * learn of conflicts before any insert. FindAsync lets a caller reuse an existing binary and pass
 * isNew false to the save methods. The static helpers normalize labels, versions and configuration
 * values into comparable forms.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using DORSANOR.Application;
using DORSANOR.Domain;
using Microsoft.Data.Sqlite;

namespace DORSANOR.Infrastructure;

public sealed partial class SqliteMetadataRepository : IMetadataRepository, IFirmwareDatabaseStore
{
    private sealed partial class ImportSession : IImportSession, IAsyncDisposable
    {
        /// <summary>
        /// Returns the first BinaryObjects row whose hash matches, or null when none does;
        /// ReadBinary reads the columns in the order selected here.
        /// </summary>
        public async Task<BinaryObject?> FindAsync(string hash, CancellationToken ct)
        {
            using var command = connection.CreateCommand();
            // Microsoft.Data.Sqlite rejects a command on a connection with an open transaction
            // unless that transaction is assigned, and the assignment also lets the query see rows
            // this session has written but not yet committed.
            command.Transaction = transaction;
            command.CommandText = "SELECT BinaryId,Sha256,Size,StorageKey,CreatedAt FROM BinaryObjects WHERE Sha256=$hash";
            command.Parameters.AddWithValue("$hash", hash);
            using var reader = await command.ExecuteReaderAsync(ct);
            return await reader.ReadAsync(ct) ? ReadBinary(reader) : null;
        }

        /// <summary>
        /// Runs each applicable check in a fixed order, reusing one command object, and throws on
        /// the first that fails; returning normally means the request fits the current database
        /// state.
        /// </summary>
        public async Task ValidateRequestAsync(ImportRequest request, CancellationToken ct)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                SELECT f.UserMetadata,v.State FROM FirmwareVariants v
                JOIN FirmwareRecords f ON f.FirmwareId=v.FirmwareId JOIN BinaryObjects b ON b.BinaryId=v.BinaryId
                WHERE b.Sha256=$hash AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=v.VariantId)
                """;
            command.Parameters.AddWithValue("$hash", request.Expected.Sha256);
            // Every non-archived variant already holding this hash must carry equal metadata and
            // the same state, unless the request accepts separate metadata, in which case rows are
            // read but not compared.
            using (var reader = await command.ExecuteReaderAsync(ct))
                while (await reader.ReadAsync(ct))
                {
                    if (request.AcceptSeparateMetadata) continue;
                    // Metadata is stored as JSON by SaveAsync, so it is deserialized here before
                    // comparing.
                    var metadata = JsonSerializer.Deserialize<UserMetadata>(reader.GetString(0))!;
                    if (metadata != request.Metadata || reader.GetInt32(1) != (int)request.State)
                        throw new OperationFailure(ErrorCode.MetadataConflict);
                }
            // The variant to reactivate must exist, be archived and point at the same hash, so the
            // count must be exactly 1.
            if (request.ReactivateVariantId is { } reactivateId)
            {
                // Parameters are cleared because the command is reused and bindings from the
                // previous query would otherwise remain.
                command.Parameters.Clear();
                command.Parameters.AddWithValue("$variant", reactivateId.ToString());
                command.Parameters.AddWithValue("$hash", request.Expected.Sha256);
                command.CommandText = "SELECT COUNT(*) FROM FirmwareVariants v JOIN BinaryObjects b ON b.BinaryId=v.BinaryId JOIN ArchivedFirmwareVariants a ON a.VariantId=v.VariantId WHERE v.VariantId=$variant AND b.Sha256=$hash";
                if (Convert.ToInt32(await command.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) != 1)
                    throw new OperationFailure(ErrorCode.ArtifactUnavailable);
            }
            // A parent link is allowed only for a Modified import whose parent variant has stored
            // state 1 and a different hash; importing bytes identical to the parent fails.
            if (request.ParentOriginalId is { } parentId)
            {
                command.Parameters.Clear();
                command.Parameters.AddWithValue("$id", parentId.ToString());
                command.CommandText = "SELECT b.Sha256 FROM FirmwareVariants v JOIN BinaryObjects b ON b.BinaryId=v.BinaryId WHERE v.VariantId=$id AND v.State=1";
                // ExecuteScalarAsync yields null when no row matches, which the next check treats
                // as a missing parent.
                var parentHash = await command.ExecuteScalarAsync(ct) as string;
                if (request.State != FirmwareState.Modified || parentHash is null || parentHash == request.Expected.Sha256)
                    throw new OperationFailure(ErrorCode.ArtifactUnavailable);
            }
            if (request.CustomerVehicleId is { } vehicleId)
            {
                command.Parameters.Clear();
                command.Parameters.AddWithValue("$id", vehicleId.ToString());
                command.CommandText = "SELECT 1 FROM CustomerVehicles WHERE VehicleId=$id";
                // Only existence matters; a null scalar means no vehicle has that id.
                if (await command.ExecuteScalarAsync(ct) is null)
                    throw new OperationFailure(ErrorCode.ArtifactUnavailable);
            }
            // The same-software target must be live and must hold different bytes from the
            // incoming file.
            if (request.SameSoftwareVariantId is { } sameId)
            {
                command.Parameters.Clear();
                command.Parameters.AddWithValue("$id", sameId.ToString());
                command.Parameters.AddWithValue("$hash", request.Expected.Sha256);
                command.CommandText = "SELECT COUNT(*) FROM FirmwareVariants v JOIN BinaryObjects b ON b.BinaryId=v.BinaryId WHERE v.VariantId=$id AND b.Sha256<>$hash AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=v.VariantId)";
                if (Convert.ToInt32(await command.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) != 1)
                    throw new OperationFailure(ErrorCode.ArtifactUnavailable);
            }
            if (request.RelatedFirmwareVariantId is { } relatedId)
            {
                command.Parameters.Clear();
                command.Parameters.AddWithValue("$id", relatedId.ToString());
                command.Parameters.AddWithValue("$current", request.ReactivateVariantId?.ToString() ?? "");
                // The related variant must be live and must not be the variant being reactivated
                // by this same request.
                command.CommandText = "SELECT COUNT(*) FROM FirmwareVariants v WHERE v.VariantId=$id AND v.VariantId<>$current AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=v.VariantId)";
                if (Convert.ToInt32(await command.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) != 1)
                    throw new OperationFailure(ErrorCode.ArtifactUnavailable);
            }
        }

        /// <summary>
        /// Compares the four identity fields after trimming and ignoring case, so " ab1 " matches
        /// "AB1"; two nulls match, but null and an empty string do not.
        /// </summary>
        private static bool SameOriginalIdentity(UserMetadata left, UserMetadata right)
            => Same(left.Hw, right.Hw) && Same(left.Sw, right.Sw) && Same(left.SoftwareVersion, right.SoftwareVersion) && Same(left.CalibrationId, right.CalibrationId);
        private static bool Same(string? left, string? right)
            => string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Accepts "OV" in any case followed by digits only, with a value above zero: "ov12"
        /// passes, while "OV0", "OV", "OV-3", "OV 3" and numbers too large for an int fail.
        /// </summary>
        internal static bool IsOriginalAutomaticLabel(string value)
            => !string.IsNullOrWhiteSpace(value) && value.Length > 2 && value.StartsWith("OV", StringComparison.OrdinalIgnoreCase)
               && int.TryParse(value.AsSpan(2), NumberStyles.None, CultureInfo.InvariantCulture, out var number) && number > 0;
        /// <summary>
        /// Builds an order-independent key: values are trimmed, blanks dropped, case-insensitive
        /// duplicates removed, sorted, uppercased and joined with U+001F. For [" b", "A", "a", ""]
        /// the result is "A", U+001F, "B".
        /// </summary>
        internal static string ConfigurationKey(IEnumerable<string> values)
            => string.Join('\u001F', values.Select(x => x.Trim()).Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.ToUpperInvariant()));
        /// <summary>
        /// Returns the number after a leading V or v, or 0 when the text is not that form: "V3"
        /// gives 3, while "V0", "V", "V+2" and overflowing digits give 0.
        /// </summary>
        internal static int ParseAutomaticVersion(string value)
            => value.Length > 1 && (value[0] is 'V' or 'v')
               && int.TryParse(value.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var number) && number > 0
                ? number : 0;

        /// <summary>
        /// Writes the links a validated request asked for; FirmwareRelationships rows store the new
        /// variant first, then the other variant, then a kind value: 0 here for a parent and 2 for
        /// same software.
        /// </summary>
        public async Task SaveLinksAsync(Guid variantId, Guid provenanceId, ImportRequest request, CancellationToken ct)
        {
            await SaveFirmwareDatabaseIdentityAsync(variantId, request.FirmwareDatabaseLogicalVariantId, ct);
            if (request.ParentOriginalId is { } parent)
                await Execute("INSERT INTO FirmwareRelationships VALUES($id,$child,$parent,0)", ct,
                    ("$id", Guid.NewGuid().ToString()), ("$child", variantId.ToString()), ("$parent", parent.ToString()));
            if (request.SameSoftwareVariantId is { } sameVariantId)
            {
                // The id is kept so the annotation row inserted next refers to the same
                // relationship.
                var relationshipId = Guid.NewGuid().ToString();
                await Execute("INSERT INTO FirmwareRelationships VALUES($id,$child,$related,2)", ct,
                    ("$id", relationshipId),
                    ("$child", variantId.ToString()),
                    ("$related", sameVariantId.ToString()));
                await Execute("INSERT INTO FirmwareRelationshipAnnotations VALUES($id,0,'')", ct,
                    ("$id", relationshipId));
            }
            if (request.RelatedFirmwareVariantId is { } related)
                await SaveRelatedIfMissingAsync(variantId, related, ct);
            // The association records the provenance id rather than the variant id, with a UTC
            // round-trip timestamp.
            if (request.CustomerVehicleId is { } vehicle)
                await Execute("INSERT INTO CustomerFirmwareAssociations VALUES($vehicle,$provenance,$created)", ct,
                    ("$vehicle", vehicle.ToString()), ("$provenance", provenanceId.ToString()), ("$created", DateTimeOffset.UtcNow.ToString("O")));
        }

        /// <summary>
        /// Stores the output as the first variant and the source as the second, with kind value 1.
        /// </summary>
        public Task SaveDerivedRelationshipAsync(Guid outputVariantId, Guid sourceVariantId, CancellationToken ct)
            => Execute("INSERT INTO FirmwareRelationships VALUES($id,$output,$source,1)", ct,
                ("$id", Guid.NewGuid().ToString()), ("$output", outputVariantId.ToString()), ("$source", sourceVariantId.ToString()));

        /// <summary>
        /// A missing target variant is stored as SQL NULL, and both enums are stored as their
        /// integer values.
        /// </summary>
        public Task SaveGeneratedLineageAsync(GeneratedSolutionLineage lineage, CancellationToken ct)
            => Execute("""
                INSERT INTO GeneratedSolutionLineage(LineageId,OutputVariantId,TargetVariantId,SourceArtifactId,SourceSolutionId,Readiness,EvidenceStatus,AnalyzerVersion,CreatedAt)
                VALUES($id,$output,$target,$artifact,$solution,$readiness,$evidence,$analyzer,$created)
                """, ct,
                ("$id", lineage.LineageId.ToString()),
                ("$output", lineage.OutputVariantId.ToString()),
                ("$target", lineage.TargetVariantId?.ToString() ?? (object?)DBNull.Value),
                ("$artifact", lineage.SourceArtifactId.ToString()),
                ("$solution", lineage.SourceSolutionId.ToString()),
                ("$readiness", (int)lineage.Readiness),
                ("$evidence", (int)lineage.EvidenceStatus),
                ("$analyzer", lineage.AnalyzerVersion),
                ("$created", lineage.CreatedAt.ToString("O")));

        /// <summary>
        /// Inserts the binary only when isNew is set, so a binary found by FindAsync is shared
        /// rather than duplicated, then the provenance, firmware, variant and solution rows that
        /// refer to it by id.
        /// </summary>
        public async Task SaveAsync(BinaryObject binary, bool isNew, ProvenanceRecord provenance, FirmwareRecord firmware, FirmwareVariant variant,
            IReadOnlyList<SolutionVariant> solutions, CancellationToken ct)
        {
            if (isNew) await Execute("INSERT INTO BinaryObjects VALUES($id,$hash,$size,$key,$created)", ct,
                ("$id", binary.BinaryId.ToString()), ("$hash", binary.Sha256), ("$size", binary.Size), ("$key", binary.StorageKey), ("$created", binary.CreatedAt.ToString("O")));
            await Execute("INSERT INTO ProvenanceRecords VALUES($id,$binary,$filename,$source,$observed,$imported,$note)", ct,
                ("$id", provenance.ProvenanceId.ToString()), ("$binary", binary.BinaryId.ToString()), ("$filename", provenance.OriginalFilename),
                ("$source", provenance.Source), ("$observed", provenance.ObservedAt.ToString("O")), ("$imported", provenance.ImportedAt.ToString("O")), ("$note", provenance.Note));
            await Execute("INSERT INTO FirmwareRecords VALUES($id,$metadata)", ct,
                ("$id", firmware.FirmwareId.ToString()), ("$metadata", JsonSerializer.Serialize(firmware.UserMetadata)));
            // Sync recipients are stored as JSON, or NULL when the list is null, so an empty list
            // and no list stay distinct.
            await Execute("INSERT INTO FirmwareVariants(VariantId,FirmwareId,BinaryId,State,Label,ProvenanceId,PracticallyVerified,SyncEnabled,SyncRecipients,SyncOwnerDeviceId) VALUES($id,$firmware,$binary,$state,$label,$provenance,$verified,$syncEnabled,$syncRecipients,$syncOwner)", ct,
                ("$id", variant.VariantId.ToString()), ("$firmware", firmware.FirmwareId.ToString()), ("$binary", binary.BinaryId.ToString()),
                ("$state", (int)variant.State), ("$label", variant.Label), ("$provenance", provenance.ProvenanceId.ToString()), ("$verified", variant.PracticallyVerified ? 1 : 0),
                ("$syncEnabled", variant.SyncEnabled ? 1 : 0),
                ("$syncRecipients", variant.SyncRecipientDeviceIds is null ? (object)DBNull.Value : JsonSerializer.Serialize(variant.SyncRecipientDeviceIds)),
                ("$syncOwner", variant.SyncOwnerDeviceId ?? (object)DBNull.Value));
            // Each solution's SortOrder is its index in the list, which keeps the caller's order.
            for (var position = 0; position < solutions.Count; position++)
            {
                var solution = solutions[position];
                await Execute("INSERT INTO SolutionVariants(SolutionId,VariantId,ModificationName,SortOrder) VALUES($id,$variant,$name,$position)", ct,
                    ("$id", solution.SolutionId.ToString()), ("$variant", variant.VariantId.ToString()), ("$name", solution.ModificationName), ("$position", position));
            }
        }

        /// <summary>
        /// Writes binary and provenance rows like SaveAsync, then attaches the file to its owner
        /// variant without creating a firmware record.
        /// </summary>
        public async Task SaveBundleFileAsync(FirmwareBundleFile component, BinaryObject binary, bool isNew, ProvenanceRecord provenance, CancellationToken ct)
        {
            if (isNew) await Execute("INSERT INTO BinaryObjects VALUES($id,$hash,$size,$key,$created)", ct,
                ("$id", binary.BinaryId.ToString()), ("$hash", binary.Sha256), ("$size", binary.Size), ("$key", binary.StorageKey), ("$created", binary.CreatedAt.ToString("O")));
            await Execute("INSERT INTO ProvenanceRecords VALUES($id,$binary,$filename,$source,$observed,$imported,$note)", ct,
                ("$id", provenance.ProvenanceId.ToString()), ("$binary", binary.BinaryId.ToString()), ("$filename", provenance.OriginalFilename),
                ("$source", provenance.Source), ("$observed", provenance.ObservedAt.ToString("O")), ("$imported", provenance.ImportedAt.ToString("O")), ("$note", provenance.Note));
            // MAX without GROUP BY still returns one row when the owner has no files, so COALESCE
            // falls back to the component's own SortOrder; with existing orders 0, 1 and 4 the new
            // file gets 5.
            await Execute("""
                INSERT INTO FirmwareBundleFiles(ComponentId,OwnerVariantId,BinaryId,ProvenanceId,Role,SortOrder)
                SELECT $component,$owner,$binary,$provenance,$role,COALESCE(MAX(SortOrder)+1,$position)
                FROM FirmwareBundleFiles WHERE OwnerVariantId=$owner
                """, ct, ("$component", component.ComponentId.ToString()), ("$owner", component.OwnerVariantId.ToString()),
                ("$binary", binary.BinaryId.ToString()), ("$provenance", provenance.ProvenanceId.ToString()), ("$role", component.Role),
                ("$position", component.SortOrder));
        }
    }
}
