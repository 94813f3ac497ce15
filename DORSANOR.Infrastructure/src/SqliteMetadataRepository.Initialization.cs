/*
 * Brings the SQLite metadata store up to the current schema, repairs automatic version labels,
 * reconciles the encrypted object folder against the BinaryObjects table, and serves read-only
 * library queries. InitializeAsync applies the migrations in one transaction and commits it. Then,
 * on the same connection, it runs the catalog pass and the label pass, writes an audit entry and
 * scans the object files. The listing methods are thin wrappers that pass different filter
 * positions to ListCoreAsync. BeginImportAsync hands a new connection to an ImportSession.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using DORSANOR.Application;
using DORSANOR.Domain;

namespace DORSANOR.Infrastructure;

public sealed partial class SqliteMetadataRepository : IMetadataRepository, IFirmwareDatabaseStore
{
    /// <summary>
    /// Migrations are cumulative: each block runs when the stored version is below its number. A
    /// fresh database at version 0 runs 001 through 015. One at version 3 runs 004 through 015 in
    /// order. One at 15 runs none.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await using var connection = Open(true);
        await using var transaction = connection.BeginTransaction(false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA user_version";
        var version = Convert.ToInt32(await command.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
        // A version above 15 belongs to a schema this code does not know, so initialization stops
        // with an Integrity failure before anything is changed.
        if (version > 15) throw new OperationFailure(ErrorCode.Integrity);
        if (version == 0)
        {
            command.CommandText = Migration001;
            await command.ExecuteNonQueryAsync(ct);
        }
        if (version < 2)
        {
            command.CommandText = Migration002;
            await command.ExecuteNonQueryAsync(ct);
        }
        if (version < 3)
        {
            command.CommandText = Migration003;
            await command.ExecuteNonQueryAsync(ct);
        }
        if (version < 4)
        {
            command.CommandText = Migration004;
            await command.ExecuteNonQueryAsync(ct);
        }
        if (version < 5)
        {
            command.CommandText = Migration005;
            await command.ExecuteNonQueryAsync(ct);
        }
        if (version < 6)
        {
            command.CommandText = Migration006;
            await command.ExecuteNonQueryAsync(ct);
        }
        if (version < 7)
        {
            command.CommandText = Migration007;
            await command.ExecuteNonQueryAsync(ct);
        }
        if (version < 8)
        {
            command.CommandText = Migration008;
            await command.ExecuteNonQueryAsync(ct);
        }
        if (version < 9)
        {
            command.CommandText = Migration009;
            await command.ExecuteNonQueryAsync(ct);
        }
        if (version < 10)
        {
            command.CommandText = Migration010;
            await command.ExecuteNonQueryAsync(ct);
        }
        if (version < 11)
        {
            command.CommandText = Migration011;
            await command.ExecuteNonQueryAsync(ct);
        }
        if (version < 12)
        {
            command.CommandText = Migration012;
            await command.ExecuteNonQueryAsync(ct);
        }
        if (version < 13)
        {
            command.CommandText = Migration013;
            await command.ExecuteNonQueryAsync(ct);
        }
        if (version < 14)
        {
            command.CommandText = Migration014;
            await command.ExecuteNonQueryAsync(ct);
        }
        if (version < 15)
        {
            command.CommandText = Migration015;
            await command.ExecuteNonQueryAsync(ct);
        }
        // This runs on every start, inside the migration transaction; IF NOT EXISTS makes repeat
        // runs harmless.
        command.CommandText = "CREATE INDEX IF NOT EXISTS IX_Variant_Firmware ON FirmwareVariants(FirmwareId)";
        await command.ExecuteNonQueryAsync(ct);
        // Commit comes first because the label pass begins its own transaction on this same
        // connection.
        transaction.Commit();
        await NormalizeFirmwareDatabaseCatalogAsync(connection, ct);
        await NormalizeAutomaticVariantLabelsAsync(connection, ct);
        // "Applied015" is recorded when at least one migration ran, and "Current015" when the
        // database was already at version 15.
        audit.Write("DatabaseMigration", version < 15 ? "Applied015" : "Current015");
        await using var objects = connection.CreateCommand();
        // Each storage key plus ".lfvo" is the file name expected in the objects folder. The set
        // ignores case, so a file whose name differs only in letter case still counts as
        // referenced.
        objects.CommandText = "SELECT StorageKey FROM BinaryObjects";
        await using var reader = await objects.ExecuteReaderAsync(ct);
        var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (await reader.ReadAsync(ct)) referenced.Add(reader.GetString(0) + ".lfvo");
        // Candidates start as every expected name, and each matching file found removes its name.
        // Whatever is left was never seen in the folder.
        var candidates = new HashSet<string>(referenced, StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(paths.Objects))
        {
            ct.ThrowIfCancellationRequested();
            var fileName = Path.GetFileName(file);
            if (referenced.Contains(fileName))
            {
                candidates.Remove(fileName);
                continue;
            }
            var ext = Path.GetExtension(file);
            var key = Path.GetFileNameWithoutExtension(file);
            // Only unreferenced files named as a bare 32-hex-digit GUID with a .lfvo or .staging
            // extension are deleted. Any other unreferenced file is only audited as unexpected.
            if ((ext.Equals(".lfvo", StringComparison.OrdinalIgnoreCase) || ext.Equals(".staging", StringComparison.OrdinalIgnoreCase))
                && Guid.TryParseExact(key, "N", out _))
            {
                // Delete failures from I/O or access errors are audited and do not stop the scan;
                // the file stays for later removal.
                try { File.Delete(file); audit.Write("VaultRecovery", "UnreferencedEncryptedObjectRemoved", key); }
                catch (IOException) { audit.Write("VaultRecovery", "UnreferencedEncryptedObjectRequiresRemoval", key); }
                catch (UnauthorizedAccessException) { audit.Write("VaultRecovery", "UnreferencedEncryptedObjectRequiresRemoval", key); }
                continue;
            }
            audit.Write("VaultRecovery", "UnexpectedObjectFile", key);
        }
        // Before a leftover key is reported as a missing object, File.Exists checks for it once
        // more by its full path.
        foreach (var key in candidates)
            if (!File.Exists(Path.Combine(paths.Objects, key)))
                audit.Write("VaultRecovery", "MissingReferencedObject", Path.GetFileNameWithoutExtension(key));
    }

    /// <summary>
    /// Cancellation is checked before the connection opens. The connection is passed to the session
    /// and is not disposed here.
    /// </summary>
    public Task<IImportSession> BeginImportAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult<IImportSession>(new ImportSession(Open(false)));
    }

    /// <summary>
    /// Gives blank-labelled state-2 variants that are not archived labels such as "V1" and "V2".
    /// Labels are numbered among sibling variants that share a Kind-0 target and a modification
    /// set.
    /// </summary>
    private static async Task NormalizeAutomaticVariantLabelsAsync(SqliteConnection connection, CancellationToken ct)
    {
        // The registered function applies .NET whitespace rules inside the SQL. It must be
        // registered before the query below, which calls it.
        connection.CreateFunction("dorsanor_is_blank", (string? value) => string.IsNullOrWhiteSpace(value), isDeterministic: true);
        await using var command = connection.CreateCommand();
        // "affected" finds targets that have at least one blank-labelled source. The outer query
        // then returns every live source of those targets, so existing labels are counted too.
        // Ordering by variant and target keeps each pair's rows adjacent.
        command.CommandText = """
WITH affected AS (
    SELECT DISTINCT r.ToVariantId
    FROM FirmwareVariants v
    JOIN FirmwareRelationships r ON r.FromVariantId=v.VariantId AND r.Kind=0
    LEFT JOIN ArchivedFirmwareVariants a ON a.VariantId=v.VariantId
    WHERE v.State=2 AND a.VariantId IS NULL AND dorsanor_is_blank(v.Label)
)
SELECT v.VariantId,v.BinaryId,v.Label,r.ToVariantId,p.ImportedAt,sv.ModificationName
FROM affected a JOIN FirmwareRelationships r ON r.ToVariantId=a.ToVariantId AND r.Kind=0
JOIN FirmwareVariants v ON v.VariantId=r.FromVariantId AND v.State=2
JOIN ProvenanceRecords p ON p.ProvenanceId=v.ProvenanceId
LEFT JOIN SolutionVariants sv ON sv.VariantId=v.VariantId
WHERE NOT EXISTS (SELECT 1 FROM ArchivedFirmwareVariants archived WHERE archived.VariantId=v.VariantId)
ORDER BY p.ImportedAt,v.VariantId,r.ToVariantId,sv.SortOrder,sv.ModificationName
""";
        // After reading, each row stands for one (variant, target) pair, and Modification holds
        // the configuration key built from that pair's modification names.
        var rows = new List<(Guid VariantId, Guid BinaryId, string Label, Guid ToVariantId, string ImportedAt, string Modification)>();
        using (var reader = await command.ExecuteReaderAsync(ct))
        {
            (Guid VariantId, Guid ToVariantId)? previous = null;
            var modifications = new List<string>();
            void Flush()
            {
                if (rows.Count == 0) return;
                // A variant can join several SolutionVariants rows, so the reader yields one row
                // per modification. Only the last row added stands for the current (variant,
                // target) pair, and it receives the configuration key of the modifications
                // gathered for it, as ReadAutomaticVersionLabelsAsync groups them.
                var selected = rows[^1];
                selected.Modification = ImportSession.ConfigurationKey(modifications);
                rows[^1] = selected;
                modifications.Clear();
            }
            while (await reader.ReadAsync(ct))
            {
                ct.ThrowIfCancellationRequested();
                var variantId = Guid.Parse(reader.GetString(0));
                var toVariantId = Guid.Parse(reader.GetString(3));
                // When the variant or target changes, the previous pair's gathered modifications
                // are folded into its row before a new row starts.
                if (previous is null || previous.Value.VariantId != variantId || previous.Value.ToVariantId != toVariantId)
                {
                    Flush();
                    rows.Add((variantId, Guid.Parse(reader.GetString(1)), reader.GetString(2), toVariantId, reader.GetString(4), string.Empty));
                    previous = (variantId, toVariantId);
                }
                // A variant with no SolutionVariants row comes back with a NULL name from the left
                // join, so it adds nothing to the list.
                if (!reader.IsDBNull(5)) modifications.Add(reader.GetString(5));
            }
            Flush();
        }
        // With no candidate rows, no write transaction is opened.
        if (rows.Count == 0) return;
        await using var transaction = connection.BeginTransaction(false);
        await using var update = connection.CreateCommand();
        update.Transaction = transaction;
        // The TRIM(Label)='' guard means only labels that are still blank are overwritten.
        update.CommandText = "UPDATE FirmwareVariants SET Label=$label WHERE VariantId=$variant AND TRIM(Label)=''";
        var labelParameter = update.Parameters.Add("$label", SqliteType.Text);
        var idParameter = update.Parameters.Add("$variant", SqliteType.Text);
        // Rows with an empty configuration key are skipped. The others are grouped by target and
        // key, then split into families by BinaryId, ordered by the first row's import time and
        // then its variant id.
        foreach (var targetGroup in rows.Where(static x => x.Modification.Length > 0).GroupBy(static x => (x.ToVariantId, x.Modification)))
        {
            var families = targetGroup.GroupBy(static x => x.BinaryId).OrderBy(static x => x.First().ImportedAt, StringComparer.Ordinal).ThenBy(static x => x.First().VariantId).ToArray();
            // A group with a single binary gets no label, because there is nothing to tell apart.
            if (families.Length < 2) continue;
            // Positive numbers that ParseAutomaticVersion reads from existing labels are reserved.
            // For example, if they parse to 1 and 3, the first blank family gets "V2" and the next
            // gets "V4".
            var used = families.Select(x => ImportSession.ParseAutomaticVersion(x.First().Label)).Where(static x => x > 0).ToHashSet();
            var next = 1;
            foreach (var family in families.Where(static x => string.IsNullOrWhiteSpace(x.First().Label)))
            {
                while (used.Contains(next)) next++;
                // All blank rows in one family share the same label, since they hold the same
                // binary.
                labelParameter.Value = $"V{next++}";
                used.Add(next - 1);
                foreach (var row in family.Where(static x => string.IsNullOrWhiteSpace(x.Label)))
                {
                    idParameter.Value = row.VariantId.ToString();
                    await update.ExecuteNonQueryAsync(ct);
                }
            }
        }
        // All label updates commit together, so a failure part way leaves no labels changed.
        transaction.Commit();
    }

    /// <summary>
    /// All arguments after the state are left empty, so this is a plain search over unarchived
    /// entries.
    /// </summary>
    public Task<IReadOnlyList<LibraryEntry>> ListAsync(string search = "", FirmwareState? state = null, CancellationToken ct = default)
        => ListCoreAsync(search, state, false, null, ct, null, null, null, null, null);

    public async Task<LibraryOverview> LibraryOverviewAsync(CancellationToken ct)
    {
        await using var connection = Open(true);
        // A single deferred transaction makes the statistics and the folder counts read the same
        // snapshot.
        await using var tx = connection.BeginTransaction(true);
        await using var command = connection.CreateCommand();
        command.Transaction = tx;
        // Folders are grouped by VehicleGroup, Make and Model from the JSON metadata, with a
        // missing value read as an empty string. Archived variants are excluded, and folders with
        // the most recent import come first.
        command.CommandText = """
SELECT COALESCE(json_extract(f.UserMetadata,'$.VehicleGroup'),''),
       COALESCE(json_extract(f.UserMetadata,'$.Make'),''),
       COALESCE(json_extract(f.UserMetadata,'$.Model'),''), count(*)
FROM FirmwareVariants v JOIN FirmwareRecords f ON f.FirmwareId=v.FirmwareId
JOIN ProvenanceRecords p ON p.ProvenanceId=v.ProvenanceId
WHERE NOT EXISTS (SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=v.VariantId)
GROUP BY 1,2,3 ORDER BY max(p.ImportedAt) DESC,min(v.VariantId)
""";
        var folders = new List<LibraryFolderCount>();
        await using (var reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
            { ct.ThrowIfCancellationRequested(); folders.Add(new(reader.GetString(0),reader.GetString(1),reader.GetString(2),reader.GetInt32(3))); }
        return new(await StatisticsAsync(connection, tx, ct), folders);
    }

    public Task<IReadOnlyList<LibraryEntry>> BrowseLibraryAsync(LibraryFolderPath path, string search, FirmwareState? state, CancellationToken ct)
        => ListCoreAsync(search, state, false, null, ct, path, null, null, null, null);

    /// <summary>
    /// The id travels as a one-element list; SingleOrDefault throws if more than one entry comes
    /// back.
    /// </summary>
    public async Task<LibraryEntry?> LibraryEntryAsync(Guid id, CancellationToken ct)
        => (await ListCoreAsync(string.Empty, null, false, null, ct, null, null, [id], null, null)).SingleOrDefault();

    /// <summary>
    /// When both hardware and software strings are empty, an empty list is returned without
    /// touching the database.
    /// </summary>
    public Task<IReadOnlyList<LibraryEntry>> HardwareSoftwareMatchesAsync(string hw, string sw, Guid? excluded, string search, FirmwareState? state, CancellationToken ct)
        => hw.Length == 0 && sw.Length == 0
            ? Task.FromResult<IReadOnlyList<LibraryEntry>>(Array.Empty<LibraryEntry>())
            : ListCoreAsync(search, state, false, null, ct, null, null, null, null, (hw, sw, excluded));

    /// <summary>
    /// The hash and the bundle owners go to positions other than those DeletedByShaAsync uses, so
    /// the two select different entry sets.
    /// </summary>
    public Task<IReadOnlyList<LibraryEntry>> FirmwareContextCandidatesAsync(string sha256, IReadOnlyCollection<Guid> bundleOwners, CancellationToken ct)
        => ListCoreAsync(string.Empty, null, false, null, ct, null, sha256, bundleOwners, null, null);

    /// <summary>
    /// The true flag and hash select deleted entries with the given SHA-256.
    /// </summary>
    public Task<IReadOnlyList<LibraryEntry>> DeletedByShaAsync(string sha256, CancellationToken ct = default)
        => ListCoreAsync(string.Empty, null, true, sha256, ct, null, null, null, null, null);

    /// <summary>
    /// Each source appears once, most recently imported first, with ties broken by the smallest
    /// ProvenanceId.
    /// </summary>
    public async Task<IReadOnlyList<string>> SourceValuesAsync(CancellationToken ct = default)
    {
        await using var connection = Open(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT Source FROM ProvenanceRecords GROUP BY Source ORDER BY max(ImportedAt) DESC,min(ProvenanceId)";
        await using var reader = await command.ExecuteReaderAsync(ct);
        var values = new List<string>();
        while (await reader.ReadAsync(ct)) values.Add(reader.GetString(0));
        return values;
    }
}
