/*
 * Lists library entries from SQLite by filling one query template, where each placeholder token
 * becomes either a real filter or the literal 1. C# scalar functions are registered on the
 * connection for case-insensitive and normalized comparisons. SQL narrows rows by at most one
 * search word, and each row read is then checked in memory against the full search text. A second
 * pass adds automatic version labels and exact-duplicate flags, using keys gathered while reading.
 * The connection belongs to this call and is disposed in finally, so the registered functions last
 * only as long as the call.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using DORSANOR.Application;
using DORSANOR.Domain;
using Microsoft.Data.Sqlite;

namespace DORSANOR.Infrastructure;

public sealed partial class SqliteMetadataRepository
{
    /// <summary>
    /// Every supplied filter is combined with AND; a null or empty filter argument adds no
    /// restriction. deletedOnly returns archived variants only, and otherwise only non-archived
    /// ones. When contextHash is set, the candidate graph replaces the plain variantIds filter.
    /// Results are sorted by import time, newest first, then by variant id.
    /// </summary>
    private async Task<IReadOnlyList<LibraryEntry>> ListCoreAsync(string search, FirmwareState? state,
        bool deletedOnly, string? sha256, CancellationToken ct,
        LibraryFolderPath? folder = null, string? contextHash = null,
        IReadOnlyCollection<Guid>? variantIds = null, IReadOnlyCollection<string>? provenanceIds = null,
        (string Hw, string Sw, Guid? ExcludedVariantId)? hardwareSoftware = null)
    {
        var connection = Open(sha256 is null);
        try
        {
            using var schema = connection.CreateCommand();
            // The customer association column and the customer part of the search are emitted only
            // when this table exists, so the query still runs on a schema without it.
            schema.CommandText = "SELECT COUNT(*) FROM sqlite_schema WHERE type='table' AND name='CustomerFirmwareAssociations'";
            var includesAssociations = Convert.ToInt32(await schema.ExecuteScalarAsync(ct),
                CultureInfo.InvariantCulture) == 1;
            using var command = connection.CreateCommand();
            if (hardwareSoftware is not null)
            {
                // An empty requested identifier matches any stored value, null included. Otherwise
                // the stored value is trimmed and compared case-insensitively, so " ab1 " matches
                // "AB1" and a missing value matches nothing. $excluded is the empty string when no
                // variant is excluded.
                connection.CreateFunction("dorsanor_identifier_matches",
                    (string? value, string requested) => requested.Length == 0 ||
                        string.Equals(value?.Trim(), requested, StringComparison.OrdinalIgnoreCase), isDeterministic: true);
                command.Parameters.AddWithValue("$hw", hardwareSoftware.Value.Hw);
                command.Parameters.AddWithValue("$sw", hardwareSoftware.Value.Sw);
                command.Parameters.AddWithValue("$excluded", hardwareSoftware.Value.ExcludedVariantId?.ToString() ?? "");
            }
            var query = search.Trim();
            // SQL can prefilter on one word only: the longest word of three or more ASCII letters,
            // digits or underscores. For "golf 2.0 tdi_x", "2.0" is dropped because of its dot,
            // and "tdi_x" (5) beats "golf" (4). If no word qualifies, the result is null and only
            // the in-memory match filters.
            var sqliteWord = query.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(word => word.Length >= 3 &&
                               word.All(character => char.IsAsciiLetterOrDigit(character) || character == '_'))
                .MaxBy(word => word.Length);
            // The prefilter refers to the customer tables, so it also needs the association table
            // to exist.
            var extendedSearch = includesAssociations && sqliteWord is not null;
            if (extendedSearch)
            {
                connection.CreateFunction("dorsanor_contains", (string? value, string word) =>
                    value?.Contains(word, StringComparison.OrdinalIgnoreCase) == true, isDeterministic: true);
                command.Parameters.AddWithValue("$query", sqliteWord);
            }
            if (folder is not null)
            {
                // FolderKey runs on both the stored JSON fields and the parameters, so folder
                // matching ignores case and differences in whitespace.
                connection.CreateFunction<string, string>("dorsanor_folder_key", FolderKey, isDeterministic: true);
                command.Parameters.AddWithValue("$group", FolderKey(folder.Group));
                command.Parameters.AddWithValue("$brand", FolderKey(folder.Brand));
                command.Parameters.AddWithValue("$model", FolderKey(folder.Model));
            }
            // Anchor the graph recursively.
            var contextCte = contextHash is null ? "" : """
            WITH RECURSIVE candidate(Kind,Id) AS (
                SELECT 0,v.VariantId FROM BinaryObjects b JOIN FirmwareVariants v ON v.BinaryId=b.BinaryId
                WHERE b.Sha256=$contextHash AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=v.VariantId)
                UNION
                SELECT 0,value FROM json_each($variantIds)
                UNION
                SELECT 1,seed.FirmwareId FROM candidate c JOIN FirmwareVariants seed ON seed.VariantId=c.Id
                WHERE c.Kind=0
                UNION
                SELECT 0,item.VariantId FROM candidate c JOIN FirmwareVariants item ON item.FirmwareId=c.Id
                WHERE c.Kind=1 AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=item.VariantId)
                UNION
                SELECT 0,r.ToVariantId FROM candidate c JOIN FirmwareRelationships r ON r.FromVariantId=c.Id
                WHERE c.Kind=0 AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=r.ToVariantId)
                UNION
                SELECT 0,r.FromVariantId FROM candidate c JOIN FirmwareRelationships r ON r.ToVariantId=c.Id
                WHERE c.Kind=0 AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=r.FromVariantId)
            )
            """;
            // In the candidate CTE, Kind 0 rows are variant ids and Kind 1 rows are firmware ids.
            // It starts from non-archived variants of the context hash plus any given ids. It then
            // adds sibling variants under the same firmware and both ends of any relationship,
            // always skipping archived variants. UNION drops repeated rows, so cycles stop
            // growing. Column 17 is the first Kind 0 relationship target. Column 18 is the first
            // Kind 2 target whose purpose is 0; when no annotation exists, sharing the variant's
            // binary counts as purpose 1. In the prefilter, metadata containing a backslash skips
            // the word check and is left to the in-memory match.
            command.CommandText = contextCte + "\n" + """
            SELECT b.BinaryId,b.Sha256,b.Size,b.StorageKey,b.CreatedAt,
                   f.FirmwareId,f.UserMetadata,v.VariantId,v.State,v.Label,
                   COALESCE((SELECT GROUP_CONCAT(ordered.ModificationName,char(31)) FROM
                     (SELECT ModificationName FROM SolutionVariants WHERE VariantId=v.VariantId ORDER BY SortOrder,ModificationName COLLATE NOCASE) ordered),''),
                   p.ProvenanceId,p.OriginalFilename,p.Source,p.ObservedAt,p.ImportedAt,p.Note,
                   (SELECT r.ToVariantId FROM FirmwareRelationships r WHERE r.FromVariantId=v.VariantId AND r.Kind=0 LIMIT 1),
                   (SELECT r.ToVariantId FROM FirmwareRelationships r
                    JOIN FirmwareVariants target ON target.VariantId=r.ToVariantId
                    LEFT JOIN FirmwareRelationshipAnnotations a ON a.RelationshipId=r.RelationshipId
                    WHERE r.FromVariantId=v.VariantId AND r.Kind=2
                      AND COALESCE(a.Purpose,CASE WHEN target.BinaryId=v.BinaryId THEN 1 ELSE 0 END)=0 LIMIT 1),
                   ASSOCIATIONS_SQL,v.PracticallyVerified,v.SyncEnabled,v.SyncRecipients,v.SyncOwnerDeviceId
            FROM FirmwareVariants v JOIN BinaryObjects b ON b.BinaryId=v.BinaryId
            JOIN FirmwareRecords f ON f.FirmwareId=v.FirmwareId
            JOIN ProvenanceRecords p ON p.ProvenanceId=v.ProvenanceId
            WHERE (($deleted=1 AND EXISTS(SELECT 1 FROM ArchivedFirmwareVariants archived WHERE archived.VariantId=v.VariantId))
                OR ($deleted=0 AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants archived WHERE archived.VariantId=v.VariantId)))
              AND ($state IS NULL OR v.State=$state)
              AND HASH_FILTER_SQL AND FOLDER_FILTER_SQL AND SEARCH_PREFILTER_SQL AND VARIANT_FILTER_SQL AND PROVENANCE_FILTER_SQL AND IDENTIFIER_FILTER_SQL
            ORDER BY p.ImportedAt DESC,v.VariantId
            """.Replace("HASH_FILTER_SQL", sha256 is null ? "1" : "b.Sha256=$sha", StringComparison.Ordinal)
                .Replace("VARIANT_FILTER_SQL", contextHash is not null ? "v.VariantId IN (SELECT Id FROM candidate WHERE Kind=0)"
                    : variantIds is not null ? "v.VariantId IN (SELECT value FROM json_each($variantIds))" : "1", StringComparison.Ordinal)
                .Replace("PROVENANCE_FILTER_SQL", provenanceIds is null ? "1" : "v.ProvenanceId IN (SELECT value FROM json_each($provenanceIds))", StringComparison.Ordinal)
                .Replace("IDENTIFIER_FILTER_SQL", hardwareSoftware is null
                    ? "1" : "v.VariantId<>$excluded AND dorsanor_identifier_matches(json_extract(f.UserMetadata,'$.Hw'),$hw)\nAND dorsanor_identifier_matches(json_extract(f.UserMetadata,'$.Sw'),$sw)", StringComparison.Ordinal)
                .Replace("FOLDER_FILTER_SQL", folder is null ? "1" : """
                    dorsanor_folder_key(json_extract(f.UserMetadata,'$.VehicleGroup'))=$group
                    AND dorsanor_folder_key(json_extract(f.UserMetadata,'$.Make'))=$brand
                    AND dorsanor_folder_key(json_extract(f.UserMetadata,'$.Model'))=$model
                    """, StringComparison.Ordinal)
                .Replace("SEARCH_PREFILTER_SQL", extendedSearch ? """
                (
                    instr(f.UserMetadata,char(92))>0 OR dorsanor_contains(
                        f.UserMetadata || ' ' || f.FirmwareId || ' ' || v.VariantId || ' ' ||
                        b.BinaryId || ' ' || b.Sha256 || ' ' || v.Label || ' ' ||
                        p.OriginalFilename || ' ' || p.Source || ' ' || p.Note || ' ' ||
                        CASE v.State WHEN 0 THEN 'Unknown' WHEN 1 THEN 'Original' WHEN 2 THEN 'Modified' ELSE CAST(v.State AS TEXT) END,
                        $query)
                    OR EXISTS (SELECT 1 FROM SolutionVariants sv WHERE sv.VariantId=v.VariantId
                        AND dorsanor_contains(sv.ModificationName,$query))
                    OR EXISTS (SELECT 1 FROM CustomerFirmwareAssociations a JOIN CustomerVehicles cv ON cv.VehicleId=a.VehicleId
                        JOIN Customers c ON c.CustomerId=cv.CustomerId WHERE a.ProvenanceId=p.ProvenanceId
                          AND dorsanor_contains(c.DisplayName || ' ' || cv.Make || ' ' || cv.Model || ' ' || cv.Generation || ' ' || cv.Year,$query))
                )
                """ : "1", StringComparison.Ordinal)
                .Replace("ASSOCIATIONS_SQL", includesAssociations ? """
                COALESCE((SELECT GROUP_CONCAT(c.DisplayName || char(9) || trim(cv.Make || ' ' || cv.Model || ' ' || cv.Generation || ' ' || cv.Year) || char(9) || c.CustomerId || char(9) || cv.VehicleId,char(30)) FROM CustomerFirmwareAssociations a JOIN CustomerVehicles cv ON cv.VehicleId=a.VehicleId JOIN Customers c ON c.CustomerId=cv.CustomerId WHERE a.ProvenanceId=p.ProvenanceId),'')
                """ : "''", StringComparison.Ordinal);
            // DBNull makes "$state IS NULL" true, so every state passes.
            command.Parameters.AddWithValue("$state", state is null ? DBNull.Value : (int)state.Value);
            command.Parameters.AddWithValue("$deleted", deletedOnly ? 1 : 0);
            // The hash parameter is uppercased before the equality comparison.
            if (sha256 is not null) command.Parameters.AddWithValue("$sha", sha256.ToUpperInvariant());
            if (contextHash is not null) command.Parameters.AddWithValue("$contextHash", contextHash);
            // Lists are sent as JSON arrays and expanded with json_each, so any number of ids fits
            // in one parameter.
            if (variantIds is not null) command.Parameters.AddWithValue("$variantIds", JsonSerializer.Serialize(variantIds));
            if (provenanceIds is not null) command.Parameters.AddWithValue("$provenanceIds", JsonSerializer.Serialize(provenanceIds));
            using var reader = await command.ExecuteReaderAsync(ct);
            var entries = new List<LibraryEntry>();
            // Only Modified variants are collected for the version-label lookup. Binary ids go
            // into a set because several variants can share one binary.
            var selectedVariantKeys = new List<string>();
            var selectedBinaryKeys = new HashSet<string>(StringComparer.Ordinal);
            while (await reader.ReadAsync(ct))
            {
                // Long SQLite reads periodically cooperate with cancellation.
                ct.ThrowIfCancellationRequested();
                // Column order follows the SELECT list. Column 10 holds modification names joined
                // by char(31), and column 19 holds associations, with records split by char(30)
                // and fields by tabs.
                var metadata = JsonSerializer.Deserialize<UserMetadata>(reader.GetString(6))!;
                var modifications = reader.GetString(10)
                    .Split('\x1f', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                var modificationName = string.Join(" + ", modifications);
                var associationFields = reader.GetString(19).Split('\x1e', StringSplitOptions.RemoveEmptyEntries)
                    .Select(value => value.Split('\t')).ToArray();
                // This is the final text filter. The whole trimmed query must appear,
                // case-insensitively, as one substring of these fields joined with spaces. So
                // "golf tdi" passes "golf tdi 2.0" but fails on "golf 1.9 tdi". Associations add
                // only their name and vehicle text, not their ids. The state is joined by its enum
                // name.
                if (query.Length > 0 && !string.Join(' ',
                        metadata.Make, metadata.Model, metadata.Engine, metadata.EcuManufacturer,
                        metadata.EcuFamily, metadata.Hw, metadata.Sw, metadata.SoftwareVersion,
                        metadata.VehicleGroup, metadata.CalibrationId, metadata.MemoryReadType,
                        reader.GetString(1), Guid.Parse(reader.GetString(5)),
                        reader.GetString(9), modificationName, reader.GetString(12),
                        reader.GetString(13), reader.GetString(16),
                        (FirmwareState)reader.GetInt32(8), Guid.Parse(reader.GetString(7)),
                        Guid.Parse(reader.GetString(0)), string.Join(' ', associationFields.SelectMany(value =>
                            new[] { value[0], value.Length > 1 ? value[1] : "" })))
                    .Contains(query, StringComparison.OrdinalIgnoreCase)) continue;
                if (reader.GetInt32(8) == (int)FirmwareState.Modified)
                {
                    selectedVariantKeys.Add(reader.GetString(7));
                }
                selectedBinaryKeys.Add(reader.GetString(0));
                var binary = ReadBinary(reader);
                var firmware = new FirmwareRecord(Guid.Parse(reader.GetString(5)), metadata);
                var variant = new FirmwareVariant(Guid.Parse(reader.GetString(7)), firmware.FirmwareId,
                    binary.BinaryId, (FirmwareState)reader.GetInt32(8), reader.GetString(9),
                    reader.GetInt32(20) != 0)
                {
                    SyncEnabled = reader.GetInt32(21) != 0,
                    SyncRecipientDeviceIds = reader.IsDBNull(22) ? null : JsonSerializer.Deserialize<string[]>(reader.GetString(22)),
                    SyncOwnerDeviceId = reader.IsDBNull(23) ? null : reader.GetString(23)
                };
                var provenance = new ProvenanceRecord(Guid.Parse(reader.GetString(11)), binary.BinaryId,
                    reader.GetString(12), reader.GetString(13), ParseDate(reader.GetString(14)),
                    ParseDate(reader.GetString(15)), reader.GetString(16));
                // Association fields are name, vehicle text, customer id and vehicle id. Missing
                // trailing fields become "" or null.
                var associations = associationFields
                    .Select(value => new LibraryAssociation(value[0], value.Length > 1 ? value[1] : "",
                        value.Length > 2 ? Guid.Parse(value[2]) : null,
                        value.Length > 3 ? Guid.Parse(value[3]) : null)).ToArray();
                entries.Add(new LibraryEntry(binary, firmware, variant, modificationName, provenance,
                    reader.IsDBNull(17) ? null : Guid.Parse(reader.GetString(17)), associations,
                    reader.IsDBNull(18) ? null : Guid.Parse(reader.GetString(18)))
                    {
                        ModificationNames = modifications
                    });
            }
            // The reader is closed before the lookup commands below run on the same connection.
            reader.Close();
            if (entries.Count == 0) return entries;
            // With any filter active, the follow-up lookups are limited to the keys collected
            // above. With no filter, null is passed as the key list.
            var filtered = folder is not null || query.Length > 0 || state is not null ||
                sha256 is not null || variantIds is not null || provenanceIds is not null ||
                hardwareSoftware is not null || deletedOnly;
            var modifiedKeys = filtered ? selectedVariantKeys.ToArray() : null;
            // An empty key array means no Modified rows survived, so the lookup is skipped and an
            // empty dictionary is used.
            var automaticVersions = modifiedKeys is { Length: 0 } ? new()
                : await ReadAutomaticVersionLabelsAsync(connection, modifiedKeys, ct);
            var exactDuplicateBinaries = new HashSet<Guid>();
            using (var duplicates = connection.CreateCommand())
            {
                // Marks binaries referenced by more than one non-archived variant. When filtered,
                // the IN clause limits which binaries are checked, but variants are still counted
                // across the whole library, so a duplicate outside the result still sets the flag.
                duplicates.CommandText = """
                SELECT BinaryId FROM FirmwareVariants v
                WHERE NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=v.VariantId)
                """ +
                (filtered ? " AND v.BinaryId IN (SELECT value FROM json_each($binaryIds)) " : " ") + """
                GROUP BY BinaryId HAVING COUNT(*)>1
                """;
                if (filtered)
                {
                    duplicates.Parameters.AddWithValue("$binaryIds", JsonSerializer.Serialize(selectedBinaryKeys));
                }
                using var duplicateReader = await duplicates.ExecuteReaderAsync(ct);
                while (await duplicateReader.ReadAsync(ct))
                {
                    exactDuplicateBinaries.Add(Guid.Parse(duplicateReader.GetString(0)));
                }
            }
            // Each entry is copied with "with". A label from the lookup replaces the entry's own
            // label only if one exists for that variant.
            return entries.Select(entry => entry with
            {
                AutomaticVersionLabel = automaticVersions.GetValueOrDefault(entry.Variant.VariantId,
                    entry.AutomaticVersionLabel),
                IsExactFileDuplicate = exactDuplicateBinaries.Contains(entry.Binary.BinaryId)
            }).ToArray();
        }
        finally { connection.Dispose(); }
    }

    /// <summary>
    /// Trims the name, collapses every whitespace run into one space and uppercases invariantly.
    /// For example, "  vw   Golf " becomes "VW GOLF". Null, empty or whitespace-only input gives
    /// "", which is also the result for a JSON field missing from the metadata.
    /// </summary>
    private static string FolderKey(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var builder = new StringBuilder(name.Length);
        var lastWasWhitespace = false;
        foreach (var character in name.Trim())
        {
            if (char.IsWhiteSpace(character))
            {
                // The flag is set only after some output exists, so a space is written only
                // between two non-space characters and never at either end.
                lastWasWhitespace = builder.Length > 0;
                continue;
            }
            if (lastWasWhitespace)
            {
                builder.Append(' ');
                lastWasWhitespace = false;
            }
            builder.Append(char.ToUpperInvariant(character));
        }
        return builder.ToString();
    }

}
