/*
 * Reads and edits the SQLite metadata about firmware variants, their bundle files and the stored
 * binary objects they point to. Each public method opens its own connection. A variant counts as
 * active unless it has a row in ArchivedFirmwareVariants, and bundle files take that state from
 * their owner variant. Automatic version labels number, in import order, the distinct binaries
 * that share a target and a configuration. Bundle-file removal runs in one transaction and returns
 * the binary objects left with no active reference, without deleting them.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using DORSANOR.Application;
using DORSANOR.Domain;
using Microsoft.Data.Sqlite;

namespace DORSANOR.Infrastructure;

public sealed partial class SqliteMetadataRepository : IMetadataRepository, IFirmwareDatabaseStore
{
    /// <summary>
    /// Builds labels V1, V2 and so on for State 2 variants whose Kind 0 relationship points at the
    /// same target with the same configuration key. Binaries are numbered by CreatedAt, with ties
    /// broken by BinaryId. For example, binaries imported at t1&lt;t2&lt;t3 get V1, V2 and V3, and
    /// every variant sharing a binary gets that binary's label. With requestedVariants set, only
    /// targets reached from those variants through Kind 0 are considered.
    /// </summary>
    private static async Task<Dictionary<Guid,string>> ReadAutomaticVersionLabelsAsync(SqliteConnection connection, string[]? requestedVariants, CancellationToken ct)
    {
        await using var command=connection.CreateCommand();
        // GROUP_CONCAT joins the variant's modification names with char(31), which the reader loop
        // splits on, so the inner query's SortOrder/name order fixes the order handed to
        // ConfigurationKey.
        command.CommandText=@"SELECT v.VariantId,v.BinaryId,r.ToVariantId,b.CreatedAt,
       COALESCE((SELECT GROUP_CONCAT(x.ModificationName,char(31)) FROM
         (SELECT ModificationName FROM SolutionVariants WHERE VariantId=v.VariantId ORDER BY SortOrder,ModificationName COLLATE NOCASE) x),'')
FROM FirmwareVariants v
JOIN FirmwareRelationships r ON r.FromVariantId=v.VariantId AND r.Kind=0
JOIN BinaryObjects b ON b.BinaryId=v.BinaryId
WHERE v.State=2"+(requestedVariants is null?" ":@" AND r.ToVariantId IN (
    SELECT k.ToVariantId FROM FirmwareRelationships k
    JOIN json_each($variantIds) requested ON requested.value=k.FromVariantId
    WHERE k.Kind=0)")+@" ORDER BY b.CreatedAt,v.BinaryId,v.VariantId";
        // The filter reads the ids through json_each, so the whole array travels as one JSON text
        // parameter. A null array adds no parameter and no filter, while an empty array matches no
        // target and gives an empty result.
        if(requestedVariants is not null)command.Parameters.AddWithValue("$variantIds",JsonSerializer.Serialize(requestedVariants));
        var rows=new List<(Guid Variant,Guid Binary,Guid Target,DateTimeOffset ImportedAt,string Configuration)>();
        await using(var reader=await command.ExecuteReaderAsync(ct))
            while(await reader.ReadAsync(ct))
            {
                // Splitting on U+001F undoes the char(31) join. The COALESCE turns a variant with
                // no modifications into an empty string, which yields an empty name array.
                var configurationKey=ImportSession.ConfigurationKey(reader.GetString(4).Split('\u001F',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries));
                rows.Add((Guid.Parse(reader.GetString(0)),Guid.Parse(reader.GetString(1)),Guid.Parse(reader.GetString(2)),ParseDate(reader.GetString(3)),configurationKey));
            }

        var labels=new Dictionary<Guid,string>();
        // Rows whose configuration key is empty are skipped. A variant with Kind 0 links to
        // several targets lands in several groups, and the dictionary write below keeps the label
        // from the group enumerated last.
        foreach(var binaryRows in rows.Where(x=>x.Configuration.Length>0).GroupBy(x=>(x.Target,x.Configuration)))
        {
            // ImportedAt is the binary's own CreatedAt, so Min only collapses the repeated rows of
            // one binary into a single lineage entry.
            var lineage=binaryRows.GroupBy(x=>x.Binary)
                .Select(x=>new {BinaryId=x.Key,ImportedAt=x.Min(v=>v.ImportedAt)})
                .OrderBy(x=>x.ImportedAt).ThenBy(x=>x.BinaryId).ToArray();
            // A group with a single binary has nothing to tell apart, so none of its variants gets
            // a label.
            if(lineage.Length<2)continue;
            var labelsByBinary=lineage.Select((x,index)=>(x.BinaryId,Label:$"V{index+1}")).ToDictionary(x=>x.BinaryId,x=>x.Label);
            foreach(var row in binaryRows)labels[row.Variant]=labelsByBinary[row.Binary];
        }
        return labels;
    }

    public async Task<LibraryStatistics> StatisticsAsync(CancellationToken ct=default)
    {
        await using var connection=Open();
        // The private overload takes an optional transaction; none is open here, so the command
        // runs on its own.
        return await StatisticsAsync(connection,null,ct);
    }

    /// <summary>
    /// The aggregate has no GROUP BY, so one row always comes back, even for an empty library, and
    /// the unchecked ReadAsync is enough. The first column adds active variants to the distinct
    /// bundle binaries of active owners that no active variant uses as its own binary. For example,
    /// 4 active variants plus bundle binaries X and Y, where only Y is also a variant binary, give
    /// 4+1=5. The other two columns count active variants in State 1 and in State 2.
    /// </summary>
    private static async Task<LibraryStatistics> StatisticsAsync(SqliteConnection connection,SqliteTransaction? tx,CancellationToken ct)
    {
        await using var command=connection.CreateCommand();
        command.Transaction=tx;
        command.CommandText=@"SELECT
  COUNT(*) +
  (SELECT COUNT(DISTINCT c.BinaryId) FROM FirmwareBundleFiles c
    WHERE NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=c.OwnerVariantId)
      AND NOT EXISTS(SELECT 1 FROM FirmwareVariants v WHERE v.BinaryId=c.BinaryId
        AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=v.VariantId))),
  COUNT(CASE WHEN v.State=1 THEN 1 END), COUNT(CASE WHEN v.State=2 THEN 1 END)
FROM FirmwareVariants v
WHERE NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=v.VariantId)";
        await using var reader=await command.ExecuteReaderAsync(ct);
        await reader.ReadAsync(ct);
        return new(reader.GetInt64(0),reader.GetInt64(1),reader.GetInt64(2));
    }

    /// <summary>
    /// Both statements run inside one deferred transaction, so the counts and the hash list are
    /// read from the same database state. The columns are, in order: active variants, non-archived
    /// source artifact rows, distinct firmware binaries, distinct binaries across firmware and
    /// source artifacts, and active variants plus bundle-only binaries.
    /// </summary>
    internal async Task<InstallationLibraryStatistics> InstallationStatisticsAsync(CancellationToken ct,bool includeObjectHashes=true)
    {
        await using var connection=Open(true);
        await using var transaction=connection.BeginTransaction(deferred:true);
        await using var command=connection.CreateCommand();
        command.Transaction=transaction;
        // Firmware unites variant binaries with the bundle binaries of active owners, and UNION
        // removes duplicates. The last column is variants plus firmware binaries minus distinct
        // variant binaries. For example, 3 variants on 2 binaries plus one bundle-only binary give
        // 3+3−2=4.
        command.CommandText=@"WITH activeVariants AS (
  SELECT VariantId, BinaryId FROM FirmwareVariants v
  WHERE NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=v.VariantId)
), firmware AS (
  SELECT BinaryId FROM activeVariants
  UNION SELECT c.BinaryId FROM FirmwareBundleFiles c JOIN activeVariants v ON v.VariantId=c.OwnerVariantId
), projects AS (
  SELECT BinaryId FROM SourceArtifacts WHERE Archived=0
)
SELECT (SELECT COUNT(*) FROM activeVariants), (SELECT COUNT(*) FROM projects),
       (SELECT COUNT(*) FROM firmware),
       (SELECT COUNT(*) FROM (SELECT BinaryId FROM firmware UNION SELECT BinaryId FROM projects)),
       (SELECT COUNT(*) FROM activeVariants)
         + (SELECT COUNT(*) FROM firmware) - (SELECT COUNT(DISTINCT BinaryId) FROM activeVariants);";
        // The hash query is appended to the same command text, so it comes back as a second result
        // set. Ordering by Sha256 returns the same set of objects in the same order.
        if(includeObjectHashes)command.CommandText+=@"WITH activeObjects AS (
  SELECT v.BinaryId FROM FirmwareVariants v
  WHERE NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=v.VariantId)
  UNION SELECT c.BinaryId FROM FirmwareBundleFiles c
  WHERE NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=c.OwnerVariantId)
  UNION SELECT BinaryId FROM SourceArtifacts WHERE Archived=0
)
SELECT b.Sha256 FROM activeObjects o JOIN BinaryObjects b ON b.BinaryId=o.BinaryId ORDER BY b.Sha256;";
        await using var reader=await command.ExecuteReaderAsync(ct);
        await reader.ReadAsync(ct);
        var stats=new InstallationLibraryStatistics(reader.GetInt64(0),reader.GetInt64(1),reader.GetInt64(2),reader.GetInt64(3),reader.GetInt64(4),null);
        // Above 100000 unique objects the hash result set is never read and ObjectHashes stays
        // null. The bound also keeps the int cast of the list capacity in range.
        if(!includeObjectHashes || stats.UniqueObjects>100000)return stats;
        var hashes=new List<string>((int)stats.UniqueObjects);
        // Moves past the single count row to the rows of the appended hash query.
        await reader.NextResultAsync(ct);
        while(await reader.ReadAsync(ct))hashes.Add(reader.GetString(0));
        return stats with {ObjectHashes=hashes};
    }

    /// <summary>
    /// Returns the binary behind a variant, or null when no variant has that id; archived variants
    /// are not excluded. Ids are compared in Guid's default string form, as everywhere in this
    /// file.
    /// </summary>
    public async Task<BinaryObject?> GetVariantBinaryAsync(Guid variantId,CancellationToken ct=default)
    {
        await using var connection=Open();
        await using var command=connection.CreateCommand();
        command.CommandText="SELECT b.BinaryId,b.Sha256,b.Size,b.StorageKey,b.CreatedAt FROM BinaryObjects b JOIN FirmwareVariants v ON v.BinaryId=b.BinaryId WHERE v.VariantId=$id";
        command.Parameters.AddWithValue("$id",variantId.ToString());
        await using var reader=await command.ExecuteReaderAsync(ct);
        return await reader.ReadAsync(ct)?ReadBinary(reader):null;
    }

    /// <summary>
    /// Lists every bundle file of the variant with its binary and provenance, ordered by SortOrder
    /// then ComponentId, without checking whether the owner is archived. The inner joins drop any
    /// bundle row whose binary or provenance row is missing. An unknown variant yields an empty
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<FirmwareBundleFileDetail>> BundleFilesAsync(Guid variantId,CancellationToken ct=default)
    {
        await using var connection=Open();
        await using var command=connection.CreateCommand();
        command.Parameters.AddWithValue("$variant",variantId.ToString());
        command.CommandText=@"SELECT c.ComponentId,c.OwnerVariantId,c.BinaryId,c.ProvenanceId,c.Role,c.SortOrder,
       b.BinaryId,b.Sha256,b.Size,b.StorageKey,b.CreatedAt,
       p.ProvenanceId,p.BinaryId,p.OriginalFilename,p.Source,p.ObservedAt,p.ImportedAt,p.Note
FROM FirmwareBundleFiles c JOIN BinaryObjects b ON b.BinaryId=c.BinaryId
JOIN ProvenanceRecords p ON p.ProvenanceId=c.ProvenanceId
WHERE c.OwnerVariantId=$variant ORDER BY c.SortOrder,c.ComponentId";
        var result=new List<FirmwareBundleFileDetail>();
        await using var reader=await command.ExecuteReaderAsync(ct);
        while(await reader.ReadAsync(ct))
        {
            // Columns 0–5 belong to the bundle row, 6–10 to the binary object and 11–17 to the
            // provenance record, following the SELECT order.
            var component=new FirmwareBundleFile(Guid.Parse(reader.GetString(0)),Guid.Parse(reader.GetString(1)),Guid.Parse(reader.GetString(2)),Guid.Parse(reader.GetString(3)),reader.GetString(4),reader.GetInt32(5));
            var binary=new BinaryObject(Guid.Parse(reader.GetString(6)),reader.GetString(7),reader.GetInt64(8),reader.GetString(9),ParseDate(reader.GetString(10)));
            var provenance=new ProvenanceRecord(Guid.Parse(reader.GetString(11)),Guid.Parse(reader.GetString(12)),reader.GetString(13),reader.GetString(14),ParseDate(reader.GetString(15)),ParseDate(reader.GetString(16)),reader.GetString(17));
            result.Add(new(component,binary,provenance));
        }
        return result;
    }

    /// <summary>
    /// Finds bundle entries that hold the given binary, skipping entries whose owner variant is
    /// archived. Row layout and ordering are the same as in BundleFilesAsync.
    /// </summary>
    public async Task<IReadOnlyList<FirmwareBundleFileDetail>> BundleMatchesAsync(Guid binaryId,CancellationToken ct=default)
    {
        await using var connection=Open();
        await using var command=connection.CreateCommand();
        command.Parameters.AddWithValue("$binary",binaryId.ToString());
        command.CommandText=@"SELECT c.ComponentId,c.OwnerVariantId,c.BinaryId,c.ProvenanceId,c.Role,c.SortOrder,
       b.BinaryId,b.Sha256,b.Size,b.StorageKey,b.CreatedAt,
       p.ProvenanceId,p.BinaryId,p.OriginalFilename,p.Source,p.ObservedAt,p.ImportedAt,p.Note
FROM FirmwareBundleFiles c JOIN BinaryObjects b ON b.BinaryId=c.BinaryId
JOIN ProvenanceRecords p ON p.ProvenanceId=c.ProvenanceId
WHERE c.BinaryId=$binary
  AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=c.OwnerVariantId)
ORDER BY c.SortOrder,c.ComponentId";
        var result=new List<FirmwareBundleFileDetail>();
        await using var reader=await command.ExecuteReaderAsync(ct);
        while(await reader.ReadAsync(ct))
        {
            var component=new FirmwareBundleFile(Guid.Parse(reader.GetString(0)),Guid.Parse(reader.GetString(1)),Guid.Parse(reader.GetString(2)),Guid.Parse(reader.GetString(3)),reader.GetString(4),reader.GetInt32(5));
            var binary=new BinaryObject(Guid.Parse(reader.GetString(6)),reader.GetString(7),reader.GetInt64(8),reader.GetString(9),ParseDate(reader.GetString(10)));
            var provenance=new ProvenanceRecord(Guid.Parse(reader.GetString(11)),Guid.Parse(reader.GetString(12)),reader.GetString(13),reader.GetString(14),ParseDate(reader.GetString(15)),ParseDate(reader.GetString(16)),reader.GetString(17));
            result.Add(new(component,binary,provenance));
        }
        return result;
    }

    public async Task<IReadOnlyList<BinaryObject>> RemoveBundleFilesAsync(Guid ownerVariantId,IReadOnlyList<Guid> componentIds,CancellationToken ct=default)
    {
        // Empty ids and an empty list are reported as NotFound before any connection is opened.
        if(ownerVariantId==Guid.Empty || componentIds.Count==0 || componentIds.Any(x=>x==Guid.Empty))throw new OperationFailure(ErrorCode.NotFound);
        await using var connection=Open();
        // Every lookup, delete and reference count runs in this one transaction. Any throw before
        // CommitAsync disposes it uncommitted, so no earlier delete in the batch persists.
        await using var transaction=connection.BeginTransaction();
        await using var command=connection.CreateCommand();
        command.Transaction=transaction;
        command.Parameters.AddWithValue("$owner",ownerVariantId.ToString());
        var binaries=new Dictionary<Guid,BinaryObject>();
        // Distinct keeps a repeated component id from reaching the DELETE a second time, where
        // zero affected rows would raise DatabaseFailure.
        foreach(var componentId in componentIds.Distinct())
        {
            // The command is reused, so its parameters are reset on each pass before owner and
            // component are bound.
            command.Parameters.Clear();command.Parameters.AddWithValue("$owner",ownerVariantId.ToString());command.Parameters.AddWithValue("$component",componentId.ToString());
            command.CommandText="SELECT b.BinaryId,b.Sha256,b.Size,b.StorageKey,b.CreatedAt\r\nFROM FirmwareBundleFiles c JOIN BinaryObjects b ON b.BinaryId=c.BinaryId\r\nWHERE c.ComponentId=$component AND c.OwnerVariantId=$owner";
            // The reader must be closed before the same command runs the DELETE. Binaries are
            // keyed by BinaryId, so components sharing one binary leave a single entry.
            await using(var reader=await command.ExecuteReaderAsync(ct))
            {
                // A component that does not exist, or that belongs to another owner, fails the
                // whole batch with NotFound.
                if(!await reader.ReadAsync(ct))throw new OperationFailure(ErrorCode.NotFound);
                var binary=ReadBinary(reader);
                binaries[binary.BinaryId]=binary;
            }
            command.CommandText="DELETE FROM FirmwareBundleFiles WHERE ComponentId=$component AND OwnerVariantId=$owner";
            // The lookup has just found the row, so any count other than one deleted row is
            // treated as a database failure.
            if(await command.ExecuteNonQueryAsync(ct)!=1)throw new OperationFailure(ErrorCode.DatabaseFailure);
        }
        var unused=new List<BinaryObject>();
        // Counting runs after every delete, so a binary referenced only by the removed components
        // now counts zero. Only active variants and bundle files of active owners count; source
        // artifacts are not consulted. For example, a binary used by one removed component and one
        // archived variant is returned as unused.
        foreach(var binary in binaries.Values)
        {
            command.Parameters.Clear();command.Parameters.AddWithValue("$binary",binary.BinaryId.ToString());
            command.CommandText="SELECT\r\n  (SELECT COUNT(*) FROM FirmwareVariants v WHERE v.BinaryId=$binary\r\n    AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=v.VariantId))\r\n  +\r\n  (SELECT COUNT(*) FROM FirmwareBundleFiles c WHERE c.BinaryId=$binary\r\n    AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=c.OwnerVariantId))";
            if(Convert.ToInt32(await command.ExecuteScalarAsync(ct),CultureInfo.InvariantCulture)==0)unused.Add(binary);
        }
        // The unused binaries are only returned; nothing here deletes their BinaryObjects rows.
        await transaction.CommitAsync(ct);
        return unused;
    }

    /// <summary>
    /// Looks up a binary by component id alone, with no owner or archive check, and returns null
    /// when no bundle file has that id.
    /// </summary>
    public async Task<BinaryObject?> GetBundleFileBinaryAsync(Guid componentId,CancellationToken ct=default)
    {
        await using var connection=Open();
        await using var command=connection.CreateCommand();
        command.CommandText="SELECT b.BinaryId,b.Sha256,b.Size,b.StorageKey,b.CreatedAt FROM FirmwareBundleFiles c JOIN BinaryObjects b ON b.BinaryId=c.BinaryId WHERE c.ComponentId=$id";
        command.Parameters.AddWithValue("$id",componentId.ToString());
        await using var reader=await command.ExecuteReaderAsync(ct);
        return await reader.ReadAsync(ct)?ReadBinary(reader):null;
    }

}
