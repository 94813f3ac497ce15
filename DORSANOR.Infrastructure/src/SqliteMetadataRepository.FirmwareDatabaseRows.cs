/*
 * Builds firmware catalog variants from SQLite in two forms. Local variants come from joined
 * variant, binary, firmware and provenance rows, plus parent and same-software links taken from
 * relationship rows. Imported variants come from JSON snapshots in FirmwareDatabaseVariants.
 * Normalization rewrites that snapshot table so each logical key keeps only its newest snapshot.
 * Validation enforces field formats and length limits on a variant, and Open creates the unpooled,
 * foreign-key-enforcing connection these helpers run on.
 */
namespace DORSANOR.Infrastructure;
using DORSANOR.Application; using DORSANOR.Domain; using DORSANOR.Sync; using Microsoft.Data.Sqlite; using System.Security.Cryptography; using System.Text; using System.Text.Json;
public sealed partial class SqliteMetadataRepository : IFirmwareDatabaseStore, IMetadataRepository
{
    private static async Task<IReadOnlyList<FirmwareDatabaseVariant>> ReadLocalFirmwareDatabaseVariantsAsync(SqliteConnection connection,CancellationToken ct)
    {
        // Rows are buffered so the first reader is disposed before the identity reads and inserts
        // run on the same connection.
        var rows=new List<(Guid Id,string Sha,UserMetadata Meta,FirmwareState State,string Label,string Source,DateTimeOffset Observed,DateTimeOffset Created,DateTimeOffset Imported,string Note,string Original,string[] Modifications)>();
        using(var command=connection.CreateCommand())
        {
        // Modification names are joined with char(31), ordered by SortOrder and then
        // case-insensitively by name. COALESCE turns "no modifications" into '', which the split
        // below turns into an empty array.
        command.CommandText="""
SELECT v.VariantId,b.Sha256,f.UserMetadata,v.State,v.Label,p.Source,p.ObservedAt,b.CreatedAt,p.ImportedAt,p.Note,p.OriginalFilename,
       COALESCE((SELECT GROUP_CONCAT(x.ModificationName,char(31)) FROM
         (SELECT ModificationName FROM SolutionVariants WHERE VariantId=v.VariantId ORDER BY SortOrder,ModificationName COLLATE NOCASE) x),'')
FROM FirmwareVariants v
JOIN BinaryObjects b ON b.BinaryId=v.BinaryId
JOIN FirmwareRecords f ON f.FirmwareId=v.FirmwareId
JOIN ProvenanceRecords p ON p.ProvenanceId=v.ProvenanceId
ORDER BY b.Sha256,v.VariantId
""";
        using var reader=await command.ExecuteReaderAsync(ct);
        while(await reader.ReadAsync(ct))rows.Add((Guid.Parse(reader.GetString(0)),reader.GetString(1),JsonSerializer.Deserialize<UserMetadata>(reader.GetString(2))??new UserMetadata("","","","","","","","","","",ChecksumStatus.Unknown,""),(FirmwareState)reader.GetInt32(3),reader.GetString(4),reader.GetString(5),DateTimeOffset.Parse(reader.GetString(6)),DateTimeOffset.Parse(reader.GetString(7)),DateTimeOffset.Parse(reader.GetString(8)),reader.GetString(9),reader.GetString(10),reader.GetString(11).Split('\u001F',StringSplitOptions.RemoveEmptyEntries)));
        }
        // Every variant needs a logical id before the dictionary below is built, because
        // identities[x.Id] is indexed directly.
        var identities=await EnsureLocalIdentitiesAsync(connection,rows.Select(x=>x.Id),ct);
        // Keyed by VariantId, so a repeated id throws. AddedAt is the binary's creation time and
        // UpdatedAt is the provenance import time. The two references start null and are filled
        // from the edges read next.
        var core=rows.ToDictionary(x=>x.Id,x=>new FirmwareDatabaseVariant(x.Sha,x.Meta,x.State,x.Label,x.Modifications,x.Source,x.Observed,x.Note,x.Original,null,null,identities[x.Id]){AddedAt=x.Created,UpdatedAt=x.Imported});
        var parent=new Dictionary<Guid,FirmwareDatabaseReference>();var same=new Dictionary<Guid,FirmwareDatabaseReference>();
        using(var command=connection.CreateCommand())
        {
        // Kind 0 rows become parent links. Kind 2 rows become same-software links only when they
        // have no annotation or their Purpose is 0.
        command.CommandText="""
SELECT r.FromVariantId,r.ToVariantId,r.Kind,COALESCE(a.Purpose,-1)
FROM FirmwareRelationships r
LEFT JOIN FirmwareRelationshipAnnotations a ON a.RelationshipId=r.RelationshipId
WHERE r.Kind=0 OR (r.Kind=2 AND COALESCE(a.Purpose,0)=0)
ORDER BY r.RelationshipId
""";
        // Edges pointing at variants not loaded above are dropped. TryAdd keeps only the first
        // edge per source in RelationshipId order, so a variant gets at most one parent and one
        // same-software link.
        using var edges=await command.ExecuteReaderAsync(ct);while(await edges.ReadAsync(ct)){var from=Guid.Parse(edges.GetString(0));var to=Guid.Parse(edges.GetString(1));if(core.TryGetValue(to,out var target)){var r=new FirmwareDatabaseReference(target.Sha256,target.LogicalVariantId);if(edges.GetInt32(2)==0)parent.TryAdd(from,r);else same.TryAdd(from,r);}}
        }
        // The with-expression yields new records carrying the references. Variants without an edge
        // keep null.
        return core.Select(x=>x.Value with{ParentOriginal=parent.GetValueOrDefault(x.Key),SameSoftware=same.GetValueOrDefault(x.Key)}).ToArray();
    }
    private static async Task<Dictionary<Guid,string>>EnsureLocalIdentitiesAsync(SqliteConnection connection,IEnumerable<Guid> ids,CancellationToken ct)
    {
        // Existing mappings are loaded first so that only unmapped variant ids are derived and
        // inserted.
        var result=new Dictionary<Guid,string>();using(var read=connection.CreateCommand()){read.CommandText="SELECT VariantId,LogicalVariantId FROM FirmwareDatabaseLocalIdentities";using var reader=await read.ExecuteReaderAsync(ct);while(await reader.ReadAsync(ct))result[Guid.Parse(reader.GetString(0))]=reader.GetString(1);}
        // Distinct stops a repeated id from being derived and written twice. INSERT OR IGNORE
        // leaves an existing row for that VariantId untouched.
        foreach(var id in ids.Distinct()) if(!result.ContainsKey(id)){var logical=FirmwareDatabaseIdentity.LocalLogicalVariantId(id);using var write=connection.CreateCommand();write.CommandText="INSERT OR IGNORE INTO FirmwareDatabaseLocalIdentities(VariantId,LogicalVariantId) VALUES($variant,$logical)";write.Parameters.AddWithValue("$variant",id.ToString());write.Parameters.AddWithValue("$logical",logical);await write.ExecuteNonQueryAsync(ct);result[id]=logical;}
        return result;
    }
    private static async Task<IReadOnlyList<FirmwareDatabaseVariant>> ReadImportedFirmwareDatabaseVariantsAsync(SqliteConnection connection,string?sha256,CancellationToken ct)=>(await ReadImportedFirmwareDatabaseRowsAsync(connection,sha256,ct)).Select(x=>x.Variant).ToArray();
    private static async Task<HashSet<(string Sha256,string LogicalVariantId)>>ReadHiddenVariantKeysAsync(SqliteConnection connection,string?sha256,CancellationToken ct)
    {
        // A null sha256 returns every hidden key; otherwise only keys for that hash are returned,
        // through a bound parameter.
        var result=new HashSet<(string,string)>();using var command=connection.CreateCommand();command.CommandText="SELECT Sha256,LogicalVariantId FROM FirmwareDatabaseHiddenVariants"+(sha256==null?"":" WHERE Sha256=$sha");if(sha256!=null)command.Parameters.AddWithValue("$sha",sha256);using var reader=await command.ExecuteReaderAsync(ct);while(await reader.ReadAsync(ct))result.Add((reader.GetString(0),reader.GetString(1)));
        return result;
    }
    private static async Task<IReadOnlyList<(string Key,FirmwareDatabaseVariant Variant,DateTimeOffset Created)>> ReadImportedFirmwareDatabaseRowsAsync(SqliteConnection connection,string?sha256,CancellationToken ct)
    {
        var result=new List<(string Key,FirmwareDatabaseVariant Variant,DateTimeOffset Created)>();
        using var command=connection.CreateCommand();
        // With a null sha256 the whole table is read. Order is by ImportedAt and then VariantKey.
        command.CommandText="SELECT VariantKey,SnapshotJson,ImportedAt FROM FirmwareDatabaseVariants"+(sha256==null?"":" WHERE Sha256=$sha")+" ORDER BY ImportedAt,VariantKey";
        if(sha256!=null)command.Parameters.AddWithValue("$sha",sha256);
        using var reader=await command.ExecuteReaderAsync(ct);
        // Snapshots that deserialize to null are skipped. AddedAt and UpdatedAt are both
        // overwritten with the row's ImportedAt, so stored snapshot values for those fields are
        // ignored.
        while(await reader.ReadAsync(ct)){var value=JsonSerializer.Deserialize<FirmwareDatabaseVariant>(reader.GetString(1),FirmwareDatabaseJson);if(value!=null){var imported=DateTimeOffset.Parse(reader.GetString(2));result.Add((reader.GetString(0),WithLogicalIdentity(value) with{AddedAt=imported,UpdatedAt=imported},imported));}}
        return result;
    }
    internal static async Task NormalizeFirmwareDatabaseCatalogAsync(SqliteConnection connection,CancellationToken ct)
    {
        // An empty table is left as it is, without opening a transaction.
        var rows=await ReadImportedFirmwareDatabaseRowsAsync(connection,null,ct);if(rows.Count==0)return;
        var legacyMap=new Dictionary<string,string>(StringComparer.Ordinal);foreach(var row in rows)legacyMap[FirmwareDatabaseIdentity.CoreVariantKey(row.Variant)]=FirmwareDatabaseIdentity.LogicalVariantKey(row.Variant);
        // Rows sharing a logical key collapse to the one with the latest Created. For example, two
        // snapshots imported at T1 and T2 (T1 < T2) keep only the T2 row. OrderByDescending is
        // stable, so on a tie the row read first wins.
        var current=rows.Select(row=>(Created:row.Created,Variant:row.Variant)).GroupBy(row=>FirmwareDatabaseIdentity.LogicalVariantKey(row.Variant),StringComparer.Ordinal).Select(g=>g.OrderByDescending(x=>x.Created).First()).ToArray();
        using var transaction=connection.BeginTransaction();
        // The delete and the reinserts share one transaction; if anything throws before Commit,
        // disposing the transaction rolls the table back.
        using(var delete=connection.CreateCommand()){delete.Transaction=transaction;delete.CommandText="DELETE FROM FirmwareDatabaseVariants";await delete.ExecuteNonQueryAsync(ct);}
        // The logical variant id becomes the new VariantKey, and the import time is rewritten in
        // round-trip "O" format.
        foreach(var row in current){using var insert=connection.CreateCommand();insert.Transaction=transaction;insert.CommandText="INSERT INTO FirmwareDatabaseVariants(VariantKey,Sha256,SnapshotJson,ImportedAt) VALUES($key,$sha,$json,$at)";insert.Parameters.AddWithValue("$key",row.Variant.LogicalVariantId);insert.Parameters.AddWithValue("$sha",row.Variant.Sha256);insert.Parameters.AddWithValue("$json",JsonSerializer.Serialize(row.Variant,FirmwareDatabaseJson));insert.Parameters.AddWithValue("$at",row.Created.ToString("O"));await insert.ExecuteNonQueryAsync(ct);}
        transaction.Commit();
    }
    internal static void ValidateFirmwareDatabaseVariant(FirmwareDatabaseVariant value)
    {
        // Rejects the variant if any of these fail: the hash is not 64 hex characters, the State
        // is not a defined enum value, there are more than 128 modification names, or a non-empty
        // LogicalVariantId is not a valid identity. It also rejects any null or over-length
        // metadata, label, provenance or modification string.
        if(!ValidSha(value.Sha256)||!Enum.IsDefined(value.State)||value.ModificationNames.Count>128||(!string.IsNullOrEmpty(value.LogicalVariantId)&&!FirmwareDatabaseIdentity.IsIdentity(value.LogicalVariantId))||new[]{value.Metadata.Make,value.Metadata.Model,value.Metadata.Engine,value.Metadata.EcuManufacturer,value.Metadata.EcuFamily,value.Metadata.Hw,value.Metadata.Sw,value.Metadata.MemoryReadType,value.Metadata.SoftwareVersion,value.Metadata.VehicleGroup,value.Metadata.CalibrationId,value.VariantLabel,value.Source,value.Note,value.OriginalFilename}.Concat(value.ModificationNames).Any(x=>x==null||x.Length>InputLimits.MaximumMetadataLength))throw new OperationFailure(ErrorCode.InvalidRequest);
        ValidateReference(value.ParentOriginal);ValidateReference(value.SameSoftware);
    }
    private static void ValidateReference(FirmwareDatabaseReference? reference)
    {
        // A null reference passes. A present one needs a valid hash and a valid identity key;
        // unlike a variant's own logical id, the key cannot be empty.
        if(reference!=null&&(!ValidSha(reference.Sha256)||!FirmwareDatabaseIdentity.IsIdentity(reference.VariantKey)))throw new OperationFailure(ErrorCode.InvalidRequest);
    }
    /// <summary>
    /// Uri.IsHexDigit accepts both upper- and lower-case hex digits.
    /// </summary>
    private static bool ValidSha(string value)=>value.Length==64&&value.All(Uri.IsHexDigit);
    public SqliteMetadataRepository(AppPaths paths, IAuditLog log) { this.paths = paths; audit = log; }
    private SqliteConnection Open(bool libraryScan = false) { AppPaths.RejectReparseAncestors(paths.Database);var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = paths.Database, ForeignKeys = true, DefaultTimeout = 30, Pooling = false }.ToString()); try { c.Open(); if (libraryScan) { using var command = c.CreateCommand(); command.CommandText = "PRAGMA cache_size=-32768"; command.ExecuteNonQuery(); } } catch { c.Dispose(); throw; } return c; }
}
