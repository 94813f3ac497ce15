using System.Globalization; using System.Text.Json; using DORSANOR.Application; using DORSANOR.Domain; using Microsoft.Data.Sqlite;
namespace DORSANOR.Infrastructure;
public sealed partial class SqliteMetadataRepository : IFirmwareDatabaseStore, IMetadataRepository
{
    /// <summary>
    /// Needs Migration001 applied first, because its foreign keys and indexes target
    /// ProvenanceRecords, FirmwareVariants and FirmwareRelationships, which this script does not
    /// create. The CHECK constraints reject display names and comment bodies that are empty or only
    /// whitespace once trimmed.
    /// </summary>
    private const string Migration002=
        "CREATE TABLE Customers(CustomerId TEXT PRIMARY KEY, DisplayName TEXT NOT NULL CHECK(length(trim(DisplayName))>0),\n"+
        "    Phone TEXT NOT NULL, Email TEXT NOT NULL, CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL);\n"+
        "CREATE TABLE CustomerVehicles(VehicleId TEXT PRIMARY KEY, CustomerId TEXT NOT NULL REFERENCES Customers(CustomerId),\n"+
        "    Vin TEXT NOT NULL, Registration TEXT NOT NULL, Make TEXT NOT NULL, Model TEXT NOT NULL,\n"+
        "    Generation TEXT NOT NULL, Year TEXT NOT NULL, Engine TEXT NOT NULL, Note TEXT NOT NULL);\n"+
        "CREATE INDEX IX_CustomerVehicle_Customer ON CustomerVehicles(CustomerId);\n"+
        "CREATE TABLE CustomerComments(CommentId TEXT PRIMARY KEY, CustomerId TEXT NOT NULL REFERENCES Customers(CustomerId),\n"+
        "    Body TEXT NOT NULL CHECK(length(trim(Body))>0), CreatedAt TEXT NOT NULL, EditedAt TEXT);\n"+
        "CREATE INDEX IX_CustomerComment_CustomerDate ON CustomerComments(CustomerId,CreatedAt);\n"+
        "CREATE TABLE CustomerFirmwareAssociations(VehicleId TEXT NOT NULL REFERENCES CustomerVehicles(VehicleId),\n"+
        "    ProvenanceId TEXT NOT NULL REFERENCES ProvenanceRecords(ProvenanceId), CreatedAt TEXT NOT NULL,\n"+
        "    PRIMARY KEY(VehicleId,ProvenanceId));\n"+
        "CREATE INDEX IX_CustomerFirmware_Provenance ON CustomerFirmwareAssociations(ProvenanceId);\n"+
        "CREATE INDEX IX_Variant_Provenance ON FirmwareVariants(ProvenanceId);\n"+
        "CREATE INDEX IX_Relationship_From ON FirmwareRelationships(FromVariantId,Kind);\n"+
        "CREATE INDEX IX_Relationship_To ON FirmwareRelationships(ToVariantId,Kind);\n"+
        "PRAGMA user_version=2;";
    /// <summary>
    /// SQLite only accepts ADD COLUMN ... NOT NULL with a non-null default, so each new column
    /// carries DEFAULT ''; rows that already exist read back an empty string for every added field.
    /// </summary>
    private const string Migration003=
        "ALTER TABLE Customers ADD COLUMN FirstName TEXT NOT NULL DEFAULT '';\n"+
        "ALTER TABLE Customers ADD COLUMN LastName TEXT NOT NULL DEFAULT '';\n"+
        "ALTER TABLE Customers ADD COLUMN Company TEXT NOT NULL DEFAULT '';\n"+
        "ALTER TABLE Customers ADD COLUMN SecondaryPhone TEXT NOT NULL DEFAULT '';\n"+
        "ALTER TABLE Customers ADD COLUMN Address TEXT NOT NULL DEFAULT '';\n"+
        "ALTER TABLE Customers ADD COLUMN City TEXT NOT NULL DEFAULT '';\n"+
        "ALTER TABLE Customers ADD COLUMN PostalCode TEXT NOT NULL DEFAULT '';\n"+
        "ALTER TABLE Customers ADD COLUMN Country TEXT NOT NULL DEFAULT '';\n"+
        "ALTER TABLE Customers ADD COLUMN Notes TEXT NOT NULL DEFAULT '';\n"+
        "ALTER TABLE CustomerVehicles ADD COLUMN EngineCode TEXT NOT NULL DEFAULT '';\n"+
        "ALTER TABLE CustomerVehicles ADD COLUMN EcuManufacturer TEXT NOT NULL DEFAULT '';\n"+
        "ALTER TABLE CustomerVehicles ADD COLUMN EcuFamily TEXT NOT NULL DEFAULT '';\n"+
        "ALTER TABLE CustomerVehicles ADD COLUMN Hw TEXT NOT NULL DEFAULT '';\n"+
        "ALTER TABLE CustomerVehicles ADD COLUMN Sw TEXT NOT NULL DEFAULT '';\n"+
        "ALTER TABLE CustomerComments ADD COLUMN Author TEXT NOT NULL DEFAULT '';\n"+
        "PRAGMA user_version=3;";
    /// <summary>
    /// Like Migration003, this gives existing customers an empty Avatar value rather than NULL.
    /// </summary>
    private const string Migration004=
        "ALTER TABLE Customers ADD COLUMN Avatar TEXT NOT NULL DEFAULT '';\n"+
        "PRAGMA user_version=4;";
    private AppPaths paths;
    private IAuditLog audit;
    /// <summary>
    /// Creates the base tables and their append-only rules. The Sha256 check requires exactly 64
    /// characters, and the NOT GLOB pattern rejects any character outside 0-9 and A-F, so a
    /// lowercase digest such as one starting "ab" fails the insert. The triggers abort every UPDATE
    /// or DELETE on BinaryObjects and ProvenanceRecords, so rows in those tables can only ever be
    /// added.
    /// </summary>
    private const string Migration001=
        "CREATE TABLE BinaryObjects(\r\n"+
        "    BinaryId TEXT PRIMARY KEY, Sha256 TEXT NOT NULL UNIQUE CHECK(length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*'),\r\n"+
        "    Size INTEGER NOT NULL CHECK(Size>0), StorageKey TEXT NOT NULL UNIQUE, CreatedAt TEXT NOT NULL);\r\n"+
        "CREATE TABLE ProvenanceRecords(\r\n"+
        "    ProvenanceId TEXT PRIMARY KEY, BinaryId TEXT NOT NULL REFERENCES BinaryObjects(BinaryId),\r\n"+
        "    OriginalFilename TEXT NOT NULL, Source TEXT NOT NULL, ObservedAt TEXT NOT NULL, ImportedAt TEXT NOT NULL, Note TEXT NOT NULL);\r\n"+
        "CREATE INDEX IX_Provenance_Binary ON ProvenanceRecords(BinaryId);\r\n"+
        "CREATE TABLE FirmwareRecords(FirmwareId TEXT PRIMARY KEY, UserMetadata TEXT NOT NULL);\r\n"+
        "CREATE TABLE FirmwareVariants(\r\n"+
        "    VariantId TEXT PRIMARY KEY, FirmwareId TEXT NOT NULL REFERENCES FirmwareRecords(FirmwareId),\r\n"+
        "    BinaryId TEXT NOT NULL REFERENCES BinaryObjects(BinaryId), State INTEGER NOT NULL CHECK(State IN (0,1,2)),\r\n"+
        "    Label TEXT NOT NULL, ProvenanceId TEXT NOT NULL REFERENCES ProvenanceRecords(ProvenanceId));\r\n"+
        "CREATE INDEX IX_Variant_Binary ON FirmwareVariants(BinaryId);\r\n"+
        "CREATE TABLE SolutionVariants(SolutionId TEXT PRIMARY KEY, VariantId TEXT NOT NULL UNIQUE REFERENCES FirmwareVariants(VariantId), ModificationName TEXT NOT NULL);\r\n"+
        "CREATE TABLE FirmwareRelationships(RelationshipId TEXT PRIMARY KEY, FromVariantId TEXT NOT NULL REFERENCES FirmwareVariants(VariantId),\r\n"+
        "    ToVariantId TEXT NOT NULL REFERENCES FirmwareVariants(VariantId), Kind INTEGER NOT NULL CHECK(Kind IN (0,1,2)));\r\n"+
        "CREATE TRIGGER ImmutableBinary BEFORE UPDATE ON BinaryObjects BEGIN SELECT RAISE(ABORT,'BinaryObject is immutable'); END;\r\n"+
        "CREATE TRIGGER PreserveBinary BEFORE DELETE ON BinaryObjects BEGIN SELECT RAISE(ABORT,'BinaryObject deletion is not supported'); END;\r\n"+
        "CREATE TRIGGER PreserveProvenanceUpdate BEFORE UPDATE ON ProvenanceRecords BEGIN SELECT RAISE(ABORT,'Provenance is append-only'); END;\r\n"+
        "CREATE TRIGGER PreserveProvenanceDelete BEFORE DELETE ON ProvenanceRecords BEGIN SELECT RAISE(ABORT,'Provenance is append-only'); END;\r\n"+
        "PRAGMA user_version=1;";
    /// <summary>
    /// Rebuilds SolutionVariants by rename, create, copy and drop, because the old column-level
    /// UNIQUE on VariantId cannot be altered in place. The new UNIQUE(VariantId,ModificationName)
    /// allows several solutions per variant but only one of each name. Copied rows get SortOrder 0.
    /// </summary>
    private const string Migration005=
        "ALTER TABLE SolutionVariants RENAME TO LegacySolutionVariants;\r\n"+
        "CREATE TABLE SolutionVariants(\r\n"+
        "    SolutionId TEXT PRIMARY KEY,\r\n"+
        "    VariantId TEXT NOT NULL REFERENCES FirmwareVariants(VariantId),\r\n"+
        "    ModificationName TEXT NOT NULL,\r\n"+
        "    SortOrder INTEGER NOT NULL DEFAULT 0,\r\n"+
        "    UNIQUE(VariantId,ModificationName));\r\n"+
        "INSERT INTO SolutionVariants(SolutionId,VariantId,ModificationName,SortOrder)\r\n"+
        "    SELECT SolutionId,VariantId,ModificationName,0 FROM LegacySolutionVariants;\r\n"+
        "DROP TABLE LegacySolutionVariants;\r\n"+
        "CREATE INDEX IX_SolutionVariant_Variant ON SolutionVariants(VariantId,SortOrder);\r\n"+
        "PRAGMA user_version=5;";
    /// <summary>
    /// A variant counts as archived when its id has a row here. The read queries below test for
    /// this with NOT EXISTS instead of a flag column on FirmwareVariants.
    /// </summary>
    private const string Migration006=
        "CREATE TABLE ArchivedFirmwareVariants(\r\n"+
        "    VariantId TEXT PRIMARY KEY REFERENCES FirmwareVariants(VariantId),\r\n"+
        "    ArchivedAt TEXT NOT NULL);\r\n"+
        "PRAGMA user_version=6;";
    /// <summary>
    /// Backfills an annotation only for Kind=2 relationships. Purpose becomes 1 when both endpoint
    /// variants point to the same BinaryId and 0 otherwise, which is the same rule the read queries
    /// fall back to through COALESCE when no annotation row exists.
    /// </summary>
    private const string Migration007=
        "CREATE TABLE FirmwareRelationshipAnnotations(\r\n"+
        "    RelationshipId TEXT PRIMARY KEY REFERENCES FirmwareRelationships(RelationshipId) ON DELETE CASCADE,\r\n"+
        "    Purpose INTEGER NOT NULL CHECK(Purpose IN (0,1)),\r\n"+
        "    Note TEXT NOT NULL DEFAULT '');\r\n"+
        "INSERT INTO FirmwareRelationshipAnnotations(RelationshipId,Purpose,Note)\r\n"+
        "    SELECT r.RelationshipId,CASE WHEN source.BinaryId=target.BinaryId THEN 1 ELSE 0 END,''\r\n"+
        "    FROM FirmwareRelationships r\r\n"+
        "    JOIN FirmwareVariants source ON source.VariantId=r.FromVariantId\r\n"+
        "    JOIN FirmwareVariants target ON target.VariantId=r.ToVariantId\r\n"+
        "    WHERE r.Kind=2;\r\n"+
        "PRAGMA user_version=7;";
    /// <summary>
    /// VariantKey is only checked for length 64, while Sha256 also has to be uppercase hex. The
    /// Sha256 column is indexed but not unique, so several keys may share one digest.
    /// </summary>
    private const string Migration008=
        "CREATE TABLE FirmwareDatabaseVariants(\r\n"+
        "    VariantKey TEXT PRIMARY KEY CHECK(length(VariantKey)=64),\r\n"+
        "    Sha256 TEXT NOT NULL CHECK(length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*'),\r\n"+
        "    SnapshotJson TEXT NOT NULL,\r\n"+
        "    ImportedAt TEXT NOT NULL);\r\n"+
        "CREATE INDEX IX_FirmwareDatabaseVariants_Sha256 ON FirmwareDatabaseVariants(Sha256);\r\n"+
        "PRAGMA user_version=8;";
    /// <summary>
    /// The UNIQUE constraint ties each LogicalVariantId to at most one local variant. ON DELETE
    /// CASCADE removes the mapping together with its variant.
    /// </summary>
    private const string Migration009=
        "CREATE TABLE FirmwareDatabaseLocalIdentities(\r\n"+
        "    VariantId TEXT PRIMARY KEY REFERENCES FirmwareVariants(VariantId) ON DELETE CASCADE,\r\n"+
        "    LogicalVariantId TEXT NOT NULL UNIQUE CHECK(length(LogicalVariantId)=64));\r\n"+
        "PRAGMA user_version=9;";
    /// <summary>
    /// SortOrder orders the bundle files of one owner through the composite index. Deleting the
    /// owner variant cascades to its rows, while BinaryId and ProvenanceId have no cascade.
    /// </summary>
    private const string Migration010=
        "CREATE TABLE FirmwareBundleFiles(\r\n"+
        "    ComponentId TEXT PRIMARY KEY,\r\n"+
        "    OwnerVariantId TEXT NOT NULL REFERENCES FirmwareVariants(VariantId) ON DELETE CASCADE,\r\n"+
        "    BinaryId TEXT NOT NULL REFERENCES BinaryObjects(BinaryId),\r\n"+
        "    ProvenanceId TEXT NOT NULL REFERENCES ProvenanceRecords(ProvenanceId),\r\n"+
        "    Role TEXT NOT NULL DEFAULT '',\r\n"+
        "    SortOrder INTEGER NOT NULL DEFAULT 0);\r\n"+
        "CREATE INDEX IX_FirmwareBundleFiles_Owner ON FirmwareBundleFiles(OwnerVariantId,SortOrder);\r\n"+
        "CREATE INDEX IX_FirmwareBundleFiles_Binary ON FirmwareBundleFiles(BinaryId);\r\n"+
        "PRAGMA user_version=10;";
    /// <summary>
    /// Existing variants start as not practically verified (0); the CHECK limits the column to 0 or
    /// 1.
    /// </summary>
    private const string Migration011=
        "ALTER TABLE FirmwareVariants ADD COLUMN PracticallyVerified INTEGER NOT NULL DEFAULT 0 CHECK(PracticallyVerified IN (0,1));\r\n"+
        "PRAGMA user_version=11;";
    /// <summary>
    /// The composite key lets the same digest be hidden for several logical variants, but hides
    /// each pair only once.
    /// </summary>
    private const string Migration012=
        "CREATE TABLE FirmwareDatabaseHiddenVariants(\r\n"+
        "    Sha256 TEXT NOT NULL CHECK(length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*'),\r\n"+
        "    LogicalVariantId TEXT NOT NULL CHECK(length(LogicalVariantId)=64),\r\n"+
        "    HiddenAt TEXT NOT NULL,\r\n"+
        "    PRIMARY KEY(Sha256,LogicalVariantId));\r\n"+
        "PRAGMA user_version=12;";
    /// <summary>
    /// The unique index on BinaryId allows at most one source artifact per stored binary. On
    /// SourceArtifactEvidence, SolutionId may be NULL, for evidence that belongs to the artifact
    /// rather than to one solution. GeneratedSolutionLineage keeps its row when the target variant
    /// is deleted (TargetVariantId becomes NULL) but is removed with its output variant.
    /// </summary>
    private const string Migration013=
        "CREATE TABLE SourceArtifacts(\r\n"+
        "    SourceArtifactId TEXT PRIMARY KEY,\r\n"+
        "    BinaryId TEXT NOT NULL REFERENCES BinaryObjects(BinaryId),\r\n"+
        "    ProvenanceId TEXT NOT NULL REFERENCES ProvenanceRecords(ProvenanceId),\r\n"+
        "    Kind INTEGER NOT NULL CHECK(Kind IN (0,1,2)),\r\n"+
        "    Format TEXT NOT NULL, AnalyzerVersion TEXT NOT NULL, Metadata TEXT NOT NULL,\r\n"+
        "    CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL,\r\n"+
        "    Archived INTEGER NOT NULL DEFAULT 0 CHECK(Archived IN (0,1)));\r\n"+
        "CREATE UNIQUE INDEX IX_SourceArtifacts_Binary ON SourceArtifacts(BinaryId);\r\n"+
        "CREATE TABLE SourceArtifactSolutions(\r\n"+
        "    SolutionId TEXT PRIMARY KEY,\r\n"+
        "    SourceArtifactId TEXT NOT NULL REFERENCES SourceArtifacts(SourceArtifactId) ON DELETE CASCADE,\r\n"+
        "    Ordinal INTEGER NOT NULL CHECK(Ordinal>=0), RawLabel TEXT NOT NULL, SemanticLabel TEXT NOT NULL,\r\n"+
        "    PayloadOffset INTEGER NOT NULL CHECK(PayloadOffset>=0), PayloadLength INTEGER NOT NULL CHECK(PayloadLength>0),\r\n"+
        "    PayloadSha256 TEXT NOT NULL CHECK(length(PayloadSha256)=64 AND PayloadSha256 NOT GLOB '*[^0-9A-F]*'),\r\n"+
        "    UNIQUE(SourceArtifactId,Ordinal));\r\n"+
        "CREATE INDEX IX_SourceArtifactSolutions_Artifact ON SourceArtifactSolutions(SourceArtifactId,Ordinal);\r\n"+
        "CREATE TABLE SourceArtifactEvidence(\r\n"+
        "    EvidenceId TEXT PRIMARY KEY,\r\n"+
        "    SourceArtifactId TEXT NOT NULL REFERENCES SourceArtifacts(SourceArtifactId) ON DELETE CASCADE,\r\n"+
        "    SolutionId TEXT NULL REFERENCES SourceArtifactSolutions(SolutionId) ON DELETE CASCADE,\r\n"+
        "    Field TEXT NOT NULL, Value TEXT NOT NULL, Origin INTEGER NOT NULL CHECK(Origin IN (0,1,2)),\r\n"+
        "    Status INTEGER NOT NULL CHECK(Status IN (0,1,2,3,4)), Detail TEXT NOT NULL,\r\n"+
        "    AnalyzerVersion TEXT NOT NULL, CreatedAt TEXT NOT NULL);\r\n"+
        "CREATE INDEX IX_SourceArtifactEvidence_Artifact ON SourceArtifactEvidence(SourceArtifactId,Field);\r\n"+
        "CREATE TABLE SourceFirmwareRelations(\r\n"+
        "    RelationId TEXT PRIMARY KEY,\r\n"+
        "    SourceArtifactId TEXT NOT NULL REFERENCES SourceArtifacts(SourceArtifactId) ON DELETE CASCADE,\r\n"+
        "    SourceSolutionId TEXT NOT NULL REFERENCES SourceArtifactSolutions(SolutionId) ON DELETE CASCADE,\r\n"+
        "    FirmwareVariantId TEXT NOT NULL REFERENCES FirmwareVariants(VariantId) ON DELETE CASCADE,\r\n"+
        "    Status INTEGER NOT NULL CHECK(Status IN (0,1,2,3,4)), Reason TEXT NOT NULL,\r\n"+
        "    AnalyzerVersion TEXT NOT NULL, CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL,\r\n"+
        "    UserConfirmed INTEGER NOT NULL DEFAULT 0 CHECK(UserConfirmed IN (0,1)),\r\n"+
        "    UNIQUE(SourceArtifactId,SourceSolutionId,FirmwareVariantId));\r\n"+
        "CREATE INDEX IX_SourceFirmwareRelations_Firmware ON SourceFirmwareRelations(FirmwareVariantId,Status);\r\n"+
        "CREATE TABLE GeneratedSolutionLineage(\r\n"+
        "    LineageId TEXT PRIMARY KEY,\r\n"+
        "    OutputVariantId TEXT NOT NULL REFERENCES FirmwareVariants(VariantId) ON DELETE CASCADE,\r\n"+
        "    TargetVariantId TEXT NULL REFERENCES FirmwareVariants(VariantId) ON DELETE SET NULL,\r\n"+
        "    SourceArtifactId TEXT NOT NULL REFERENCES SourceArtifacts(SourceArtifactId),\r\n"+
        "    SourceSolutionId TEXT NOT NULL REFERENCES SourceArtifactSolutions(SolutionId),\r\n"+
        "    Readiness INTEGER NOT NULL CHECK(Readiness IN (0,1,2)),\r\n"+
        "    EvidenceStatus INTEGER NOT NULL CHECK(EvidenceStatus IN (0,1,2,3,4)),\r\n"+
        "    AnalyzerVersion TEXT NOT NULL, CreatedAt TEXT NOT NULL);\r\n"+
        "CREATE INDEX IX_GeneratedSolutionLineage_Output ON GeneratedSolutionLineage(OutputVariantId);\r\n"+
        "PRAGMA user_version=13;";
    /// <summary>
    /// DEFAULT 1 means every variant and artifact that already exists becomes sync-enabled.
    /// </summary>
    private const string Migration014=
        "ALTER TABLE FirmwareVariants ADD COLUMN SyncEnabled INTEGER NOT NULL DEFAULT 1 CHECK(SyncEnabled IN (0,1));\r\n"+
        "ALTER TABLE SourceArtifacts ADD COLUMN SyncEnabled INTEGER NOT NULL DEFAULT 1 CHECK(SyncEnabled IN (0,1));\r\n"+
        "PRAGMA user_version=14;";
    /// <summary>
    /// These columns are nullable with no default, so existing rows read NULL rather than an empty
    /// string.
    /// </summary>
    private const string Migration015=
        "ALTER TABLE FirmwareVariants ADD COLUMN SyncRecipients TEXT NULL;\r\n"+
        "ALTER TABLE FirmwareVariants ADD COLUMN SyncOwnerDeviceId TEXT NULL;\r\n"+
        "ALTER TABLE SourceArtifacts ADD COLUMN SyncRecipients TEXT NULL;\r\n"+
        "ALTER TABLE SourceArtifacts ADD COLUMN SyncOwnerDeviceId TEXT NULL;\r\n"+
        "PRAGMA user_version=15;";
    /// <summary>
    /// Returns every stored relationship, with no archive filter and no Purpose lookup, and casts
    /// the raw Kind integer straight to RelationshipKind. Guid.Parse throws if a stored id is not
    /// valid Guid text.
    /// </summary>
    public async Task<IReadOnlyList<FirmwareRelationship>> RelationshipsAsync(CancellationToken ct=default){using var db=Open(false);using var q=db.CreateCommand();q.CommandText="SELECT RelationshipId,FromVariantId,ToVariantId,Kind FROM FirmwareRelationships";using var r=await q.ExecuteReaderAsync(ct);var result=new List<FirmwareRelationship>();while(await r.ReadAsync(ct))result.Add(new FirmwareRelationship(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),Guid.Parse(r.GetString(2)),(RelationshipKind)r.GetInt32(3)));return result;}
    /// <summary>
    /// Passing null selects the unfiltered branch of the shared query, so every relationship
    /// between two non-archived variants is returned.
    /// </summary>
    public Task<IReadOnlyList<FirmwareRelationshipClassification>> RelationshipClassificationsAsync(CancellationToken ct=default)=>ReadRelationshipClassificationsAsync(null,ct);
    /// <summary>
    /// Restricts results to edges whose two endpoints are both in variantIds. An empty collection
    /// serializes to "[]", so json_each yields nothing and the result is empty.
    /// </summary>
    public Task<IReadOnlyList<FirmwareRelationshipClassification>> FirmwareContextRelationshipsAsync(IReadOnlyCollection<Guid> variantIds,CancellationToken ct)=>ReadRelationshipClassificationsAsync(variantIds,ct);
    private async Task<IReadOnlyList<FirmwareRelationshipClassification>> ReadRelationshipClassificationsAsync(IReadOnlyCollection<Guid>? variantIds,CancellationToken ct){using var db=Open(false);using var q=db.CreateCommand();
        // Purpose comes from the annotation row when there is one, and otherwise from comparing
        // the endpoints' BinaryId, so Kind 1 edges, which Migration007 never annotated, still get
        // a computed Purpose. An edge is left out when either endpoint is archived.
        q.CommandText="""
            SELECT r.RelationshipId,r.FromVariantId,r.ToVariantId,r.Kind,
                   COALESCE(a.Purpose,CASE WHEN source.BinaryId=target.BinaryId THEN 1 ELSE 0 END)
            FROM FirmwareRelationships r
            JOIN FirmwareVariants source ON source.VariantId=r.FromVariantId
            JOIN FirmwareVariants target ON target.VariantId=r.ToVariantId
            LEFT JOIN FirmwareRelationshipAnnotations a ON a.RelationshipId=r.RelationshipId
            WHERE NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants x WHERE x.VariantId=r.FromVariantId)
              AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants x WHERE x.VariantId=r.ToVariantId)
            """+(variantIds is null?" ":"""
              AND r.FromVariantId IN (SELECT value FROM json_each($variantIds))
              AND r.ToVariantId IN (SELECT value FROM json_each($variantIds))
            """)+" ORDER BY r.Kind,r.RelationshipId";
        // The ids are sent as one JSON array and expanded by json_each. A match therefore needs
        // the stored VariantId text to equal the serialized Guid text exactly.
        if(variantIds is not null)q.Parameters.AddWithValue("$variantIds",JsonSerializer.Serialize(variantIds)); using var reader=await q.ExecuteReaderAsync(ct);var result=new List<FirmwareRelationshipClassification>();
        // Kind 0 always maps to FamilyRelated whatever its Purpose. Any other kind uses Purpose:
        // for example, Kind 2 between variants with different binaries and no annotation gives
        // Purpose 0 and so SourceSolution, while the same binary gives 1 and so PatchedCopy.
        while(await reader.ReadAsync(ct)){var kind=reader.GetInt32(3)==0?FirmwareRelationshipDisplayKind.FamilyRelated:reader.GetInt32(4)==0?FirmwareRelationshipDisplayKind.SourceSolution:FirmwareRelationshipDisplayKind.PatchedCopy;result.Add(new(Guid.Parse(reader.GetString(0)),Guid.Parse(reader.GetString(1)),Guid.Parse(reader.GetString(2)),kind));}
        return result;}
    /// <summary>
    /// Selects Kind 0 edges only where the variant is the source, and Kind 2 edges in either
    /// direction; Kind 1 is never returned. The neighbour is the endpoint that is not variantId,
    /// and for a self-loop it is the variant itself. Every neighbour is added to requested, and the
    /// reader is disposed before the next lookup runs.
    /// </summary>
    public async Task<IReadOnlyList<FirmwareRelationshipDetail>> RelationshipDetailsAsync(Guid variantId,CancellationToken ct=default){using var db=Open(false);using var q=db.CreateCommand();q.Parameters.AddWithValue("$variant",variantId.ToString());q.CommandText="""
            SELECT r.RelationshipId,r.FromVariantId,r.ToVariantId,r.Kind,
                   COALESCE(a.Purpose,CASE WHEN source.BinaryId=target.BinaryId THEN 1 ELSE 0 END),COALESCE(a.Note,'')
            FROM FirmwareRelationships r
            JOIN FirmwareVariants source ON source.VariantId=r.FromVariantId
            JOIN FirmwareVariants target ON target.VariantId=r.ToVariantId
            LEFT JOIN FirmwareRelationshipAnnotations a ON a.RelationshipId=r.RelationshipId
            WHERE (r.Kind=0 AND r.FromVariantId=$variant)
               OR (r.Kind=2 AND (r.FromVariantId=$variant OR r.ToVariantId=$variant))
            ORDER BY r.Kind,r.RelationshipId
            """;var edges=new List<(Guid RelationshipId,FirmwareRelationshipDisplayKind Kind,Guid NeighborId,string Note)>();var requested=new HashSet<Guid>{variantId};using(var reader=await q.ExecuteReaderAsync(ct))while(await reader.ReadAsync(ct)){var from=Guid.Parse(reader.GetString(1));var to=Guid.Parse(reader.GetString(2));var neighbor=from==variantId?to:from;requested.Add(neighbor);var kind=reader.GetInt32(3)==0?FirmwareRelationshipDisplayKind.FamilyRelated:reader.GetInt32(4)==0?FirmwareRelationshipDisplayKind.SourceSolution:FirmwareRelationshipDisplayKind.PatchedCopy;edges.Add((Guid.Parse(reader.GetString(0)),kind,neighbor,reader.GetString(5)));}
        // Resolves the variant and all of its neighbours in one ListCoreAsync call, keyed by
        // VariantId. Archive state is not checked in the SQL above, so this lookup is what decides
        // which endpoints survive.
        var active=(await ListCoreAsync("",null,false,null,ct,null,null,requested,null,null)).ToDictionary(x=>x.Variant.VariantId);
        // The variant is checked even when it has no edges, so an id missing from the lookup fails
        // with NotFound instead of returning an empty list.
        if(!active.ContainsKey(variantId))throw new OperationFailure(ErrorCode.NotFound);
        // Edges whose neighbour was not returned are dropped silently. The rest keep the SQL order
        // by Kind and RelationshipId, and each carries the full record ListCoreAsync gave for its
        // neighbour.
        return edges.Where(edge=>active.ContainsKey(edge.NeighborId)).Select(edge=>new FirmwareRelationshipDetail(edge.RelationshipId,edge.Kind,active[edge.NeighborId],edge.Note)).ToArray();}
}
