/*
 * Keeps source artifacts in SQLite, together with their stored binaries, provenance, solutions,
 * evidence and firmware relations. Reads join an artifact row to its binary and provenance rows,
 * then attach child lists, either with three queries per artifact or with three table scans
 * grouped in memory. Writes that touch several tables run inside one transaction through Exec,
 * which binds values through Add so that ids and times are stored in a single text form. Reads
 * that filter on Archived=0 hide archived artifacts, and archiving clears an artifact's firmware
 * relations.
 */
using System.Globalization;
using System.Text.Json;
using DORSANOR.Application;
using DORSANOR.Domain;
using Microsoft.Data.Sqlite;

namespace DORSANOR.Infrastructure;

public sealed class SqliteSourceArtifactStore : ISourceArtifactStore
{
    private readonly AppPaths paths;

    /// <summary>
    /// Each operation opens its own connection with pooling off, so the store holds no connection
    /// between calls and each open reads the current paths.Database.
    /// </summary>
    public SqliteSourceArtifactStore(AppPaths paths) => this.paths = paths;

    /// <summary>
    /// DISTINCT is needed because several live artifacts can point at the same binary, which would
    /// otherwise repeat its hash.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListHashesAsync(CancellationToken ct = default)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "SELECT DISTINCT b.Sha256 FROM SourceArtifacts a JOIN BinaryObjects b ON b.BinaryId=a.BinaryId WHERE a.Archived=0";
        using var reader = await command.ExecuteReaderAsync(ct);
        var hashes = new List<string>();
        while (await reader.ReadAsync(ct)) hashes.Add(reader.GetString(0));
        return hashes;
    }

    /// <summary>
    /// The caller owns and disposes the returned connection. ForeignKeys is switched on for every
    /// connection, so the schema's foreign keys are enforced. DefaultTimeout is 30 seconds.
    /// </summary>
    private SqliteConnection Open()
    {
        var builder = new SqliteConnectionStringBuilder { DataSource = paths.Database, ForeignKeys = true, DefaultTimeout = 30, Pooling = false };
        var db = new SqliteConnection(builder.ToString());
        db.Open();
        return db;
    }

    /// <summary>
    /// The archive state is not checked here, so a binary is returned even when every artifact
    /// using it is archived.
    /// </summary>
    public async Task<BinaryObject?> FindBinaryAsync(string sha256, CancellationToken ct = default)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "SELECT BinaryId,Sha256,Size,StorageKey,CreatedAt FROM BinaryObjects WHERE Sha256=$sha";
        // The hash is upper-cased and compared exactly, so this finds only rows whose stored
        // Sha256 is upper case.
        command.Parameters.AddWithValue("$sha", sha256.ToUpperInvariant());
        using var reader = await command.ExecuteReaderAsync(ct);
        return await reader.ReadAsync(ct) ? ReadBinary(reader) : null;
    }

    public async Task<SourceArtifactDetail?> FindByHashAsync(string sha256, CancellationToken ct = default)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "SELECT a.SourceArtifactId FROM SourceArtifacts a JOIN BinaryObjects b ON b.BinaryId=a.BinaryId WHERE b.Sha256=$sha AND a.Archived=0";
        command.Parameters.AddWithValue("$sha", sha256.ToUpperInvariant());
        // ExecuteScalarAsync keeps only the first row's first column. When several live artifacts
        // share the binary, the query has no ORDER BY, so which one is returned is not fixed. The
        // detail is then read again through GetAsync on a second connection.
        var id = await command.ExecuteScalarAsync(ct) as string;
        return id is null ? null : await GetAsync(Guid.Parse(id), ct);
    }

    /// <summary>
    /// There is no Archived filter, so an archived artifact is still returned by id. This goes
    /// through the per-artifact child queries, not the batch path.
    /// </summary>
    public async Task<SourceArtifactDetail?> GetAsync(Guid sourceArtifactId, CancellationToken ct = default)
        => (await ReadAsync("WHERE a.SourceArtifactId=$id", ("$id", sourceArtifactId.ToString()), ct)).SingleOrDefault();

    /// <summary>
    /// Newest UpdatedAt comes first, and SourceArtifactId breaks ties so the order is stable. The
    /// batch path is used because a full list would otherwise cost three child queries per
    /// artifact.
    /// </summary>
    public Task<IReadOnlyList<SourceArtifactDetail>> ListAsync(CancellationToken ct = default)
        => ReadAsync("WHERE a.Archived=0 ORDER BY a.UpdatedAt DESC,a.SourceArtifactId", ct: ct, batchChildren: true);

    /// <summary>
    /// The where text is appended directly after the fixed join, so it must start with WHERE and
    /// may carry ORDER BY. Only the optional single parameter is bound. Columns 0–12 belong to the
    /// artifact, 13–16 to the binary and 17–21 to the provenance, and the readers below rely on
    /// these positions.
    /// </summary>
    private async Task<IReadOnlyList<SourceArtifactDetail>> ReadAsync(string where, (string Key, object? Value)? parameter = null, CancellationToken ct = default, bool batchChildren = false)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = """
SELECT a.SourceArtifactId,a.BinaryId,a.ProvenanceId,a.Kind,a.Format,a.AnalyzerVersion,a.Metadata,
       a.CreatedAt,a.UpdatedAt,a.Archived,a.SyncEnabled,a.SyncRecipients,a.SyncOwnerDeviceId,b.Sha256,b.Size,b.StorageKey,b.CreatedAt,
       p.OriginalFilename,p.Source,p.ObservedAt,p.ImportedAt,p.Note
FROM SourceArtifacts a JOIN BinaryObjects b ON b.BinaryId=a.BinaryId
JOIN ProvenanceRecords p ON p.ProvenanceId=a.ProvenanceId 
""" + where;
        if (parameter is not null) command.Parameters.AddWithValue(parameter.Value.Key, parameter.Value.Value);
        var rows = new List<(SourceArtifact Artifact, BinaryObject Binary, ProvenanceRecord Provenance)>();
        // All header rows are read and the reader is disposed before any child query runs on the
        // same connection.
        using (var reader = await command.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                // Metadata that deserializes to null, such as the JSON text null, becomes a
                // metadata value with all eight fields empty. A NULL in SyncRecipients or
                // SyncOwnerDeviceId stays null rather than becoming an empty array or string.
                var artifact = new SourceArtifact(Guid.Parse(reader.GetString(0)),Guid.Parse(reader.GetString(1)),Guid.Parse(reader.GetString(2)),(SourceArtifactKind)reader.GetInt32(3),reader.GetString(4),reader.GetString(5),
                    JsonSerializer.Deserialize<SourceArtifactMetadata>(reader.GetString(6))??new SourceArtifactMetadata("","","","","","","",""),Date(reader.GetString(7)),Date(reader.GetString(8)),reader.GetInt32(9)!=0) { SyncEnabled=reader.GetInt32(10)!=0, SyncRecipientDeviceIds=reader.IsDBNull(11)?null:JsonSerializer.Deserialize<string[]>(reader.GetString(11)), SyncOwnerDeviceId=reader.IsDBNull(12)?null:reader.GetString(12) };
                var binary = new BinaryObject(artifact.BinaryId, reader.GetString(13), reader.GetInt64(14), reader.GetString(15), Date(reader.GetString(16)));
                var provenance = new ProvenanceRecord(artifact.ProvenanceId,artifact.BinaryId,reader.GetString(17),reader.GetString(18),Date(reader.GetString(19)),Date(reader.GetString(20)),reader.GetString(21));
                rows.Add((artifact, binary, provenance));
            }
        }
        // Batching pays off only when rows exist. For example, 50 artifacts cost 150 child queries
        // on the path below but only 3 in ReadDetailsBatchAsync.
        if (batchChildren && rows.Count > 0) return await ReadDetailsBatchAsync(db, rows, ct);
        var result=new List<SourceArtifactDetail>(rows.Count);
        foreach (var row in rows)
        {
            var solutions=new List<SourceArtifactSolution>();
            using (var query=db.CreateCommand())
            {
                query.CommandText="SELECT SolutionId,SourceArtifactId,Ordinal,RawLabel,SemanticLabel,PayloadOffset,PayloadLength,PayloadSha256 FROM SourceArtifactSolutions WHERE SourceArtifactId=$id ORDER BY Ordinal";
                query.Parameters.AddWithValue("$id", row.Artifact.SourceArtifactId.ToString());
                using var reader=await query.ExecuteReaderAsync(ct); while(await reader.ReadAsync(ct)) solutions.Add(new(Guid.Parse(reader.GetString(0)),Guid.Parse(reader.GetString(1)),reader.GetInt32(2),reader.GetString(3),reader.GetString(4),reader.GetInt64(5),reader.GetInt64(6),reader.GetString(7)));
            }
            var evidence=new List<SourceArtifactEvidence>();
            using (var query=db.CreateCommand())
            {
                // CreatedAt is ordered as text. Values written through Add are UTC round-trip
                // strings of fixed width, so text order matches time order. EvidenceId breaks
                // ties.
                query.CommandText="SELECT EvidenceId,SourceArtifactId,SolutionId,Field,Value,Origin,Status,Detail,AnalyzerVersion,CreatedAt FROM SourceArtifactEvidence WHERE SourceArtifactId=$id ORDER BY CreatedAt,EvidenceId";
                query.Parameters.AddWithValue("$id", row.Artifact.SourceArtifactId.ToString());
                using var reader=await query.ExecuteReaderAsync(ct); while(await reader.ReadAsync(ct)) evidence.Add(new(Guid.Parse(reader.GetString(0)),Guid.Parse(reader.GetString(1)),reader.IsDBNull(2)?null:Guid.Parse(reader.GetString(2)),reader.GetString(3),reader.GetString(4),(EvidenceOrigin)reader.GetInt32(5),(SourceEvidenceStatus)reader.GetInt32(6),reader.GetString(7),reader.GetString(8),Date(reader.GetString(9))));
            }
            var relations=new List<SourceFirmwareRelation>();
            using (var query=db.CreateCommand())
            {
                // Relations are ordered by their numeric Status, highest first, then by the newest
                // UpdatedAt.
                query.CommandText="SELECT RelationId,SourceArtifactId,SourceSolutionId,FirmwareVariantId,Status,Reason,AnalyzerVersion,CreatedAt,UpdatedAt,UserConfirmed FROM SourceFirmwareRelations WHERE SourceArtifactId=$id ORDER BY Status DESC,UpdatedAt DESC";
                query.Parameters.AddWithValue("$id", row.Artifact.SourceArtifactId.ToString());
                using var reader=await query.ExecuteReaderAsync(ct); while(await reader.ReadAsync(ct)) relations.Add(new(Guid.Parse(reader.GetString(0)),Guid.Parse(reader.GetString(1)),Guid.Parse(reader.GetString(2)),Guid.Parse(reader.GetString(3)),(SourceEvidenceStatus)reader.GetInt32(4),reader.GetString(5),reader.GetString(6),Date(reader.GetString(7)),Date(reader.GetString(8)),reader.GetInt32(9)!=0));
            }
            result.Add(new SourceArtifactDetail(row.Artifact,row.Binary,row.Provenance,solutions,evidence,relations));
        }
        return result;
    }

    /// <summary>
    /// Every row of all three child tables is scanned, including rows of archived or unlisted
    /// artifacts. Rows are kept only when their artifact is in the active set. Each list keeps the
    /// per-artifact order given by the ORDER BY, and the result follows the order of rows.
    /// </summary>
    private static async Task<IReadOnlyList<SourceArtifactDetail>> ReadDetailsBatchAsync(SqliteConnection db, IReadOnlyList<(SourceArtifact Artifact, BinaryObject Binary, ProvenanceRecord Provenance)> rows, CancellationToken ct)
    {
        var active=rows.Select(x=>x.Artifact.SourceArtifactId).ToHashSet();
        var solutions=new Dictionary<Guid,List<SourceArtifactSolution>>();
        using(var query=db.CreateCommand())
        {
            query.CommandText="SELECT SolutionId,SourceArtifactId,Ordinal,RawLabel,SemanticLabel,PayloadOffset,PayloadLength,PayloadSha256 FROM SourceArtifactSolutions ORDER BY SourceArtifactId,Ordinal";
            using var reader=await query.ExecuteReaderAsync(ct);
            // A list is created the first time an artifact id is seen. Each later row for that id
            // is appended to it.
            while(await reader.ReadAsync(ct)){var id=Guid.Parse(reader.GetString(1));if(active.Contains(id)){if(!solutions.TryGetValue(id,out var list))solutions[id]=list=[];list.Add(new(Guid.Parse(reader.GetString(0)),id,reader.GetInt32(2),reader.GetString(3),reader.GetString(4),reader.GetInt64(5),reader.GetInt64(6),reader.GetString(7)));}}
        }
        var evidence=new Dictionary<Guid,List<SourceArtifactEvidence>>();
        using(var query=db.CreateCommand())
        {
            query.CommandText="SELECT EvidenceId,SourceArtifactId,SolutionId,Field,Value,Origin,Status,Detail,AnalyzerVersion,CreatedAt FROM SourceArtifactEvidence ORDER BY SourceArtifactId,CreatedAt,EvidenceId";
            using var reader=await query.ExecuteReaderAsync(ct);
            while(await reader.ReadAsync(ct)){var id=Guid.Parse(reader.GetString(1));if(active.Contains(id)){if(!evidence.TryGetValue(id,out var list))evidence[id]=list=[];list.Add(new(Guid.Parse(reader.GetString(0)),id,reader.IsDBNull(2)?null:Guid.Parse(reader.GetString(2)),reader.GetString(3),reader.GetString(4),(EvidenceOrigin)reader.GetInt32(5),(SourceEvidenceStatus)reader.GetInt32(6),reader.GetString(7),reader.GetString(8),Date(reader.GetString(9))));}}
        }
        var relations=new Dictionary<Guid,List<SourceFirmwareRelation>>();
        using(var query=db.CreateCommand())
        {
            query.CommandText="SELECT RelationId,SourceArtifactId,SourceSolutionId,FirmwareVariantId,Status,Reason,AnalyzerVersion,CreatedAt,UpdatedAt,UserConfirmed FROM SourceFirmwareRelations ORDER BY SourceArtifactId,Status DESC,UpdatedAt DESC";
            using var reader=await query.ExecuteReaderAsync(ct);
            while(await reader.ReadAsync(ct)){var id=Guid.Parse(reader.GetString(1));if(active.Contains(id)){if(!relations.TryGetValue(id,out var list))relations[id]=list=[];list.Add(new(Guid.Parse(reader.GetString(0)),id,Guid.Parse(reader.GetString(2)),Guid.Parse(reader.GetString(3)),(SourceEvidenceStatus)reader.GetInt32(4),reader.GetString(5),reader.GetString(6),Date(reader.GetString(7)),Date(reader.GetString(8)),reader.GetInt32(9)!=0));}}
        }
        // Artifacts that have no child rows get empty lists, never null.
        return rows.Select(row=>new SourceArtifactDetail(row.Artifact,row.Binary,row.Provenance,solutions.GetValueOrDefault(row.Artifact.SourceArtifactId)??[],evidence.GetValueOrDefault(row.Artifact.SourceArtifactId)??[],relations.GetValueOrDefault(row.Artifact.SourceArtifactId)??[])).ToArray();
    }

    /// <summary>
    /// A plain save rejects no evidence and writes no firmware relations.
    /// </summary>
    public Task SaveAsync(SourceArtifact artifact, BinaryObject binary, bool isNewBinary, ProvenanceRecord provenance, IReadOnlyList<SourceArtifactSolution> solutions, IReadOnlyList<SourceArtifactEvidence> evidence, CancellationToken ct = default)
        => SaveCoreAsync(artifact, binary, isNewBinary, provenance, solutions, evidence, [], ct);

    /// <summary>
    /// A correction never inserts a binary or any solutions. It may append evidence and mark listed
    /// machine evidence as rejected.
    /// </summary>
    public Task CorrectAnalysisAsync(SourceArtifact artifact, BinaryObject binary, ProvenanceRecord provenance, IReadOnlyList<SourceArtifactEvidence> evidence, IReadOnlyList<Guid> rejectedEvidence, CancellationToken ct = default)
        => SaveCoreAsync(artifact, binary, false, provenance, [], evidence, rejectedEvidence, ct);

    /// <summary>
    /// The steps run in dependency order: binary, provenance, artifact, solutions, evidence, then
    /// rejections. Any failure rolls back the whole save and the exception is rethrown.
    /// </summary>
    private async Task SaveCoreAsync(SourceArtifact artifact, BinaryObject binary, bool isNewBinary, ProvenanceRecord provenance, IReadOnlyList<SourceArtifactSolution> solutions, IReadOnlyList<SourceArtifactEvidence> evidence, IReadOnlyList<Guid> rejectedEvidence, CancellationToken ct)
    {
        using var db = Open();
        using var transaction = db.BeginTransaction();
        try
        {
            // The binary row is inserted only when the caller says it is new. Its hash is stored
            // as given, not upper-cased.
            if (isNewBinary) await Exec(db, transaction, "INSERT INTO BinaryObjects(BinaryId,Sha256,Size,StorageKey,CreatedAt) VALUES($id,$sha,$size,$key,$created)", ct,
                ("$id",binary.BinaryId),("$sha",binary.Sha256),("$size",binary.Size),("$key",binary.StorageKey),("$created",binary.CreatedAt));
            // INSERT OR IGNORE leaves an existing provenance row with the same id, or with another
            // unique key, unchanged.
            await Exec(db, transaction, "INSERT OR IGNORE INTO ProvenanceRecords(ProvenanceId,BinaryId,OriginalFilename,Source,ObservedAt,ImportedAt,Note) VALUES($id,$binary,$name,$source,$observed,$imported,$note)", ct,
                ("$id",provenance.ProvenanceId),("$binary",binary.BinaryId),("$name",provenance.OriginalFilename),("$source",provenance.Source),("$observed",provenance.ObservedAt),("$imported",provenance.ImportedAt),("$note",provenance.Note));
            // On conflict, BinaryId and CreatedAt are not in the update list, so a re-save keeps
            // the artifact's original binary and creation time. Every other column is overwritten.
            await Exec(db, transaction, """
INSERT INTO SourceArtifacts(SourceArtifactId,BinaryId,ProvenanceId,Kind,Format,AnalyzerVersion,Metadata,CreatedAt,UpdatedAt,Archived,SyncEnabled,SyncRecipients,SyncOwnerDeviceId)
VALUES($id,$binary,$provenance,$kind,$format,$analyzer,$metadata,$created,$updated,$archived,$syncEnabled,$syncRecipients,$syncOwner)
ON CONFLICT(SourceArtifactId) DO UPDATE SET ProvenanceId=excluded.ProvenanceId,Kind=excluded.Kind,
  Format=excluded.Format,AnalyzerVersion=excluded.AnalyzerVersion,Metadata=excluded.Metadata,
  UpdatedAt=excluded.UpdatedAt,Archived=excluded.Archived,SyncEnabled=excluded.SyncEnabled,SyncRecipients=excluded.SyncRecipients,SyncOwnerDeviceId=excluded.SyncOwnerDeviceId
""", ct,
                ("$id", artifact.SourceArtifactId), ("$binary", binary.BinaryId), ("$provenance", provenance.ProvenanceId), ("$kind",(int)artifact.Kind), ("$format",artifact.Format), ("$analyzer",artifact.AnalyzerVersion),("$metadata",JsonSerializer.Serialize(artifact.Metadata)),("$created",artifact.CreatedAt),("$updated",artifact.UpdatedAt),("$archived",artifact.Archived?1:0),("$syncEnabled",artifact.SyncEnabled?1:0),("$syncRecipients",artifact.SyncRecipientDeviceIds is null?null:JsonSerializer.Serialize(artifact.SyncRecipientDeviceIds)),("$syncOwner",artifact.SyncOwnerDeviceId));
            // Solutions are matched by (SourceArtifactId, Ordinal). An existing row keeps its
            // SolutionId, and only its labels and payload fields are updated.
            foreach(var solution in solutions) await Exec(db,transaction,"""
INSERT INTO SourceArtifactSolutions(SolutionId,SourceArtifactId,Ordinal,RawLabel,SemanticLabel,PayloadOffset,PayloadLength,PayloadSha256)
VALUES($id,$artifact,$ordinal,$raw,$semantic,$offset,$length,$sha)
ON CONFLICT(SourceArtifactId,Ordinal) DO UPDATE SET RawLabel=excluded.RawLabel,SemanticLabel=excluded.SemanticLabel,
  PayloadOffset=excluded.PayloadOffset,PayloadLength=excluded.PayloadLength,PayloadSha256=excluded.PayloadSha256
""", ct,
                ("$id",solution.SolutionId),("$artifact",solution.SourceArtifactId),("$ordinal",solution.Ordinal),("$raw",solution.RawLabel),("$semantic",solution.SemanticLabel),("$offset",solution.PayloadOffset),("$length",solution.PayloadLength),("$sha",solution.PayloadSha256));
            await AppendEvidenceAsync(db,transaction,evidence,ct);
            // Rejections run after the append, so evidence appended in this same call can also be
            // rejected. Only machine-origin evidence of this artifact changes. Unknown ids, and
            // user evidence, are silently left alone.
            foreach(var id in rejectedEvidence) await Exec(db,transaction,"""
UPDATE SourceArtifactEvidence SET Status=$status
WHERE SourceArtifactId=$artifact AND EvidenceId=$evidence AND Origin=$machine
""",ct,("$status",(int)SourceEvidenceStatus.Rejected),("$artifact",artifact.SourceArtifactId),("$evidence",id),("$machine",(int)EvidenceOrigin.Machine));
            transaction.Commit();
        }
        catch { transaction.Rollback(); throw; }
    }

    /// <summary>
    /// This is an optimistic check: the update proceeds only if the stored metadata still equals
    /// expected. A missing or archived artifact, or a mismatch, throws SourceArtifactConflict. If
    /// anything throws before Commit, disposing the uncommitted transaction discards the work.
    /// </summary>
    public async Task UpdateMetadataAsync(Guid sourceArtifactId, SourceArtifactMetadata expected, SourceArtifactMetadata updated,
        IReadOnlyList<SourceArtifactEvidence> evidence, CancellationToken ct = default)
    {
        using var db=Open();
        using var transaction=db.BeginTransaction();
        using var command=db.CreateCommand();
        command.Transaction=transaction;
        command.CommandText="SELECT Metadata FROM SourceArtifacts WHERE SourceArtifactId=$id AND Archived=0";
        Add(command,"$id",sourceArtifactId);
        var metadata=await command.ExecuteScalarAsync(ct) as string;
        // Stored metadata that deserializes to null is compared as all-empty metadata, the same
        // fallback that ReadAsync uses.
        if(metadata is null||(JsonSerializer.Deserialize<SourceArtifactMetadata>(metadata)??new SourceArtifactMetadata("","","","","","","",""))!=expected)
            throw new OperationFailure(ErrorCode.SourceArtifactConflict);
        // UpdatedAt comes from the clock here, not from the caller. The read and the write share
        // one transaction.
        await Exec(db,transaction,"""
UPDATE SourceArtifacts SET Metadata=$metadata,UpdatedAt=$updated WHERE SourceArtifactId=$id AND Archived=0
""",ct,("$metadata",JsonSerializer.Serialize(updated)),("$updated",DateTimeOffset.UtcNow),("$id",sourceArtifactId));
        await AppendEvidenceAsync(db,transaction,evidence,ct);
        transaction.Commit();
    }

    /// <summary>
    /// Evidence is append-only. INSERT OR IGNORE skips rows whose id is already stored, so an
    /// existing row, including its Rejected status, is never overwritten. Runs inside the caller's
    /// transaction.
    /// </summary>
    private static async Task AppendEvidenceAsync(SqliteConnection db, SqliteTransaction transaction, IReadOnlyList<SourceArtifactEvidence> evidence, CancellationToken ct)
    {
        foreach(var item in evidence) await Exec(db,transaction,"""
INSERT OR IGNORE INTO SourceArtifactEvidence(EvidenceId,SourceArtifactId,SolutionId,Field,Value,Origin,Status,Detail,AnalyzerVersion,CreatedAt)
VALUES($id,$artifact,$solution,$field,$value,$origin,$status,$detail,$analyzer,$created)
""",ct,("$id",item.EvidenceId),("$artifact",item.SourceArtifactId),("$solution",item.SolutionId),("$field",item.Field),("$value",item.Value),("$origin",(int)item.Origin),("$status",(int)item.Status),("$detail",item.Detail),("$analyzer",item.AnalyzerVersion),("$created",item.CreatedAt));
    }

    /// <summary>
    /// Each relation is upserted on (artifact, solution, firmware variant). Stored relations that
    /// are not in the list are left in place. An empty list commits an empty transaction.
    /// </summary>
    public async Task ReplaceRelationsAsync(Guid sourceArtifactId, IReadOnlyList<SourceFirmwareRelation> relations, CancellationToken ct = default)
    {
        using var db = Open();
        using var transaction = db.BeginTransaction();
        try
        {
            // On conflict, RelationId and CreatedAt keep their first values. MAX keeps
            // UserConfirmed at 1 once it is set, even if a later analysis passes 0.
            foreach (var item in relations)
                await Exec(db, transaction, """
INSERT INTO SourceFirmwareRelations(RelationId,SourceArtifactId,SourceSolutionId,FirmwareVariantId,Status,Reason,AnalyzerVersion,CreatedAt,UpdatedAt,UserConfirmed)
VALUES($id,$artifact,$solution,$firmware,$status,$reason,$analyzer,$created,$updated,$confirmed)
ON CONFLICT(SourceArtifactId,SourceSolutionId,FirmwareVariantId) DO UPDATE SET
  Status=excluded.Status,Reason=excluded.Reason,AnalyzerVersion=excluded.AnalyzerVersion,
  UpdatedAt=excluded.UpdatedAt,UserConfirmed=MAX(SourceFirmwareRelations.UserConfirmed,excluded.UserConfirmed)
""", ct, ("$id",item.RelationId),("$artifact",item.SourceArtifactId),("$solution",item.SourceSolutionId),("$firmware",item.FirmwareVariantId),("$status",(int)item.Status),("$reason",item.Reason),("$analyzer",item.AnalyzerVersion),("$created",item.CreatedAt),("$updated",item.UpdatedAt),("$confirmed",item.UserConfirmed?1:0));
            transaction.Commit();
        }
        catch { transaction.Rollback(); throw; }
    }

    /// <summary>
    /// Returns null, and changes nothing, when the artifact is missing or already archived.
    /// Otherwise it marks the artifact archived, drops its firmware relations, and reports whether
    /// anything else still references its binary.
    /// </summary>
    public async Task<(BinaryObject Binary, bool BinaryStillUsed)?> ArchiveAsync(Guid sourceArtifactId, CancellationToken ct = default)
    {
        using var db=Open();
        using var transaction=db.BeginTransaction();
        try
        {
            BinaryObject? binary;
            using(var query=db.CreateCommand()){query.Transaction=transaction;query.CommandText="""
SELECT b.BinaryId,b.Sha256,b.Size,b.StorageKey,b.CreatedAt
FROM SourceArtifacts a JOIN BinaryObjects b ON b.BinaryId=a.BinaryId
WHERE a.SourceArtifactId=$id AND a.Archived=0
""";query.Parameters.AddWithValue("$id",sourceArtifactId.ToString());using var reader=await query.ExecuteReaderAsync(ct);binary=await reader.ReadAsync(ct)?ReadBinary(reader):null;}
            if(binary is null){transaction.Rollback();return null;}
            // This filter has no Archived check, which is enough because the live check above ran
            // in the same transaction.
            await Exec(db,transaction,"UPDATE SourceArtifacts SET Archived=1,UpdatedAt=$updated WHERE SourceArtifactId=$id",ct,("$updated", DateTimeOffset.UtcNow),("$id",sourceArtifactId));
            await Exec(db,transaction,"DELETE FROM SourceFirmwareRelations WHERE SourceArtifactId=$id",ct,("$id",sourceArtifactId));
            // The count sums three kinds of reference: live artifacts on the binary, firmware
            // variants that are not archived, and bundle files owned by such variants. The
            // just-archived artifact already has Archived=1, so it is not counted. For example, if
            // two artifacts share a binary and nothing else uses it, archiving one leaves a count
            // of 1, so BinaryStillUsed is true.
            using(var query=db.CreateCommand()){query.Transaction=transaction;query.CommandText="""
SELECT
  (SELECT COUNT(*) FROM SourceArtifacts WHERE BinaryId=$binary AND Archived=0) +
  (SELECT COUNT(*) FROM FirmwareVariants v WHERE v.BinaryId=$binary
     AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=v.VariantId)) +
  (SELECT COUNT(*) FROM FirmwareBundleFiles f
     JOIN FirmwareVariants v ON v.VariantId=f.OwnerVariantId
     WHERE f.BinaryId=$binary
       AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=v.VariantId))
""";query.Parameters.AddWithValue("$binary",binary.BinaryId.ToString());var count=Convert.ToInt64(await query.ExecuteScalarAsync(ct),System.Globalization.CultureInfo.InvariantCulture);
            transaction.Commit();return(binary,count>0);}
        }
        catch{transaction.Rollback();throw;}
    }

    /// <summary>
    /// An archived or missing artifact updates no row, so it throws SourceArtifactNotFound. The
    /// time is formatted in "O" form, as Add does in other methods.
    /// </summary>
    public async Task SetSyncEnabledAsync(Guid sourceArtifactId, bool enabled, CancellationToken ct = default)
    {
        using var db=Open();
        using var command=db.CreateCommand();
        command.CommandText="UPDATE SourceArtifacts SET SyncEnabled=$enabled,UpdatedAt=$updated WHERE SourceArtifactId=$id AND Archived=0";
        command.Parameters.AddWithValue("$enabled",enabled?1:0);
        command.Parameters.AddWithValue("$updated",DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$id",sourceArtifactId.ToString());
        if(await command.ExecuteNonQueryAsync(ct)!=1)throw new OperationFailure(ErrorCode.SourceArtifactNotFound);
    }

    /// <summary>
    /// Ids are trimmed, blanks are dropped, and the rest are deduplicated and sorted ordinally. For
    /// example, [" b", "a", "b", ""] becomes ["a","b"]. An empty result disables sync and stores
    /// "[]" rather than NULL.
    /// </summary>
    public async Task SetSyncRecipientsAsync(Guid sourceArtifactId,IReadOnlyCollection<string> recipientDeviceIds,string? ownerDeviceId,CancellationToken ct=default)
    {
        var recipients=recipientDeviceIds.Where(x=>!string.IsNullOrWhiteSpace(x)).Select(x=>x.Trim()).Distinct(StringComparer.Ordinal).OrderBy(x=>x,StringComparer.Ordinal).ToArray();
        using var db=Open();
        using var command=db.CreateCommand();
        // COALESCE sets the owner only while none is stored, so the first owner recorded is kept.
        // Passing null leaves the stored owner unchanged.
        command.CommandText="UPDATE SourceArtifacts SET SyncEnabled=$enabled,SyncRecipients=$recipients,SyncOwnerDeviceId=COALESCE(SyncOwnerDeviceId,$owner),UpdatedAt=$updated WHERE SourceArtifactId=$id AND Archived=0";
        command.Parameters.AddWithValue("$enabled",recipients.Length>0?1:0);
        command.Parameters.AddWithValue("$recipients",JsonSerializer.Serialize(recipients));
        command.Parameters.AddWithValue("$owner",(object?)ownerDeviceId??DBNull.Value);
        command.Parameters.AddWithValue("$updated",DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$id",sourceArtifactId.ToString());
        if(await command.ExecuteNonQueryAsync(ct)!=1)throw new OperationFailure(ErrorCode.SourceArtifactNotFound);
    }

    /// <summary>
    /// Expects the binary columns at positions 0–4 in this order, as in the selects of
    /// FindBinaryAsync and ArchiveAsync.
    /// </summary>
    private static BinaryObject ReadBinary(SqliteDataReader reader) =>
        new(Guid.Parse(reader.GetString(0)), reader.GetString(1), reader.GetInt64(2), reader.GetString(3), Date(reader.GetString(4)));
    /// <summary>
    /// RoundtripKind parses the "O" strings written by Add back with their stored offset.
    /// </summary>
    private static DateTimeOffset Date(string value) => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    /// <summary>
    /// Runs one statement on a fresh command bound to tx, so tx must belong to db. The number of
    /// affected rows is ignored.
    /// </summary>
    private static async Task Exec(SqliteConnection db, SqliteTransaction tx, string sql, CancellationToken ct, params (string Key, object? Value)[] values)
    {
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var (key, value) in values) Add(command, key, value);
        await command.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Guids are stored as their default ToString text, the same form the id queries bind, so
    /// lookups match. Times are converted to UTC first, so 10:00 at +02:00 is stored as 08:00 at
    /// +00:00. Null becomes DBNull, and other values pass through unchanged.
    /// </summary>
    private static void Add(SqliteCommand command, string key, object? value)
        => command.Parameters.AddWithValue(key, value switch { Guid g => g.ToString(), DateTimeOffset d => d.ToUniversalTime().ToString("O"), null => DBNull.Value, _ => value });
}
