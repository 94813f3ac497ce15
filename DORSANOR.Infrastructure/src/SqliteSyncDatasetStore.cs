/*
 * Saves and restores a synchronisation dataset that lives in a SQLite database, with file payloads
 * kept in a separate vault reached through IVaultStore. Export reads every table into one
 * SyncDataset. For sync it is narrowed by SelectiveSyncDataset.Project; for backup it is kept
 * whole, and backup export also snapshots the binary rows by hash so that later backup payload
 * copies resolve against that snapshot. The staging methods write incoming payloads into the vault
 * and return storage keys, which callers pass to ApplyAsync or ApplyBackupAsync. Both apply
 * methods rewrite the tables in one transaction and, only after commit, delete vault payloads that
 * are no longer actively referenced.
 */
using DORSANOR.Application;
using DORSANOR.Domain;
using DORSANOR.Sync;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text.Json;

namespace DORSANOR.Infrastructure;

public sealed class SqliteSyncDatasetStore:ISyncDatasetStore {
 private AppPaths paths;private IVaultStore vault;private ISyncStateStore states;
 /// <summary>
 /// Case-insensitive, hash-keyed copy of the BinaryObjects rows taken by the latest
 /// ExportBackupAsync. It starts empty, so a backup copy made before any backup export always falls
 /// through to a database lookup. Each backup export replaces it as a whole.
 /// </summary>
 private IReadOnlyDictionary<string,BinaryObject> backupBinarySnapshot;
 /// <summary>
 /// Only stores the dependencies; no connection is opened here, since every method opens and
 /// disposes its own.
 /// </summary>
 public SqliteSyncDatasetStore(AppPaths paths,IVaultStore vault,ISyncStateStore states){this.paths=paths;this.vault=vault;this.states=states;backupBinarySnapshot=new Dictionary<string,BinaryObject>(StringComparer.OrdinalIgnoreCase);}

 public async Task<SyncDataset> ExportAsync(CancellationToken ct=default){
  return await ExportCoreAsync(includeLocalOnly:false,ct);
 }

 /// <summary>
 /// Each table is read by a separate query on a connection opened for this call. The state store is
 /// loaded first only to stamp the dataset with this device's id. A Guid or date column that fails
 /// to parse throws FormatException, and the whole export is abandoned.
 /// </summary>
 private async Task<SyncDataset> ExportCoreAsync(bool includeLocalOnly,CancellationToken ct){
  var state=await states.LoadAsync(ct);
  using var db=Open();
  var binaries=new List<SyncBinaryDescriptor>();
  using(var q=db.CreateCommand()){q.CommandText="SELECT BinaryId,Sha256,Size,CreatedAt FROM BinaryObjects";
   using var r=await q.ExecuteReaderAsync(ct);
   while(await r.ReadAsync(ct))binaries.Add(new SyncBinaryDescriptor(Guid.Parse(r.GetString(0)),r.GetString(1),r.GetInt64(2),Date(r.GetString(3))));}
  var provenance=new List<ProvenanceRecord>();
  using(var q=db.CreateCommand()){q.CommandText="SELECT ProvenanceId,BinaryId,OriginalFilename,Source,ObservedAt,ImportedAt,Note FROM ProvenanceRecords";using var r=await q.ExecuteReaderAsync(ct);
   while(await r.ReadAsync(ct))provenance.Add(new ProvenanceRecord(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),r.GetString(2),r.GetString(3),Date(r.GetString(4)),Date(r.GetString(5)),r.GetString(6)));}
  var firmware=new List<FirmwareRecord>();
  using(var q=db.CreateCommand()){q.CommandText="SELECT FirmwareId,UserMetadata FROM FirmwareRecords";using var r=await q.ExecuteReaderAsync(ct);
   // A stored JSON literal null deserializes to null, and the null-forgiving operator lets that
   // null through into the record without an exception here.
   while(await r.ReadAsync(ct))firmware.Add(new FirmwareRecord(Guid.Parse(r.GetString(0)),JsonSerializer.Deserialize<UserMetadata>(r.GetString(1))!));}
  var variants=new List<SyncVariant>();
  using(var q=db.CreateCommand()){q.CommandText="SELECT VariantId,FirmwareId,BinaryId,ProvenanceId,State,Label,PracticallyVerified,SyncEnabled,SyncRecipients,SyncOwnerDeviceId FROM FirmwareVariants";using var r=await q.ExecuteReaderAsync(ct);
   // State is cast straight from the stored integer. The flag columns become booleans by comparing
   // with zero, so any nonzero value counts as true. A NULL recipient list stays null rather than
   // becoming an empty array, which keeps "not set" apart from "no recipients".
   while(await r.ReadAsync(ct))variants.Add(new SyncVariant(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),Guid.Parse(r.GetString(2)),Guid.Parse(r.GetString(3)),(FirmwareState)r.GetInt32(4),r.GetString(5)){
    PracticallyVerified=r.GetInt32(6)!=0,SyncEnabled=r.GetInt32(7)!=0,
    SyncRecipientDeviceIds=r.IsDBNull(8)?null:JsonSerializer.Deserialize<string[]>(r.GetString(8)),
    SyncOwnerDeviceId=r.IsDBNull(9)?null:r.GetString(9)});}
  var solutions=new List<SolutionVariant>();
  using(var q=db.CreateCommand()){q.CommandText="SELECT SolutionId,VariantId,ModificationName FROM SolutionVariants";using var r=await q.ExecuteReaderAsync(ct);
   while(await r.ReadAsync(ct))solutions.Add(new SolutionVariant(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),r.GetString(2)));}
  var relationships=new List<FirmwareRelationship>();
  using(var q=db.CreateCommand()){q.CommandText="SELECT RelationshipId,FromVariantId,ToVariantId,Kind FROM FirmwareRelationships";using var r=await q.ExecuteReaderAsync(ct);
   while(await r.ReadAsync(ct))relationships.Add(new FirmwareRelationship(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),Guid.Parse(r.GetString(2)),(RelationshipKind)r.GetInt32(3)));}
  var customers=new List<Customer>();
  using(var q=db.CreateCommand())
  {
   // The column order must match the Customer constructor's parameter order. GetString throws on
   // NULL, so every selected column is expected to hold text.
   q.CommandText="SELECT CustomerId,DisplayName,Phone,Email,CreatedAt,UpdatedAt,FirstName,LastName,Company,SecondaryPhone,Address,City,PostalCode,Country,Notes,Avatar FROM Customers";
   using var r=await q.ExecuteReaderAsync(ct);
   while(await r.ReadAsync(ct))customers.Add(new Customer(Guid.Parse(r.GetString(0)),r.GetString(1),
    r.GetString(2),r.GetString(3),Date(r.GetString(4)),Date(r.GetString(5)),
    r.GetString(6),r.GetString(7),r.GetString(8),r.GetString(9),
    r.GetString(10),r.GetString(11),r.GetString(12),r.GetString(13),
    r.GetString(14),r.GetString(15)));
  }
  var vehicles=new List<CustomerVehicle>();
  using(var q=db.CreateCommand())
  {
   q.CommandText="SELECT VehicleId,CustomerId,Vin,Registration,Make,Model,Generation,Year,Engine,Note,EngineCode,EcuManufacturer,EcuFamily,Hw,Sw FROM CustomerVehicles";
   using var r=await q.ExecuteReaderAsync(ct);
   while(await r.ReadAsync(ct))vehicles.Add(new CustomerVehicle(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),
    r.GetString(2),r.GetString(3),r.GetString(4),r.GetString(5),
    r.GetString(6),r.GetString(7),r.GetString(8),r.GetString(9),
    r.GetString(10),r.GetString(11),r.GetString(12),r.GetString(13),
    r.GetString(14)));
  }
  var comments=new List<CustomerComment>();
  using(var q=db.CreateCommand())
  {
   q.CommandText="SELECT CommentId,CustomerId,Body,CreatedAt,EditedAt,Author FROM CustomerComments";
   using var r=await q.ExecuteReaderAsync(ct);
   // EditedAt is the only nullable column here; a comment that was never edited keeps a null
   // EditedAt.
   while(await r.ReadAsync(ct))comments.Add(new CustomerComment(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),
    r.GetString(2),Date(r.GetString(3)),r.IsDBNull(4)?null:Date(r.GetString(4)),r.GetString(5)));
  }
  var associations=new List<SyncAssociation>();
  using(var q=db.CreateCommand()){q.CommandText="SELECT VehicleId,ProvenanceId,CreatedAt FROM CustomerFirmwareAssociations";using var r=await q.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))associations.Add(new SyncAssociation(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),Date(r.GetString(2))));}
  var bundleFiles=new List<FirmwareBundleFile>();
  using(var q=db.CreateCommand()){q.CommandText="SELECT ComponentId,OwnerVariantId,BinaryId,ProvenanceId,Role,SortOrder FROM FirmwareBundleFiles";using var r=await q.ExecuteReaderAsync(ct);
   while(await r.ReadAsync(ct))bundleFiles.Add(new FirmwareBundleFile(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),Guid.Parse(r.GetString(2)),Guid.Parse(r.GetString(3)),r.GetString(4),r.GetInt32(5)));}
  var relationshipAnnotations=new List<SyncRelationshipAnnotation>();
  using(var q=db.CreateCommand()){q.CommandText="SELECT RelationshipId,Purpose,Note FROM FirmwareRelationshipAnnotations";using var r=await q.ExecuteReaderAsync(ct);
   while(await r.ReadAsync(ct))relationshipAnnotations.Add(new SyncRelationshipAnnotation(Guid.Parse(r.GetString(0)),r.GetInt32(1),r.GetString(2)));}
  // Keyed by VariantId, so if a variant id appears twice the later row wins. The map is folded
  // into the variant list when the dataset is built below.
  var archived=new Dictionary<Guid,DateTimeOffset>();
  using(var q=db.CreateCommand()){q.CommandText="SELECT VariantId,ArchivedAt FROM ArchivedFirmwareVariants";using var r=await q.ExecuteReaderAsync(ct);
   while(await r.ReadAsync(ct))archived[Guid.Parse(r.GetString(0))]=Date(r.GetString(1));}
  var hiddenVariants=new List<SyncFirmwareDatabaseHiddenVariant>();
  using(var q=db.CreateCommand()){q.CommandText="SELECT Sha256,LogicalVariantId FROM FirmwareDatabaseHiddenVariants";using var r=await q.ExecuteReaderAsync(ct);
   while(await r.ReadAsync(ct))hiddenVariants.Add(new SyncFirmwareDatabaseHiddenVariant(r.GetString(0),r.GetString(1)));}
  var sourceArtifacts=new List<SourceArtifact>();
  using(var q=db.CreateCommand()){
   q.CommandText="SELECT SourceArtifactId,BinaryId,ProvenanceId,Kind,Format,AnalyzerVersion,Metadata,CreatedAt,UpdatedAt,Archived,SyncEnabled,SyncRecipients,SyncOwnerDeviceId FROM SourceArtifacts";
   using var r=await q.ExecuteReaderAsync(ct);
   while(await r.ReadAsync(ct))sourceArtifacts.Add(new SourceArtifact(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),Guid.Parse(r.GetString(2)),(SourceArtifactKind)r.GetInt32(3),r.GetString(4),r.GetString(5),JsonSerializer.Deserialize<SourceArtifactMetadata>(r.GetString(6))??new SourceArtifactMetadata("","","","","","","",""),Date(r.GetString(7)),Date(r.GetString(8)),r.GetInt32(9)!=0){SyncEnabled=r.GetInt32(10)!=0,SyncRecipientDeviceIds=r.IsDBNull(11)?null:JsonSerializer.Deserialize<string[]>(r.GetString(11)),SyncOwnerDeviceId=r.IsDBNull(12)?null:r.GetString(12)});
  }
  var sourceSolutions=new List<SourceArtifactSolution>();
  using(var q=db.CreateCommand()){
   q.CommandText="SELECT SolutionId,SourceArtifactId,Ordinal,RawLabel,SemanticLabel,PayloadOffset,PayloadLength,PayloadSha256 FROM SourceArtifactSolutions";
   using var r=await q.ExecuteReaderAsync(ct);
   while(await r.ReadAsync(ct))sourceSolutions.Add(new SourceArtifactSolution(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),r.GetInt32(2),r.GetString(3),r.GetString(4),r.GetInt64(5),r.GetInt64(6),r.GetString(7)));
  }
  var sourceEvidence=new List<SourceArtifactEvidence>();
  using(var q=db.CreateCommand()){
   q.CommandText="SELECT EvidenceId,SourceArtifactId,SolutionId,Field,Value,Origin,Status,Detail,AnalyzerVersion,CreatedAt FROM SourceArtifactEvidence";
   using var r=await q.ExecuteReaderAsync(ct);
   while(await r.ReadAsync(ct))sourceEvidence.Add(new SourceArtifactEvidence(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),r.IsDBNull(2)?null:Guid.Parse(r.GetString(2)),r.GetString(3),r.GetString(4),(EvidenceOrigin)r.GetInt32(5),(SourceEvidenceStatus)r.GetInt32(6),r.GetString(7),r.GetString(8),Date(r.GetString(9))));
  }
  var sourceRelations=new List<SourceFirmwareRelation>();
  using(var q=db.CreateCommand()){
   q.CommandText="SELECT RelationId,SourceArtifactId,SourceSolutionId,FirmwareVariantId,Status,Reason,AnalyzerVersion,CreatedAt,UpdatedAt,UserConfirmed FROM SourceFirmwareRelations";
   using var r=await q.ExecuteReaderAsync(ct);
   while(await r.ReadAsync(ct))sourceRelations.Add(new SourceFirmwareRelation(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),Guid.Parse(r.GetString(2)),Guid.Parse(r.GetString(3)),(SourceEvidenceStatus)r.GetInt32(4),r.GetString(5),r.GetString(6),Date(r.GetString(7)),Date(r.GetString(8)),r.GetInt32(9)!=0));
  }
  var generatedLineage=new List<GeneratedSolutionLineage>();
  using(var q=db.CreateCommand()){
   q.CommandText="SELECT LineageId,OutputVariantId,TargetVariantId,SourceArtifactId,SourceSolutionId,Readiness,EvidenceStatus,AnalyzerVersion,CreatedAt FROM GeneratedSolutionLineage";
   using var r=await q.ExecuteReaderAsync(ct);
   while(await r.ReadAsync(ct))generatedLineage.Add(new GeneratedSolutionLineage(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),r.IsDBNull(2)?null:Guid.Parse(r.GetString(2)),Guid.Parse(r.GetString(3)),Guid.Parse(r.GetString(4)),(SourceGenerationReadiness)r.GetInt32(5),(SourceEvidenceStatus)r.GetInt32(6),r.GetString(7),Date(r.GetString(8))));
  }
  // Each variant with a row in ArchivedFirmwareVariants gets ArchivedAt set through a with-copy;
  // the others pass through unchanged. For example, variant V with an archive row at time T is
  // exported with ArchivedAt=T. The dataset is stamped with the local device id and the current
  // UTC time.
  var dataset=new SyncDataset(state.DeviceId,0,DateTimeOffset.UtcNow,binaries,provenance,firmware,
    variants.Select(x=>archived.TryGetValue(x.VariantId,out var date)?x with{ArchivedAt=date}:x).ToArray(),
    solutions,relationships,customers,vehicles,comments,
    associations)
   {BundleFiles=bundleFiles,RelationshipAnnotations=relationshipAnnotations,
    FirmwareDatabaseHiddenVariants=hiddenVariants,
    SourceArtifacts=sourceArtifacts,SourceArtifactSolutions=sourceSolutions,
    SourceArtifactEvidence=sourceEvidence,SourceFirmwareRelations=sourceRelations,
    GeneratedSolutionLineage=generatedLineage};
  // Sync export hands the full dataset to Project. Backup and apply paths ask for the full
  // dataset, with local-only data kept.
  return includeLocalOnly?dataset:SelectiveSyncDataset.Project(dataset);
 }

 /// <summary>
 /// The full dataset is read first. Then every BinaryObjects row, including its StorageKey, is read
 /// on a second connection into a new hash-keyed map, and that map replaces the snapshot. When two
 /// rows share a hash, ignoring case, the later row overwrites the earlier one.
 /// </summary>
 public async Task<SyncDataset> ExportBackupAsync(CancellationToken ct=default)
 {
  var dataset=await ExportCoreAsync(includeLocalOnly:true,ct);
  var binaries=new Dictionary<string,BinaryObject>(StringComparer.OrdinalIgnoreCase);
  using var db=Open();using var query=db.CreateCommand();
  query.CommandText="SELECT BinaryId,Sha256,Size,StorageKey,CreatedAt FROM BinaryObjects";
  using var reader=await query.ExecuteReaderAsync(ct);
  while(await reader.ReadAsync(ct))
  {var binary=new BinaryObject(Guid.Parse(reader.GetString(0)),reader.GetString(1),reader.GetInt64(2),reader.GetString(3),Date(reader.GetString(4)));
   binaries[binary.Sha256]=binary;}
  backupBinarySnapshot=binaries;
  // The returned copy is flagged with BackupSelectivePayloads=true; the dataset that was exported
  // is otherwise unchanged.
  return dataset with {BackupSelectivePayloads=true};
 }

 /// <summary>
 /// Only the descriptor's hash selects the row. The descriptor's id and size are not consulted, and
 /// an unknown hash throws NotFound.
 /// </summary>
 public async Task CopyBinaryAsync(SyncBinaryDescriptor descriptor,Stream destination,CancellationToken ct=default){
  using var db=Open();
  using var q=db.CreateCommand();
  q.CommandText="SELECT BinaryId,Sha256,Size,StorageKey,CreatedAt FROM BinaryObjects WHERE Sha256=$hash";
  q.Parameters.AddWithValue("$hash",descriptor.Sha256);
  using var r=await q.ExecuteReaderAsync(ct);
  if(!await r.ReadAsync(ct))throw new OperationFailure(ErrorCode.NotFound);
  var binary=new BinaryObject(Guid.Parse(r.GetString(0)),r.GetString(1),r.GetInt64(2),r.GetString(3),Date(r.GetString(4)));
  // The payload is located through the stored row, including its StorageKey, not through the
  // descriptor.
  await vault.CopyVerifiedAsync(binary,destination,ct);
 }

 /// <summary>
 /// The binary is resolved through the snapshot or the database, and its payload's existence is
 /// checked before copying. FileNotFound and DirectoryNotFound raised during the copy are mapped to
 /// ImmutableObjectMissing, so callers see one error code whether the gap is found before or during
 /// the copy.
 /// </summary>
 public async Task CopyBackupBinaryAsync(SyncBinaryDescriptor descriptor,Stream destination,CancellationToken ct=default)
 {
  var binary=await ResolveBackupBinaryAsync(descriptor,ct);
  if(!await vault.PayloadExistsAsync(binary,ct))
   throw new OperationFailure(ErrorCode.ImmutableObjectMissing);
  try{await vault.CopyVerifiedAsync(binary,destination,ct);}
  catch(Exception e) when(e is FileNotFoundException or DirectoryNotFoundException)
  {throw new OperationFailure(ErrorCode.ImmutableObjectMissing);}
 }

 /// <summary>
 /// Same resolution and error mapping as the plain copy. The bool result is whatever
 /// CopyVerifiedCompressedAsync returns.
 /// </summary>
 public async Task<bool> CopyBackupCompressedBinaryAsync(
  SyncBinaryDescriptor descriptor,Stream destination,CancellationToken ct=default)
 {
  var binary=await ResolveBackupBinaryAsync(descriptor,ct);
  if(!await vault.PayloadExistsAsync(binary,ct))
   throw new OperationFailure(ErrorCode.ImmutableObjectMissing);
  try{return await vault.CopyVerifiedCompressedAsync(binary,destination,ct);}
  catch(Exception e)when(e is FileNotFoundException or DirectoryNotFoundException)
  {throw new OperationFailure(ErrorCode.ImmutableObjectMissing);}
 }

 /// <summary>
 /// Checks the snapshot first and falls back to a database row with the same hash. In either case
 /// the size must equal the descriptor's, or ImmutableObjectMissing is thrown. For example, a
 /// descriptor of size 1024 that matches a snapshot entry of size 2048 throws, even though the
 /// hashes agree.
 /// </summary>
 private async Task<BinaryObject> ResolveBackupBinaryAsync(
  SyncBinaryDescriptor descriptor,CancellationToken ct)
 {
  if(backupBinarySnapshot.TryGetValue(descriptor.Sha256,out var binary))
  {
   if(binary.Size!=descriptor.Size)throw new OperationFailure(ErrorCode.ImmutableObjectMissing);
   return binary;
  }
  using var db=Open();using var query=db.CreateCommand();
  query.CommandText="SELECT BinaryId,Sha256,Size,StorageKey,CreatedAt FROM BinaryObjects WHERE Sha256=$hash";
  query.Parameters.AddWithValue("$hash",descriptor.Sha256);
  using var reader=await query.ExecuteReaderAsync(ct);
  if(!await reader.ReadAsync(ct))throw new OperationFailure(ErrorCode.ImmutableObjectMissing);
  var resolved=new BinaryObject(Guid.Parse(reader.GetString(0)),reader.GetString(1),reader.GetInt64(2),reader.GetString(3),Date(reader.GetString(4)));
  if(resolved.Size!=descriptor.Size)throw new OperationFailure(ErrorCode.ImmutableObjectMissing);
  return resolved;
 }

 /// <summary>
 /// Returns null when a row with this hash exists and its payload is already in the vault. Returns
 /// the existing row's StorageKey when the row exists but its payload had to be restored. Returns
 /// StoreAsync's key when no row exists. The FileAnalysis passed carries the descriptor's size and
 /// hash, format text "Unknown", ConfidenceLevel.Failed and ChecksumStatus.Unknown.
 /// </summary>
 public async Task<string?> StageBinaryAsync(SyncBinaryDescriptor binary,Stream plaintext,CancellationToken ct=default){
  using var db=Open();
  using var q=db.CreateCommand();
  q.CommandText="SELECT BinaryId,Sha256,Size,StorageKey,CreatedAt FROM BinaryObjects WHERE Sha256=$hash";
  q.Parameters.AddWithValue("$hash",binary.Sha256);
  using var reader=await q.ExecuteReaderAsync(ct);
  if(await reader.ReadAsync(ct)){
   var existing=new BinaryObject(Guid.Parse(reader.GetString(0)),reader.GetString(1),reader.GetInt64(2),reader.GetString(3),Date(reader.GetString(4)));
   // The same hash with a different length is treated as a broken package, not as a new object.
   if(existing.Size!=binary.Size)throw new SyncPackageException("SHA-256 length conflict.");
   // A null result means nothing was staged, so the caller has no key for this binary.
   // ApplyCoreAsync then matches the binary by hash to this existing row.
   if(await vault.PayloadExistsAsync(existing,ct))return null;
   // Writes the incoming bytes under the existing row's storage key, so the row keeps both its id
   // and its key.
   await vault.RestoreAsync(plaintext,existing,new FileAnalysis(binary.Size,binary.Sha256,"Unknown",ConfidenceLevel.Failed,ChecksumStatus.Unknown),ct);
   return existing.StorageKey;
  }
  // No row is written here. ApplyCoreAsync inserts one later, provided the caller puts this key
  // into stagedStorageKeys under the binary's id.
  return await vault.StoreAsync(plaintext,new FileAnalysis(binary.Size,binary.Sha256,"Unknown",ConfidenceLevel.Failed,ChecksumStatus.Unknown),ct);
 }

 /// <summary>
 /// True only when a row with the hash exists, its size equals the descriptor's, and the vault
 /// holds its payload. A size mismatch gives false here instead of the exception the staging
 /// methods throw.
 /// </summary>
 public async Task<bool> HasBinaryPayloadAsync(
  SyncBinaryDescriptor descriptor,
  CancellationToken ct=default)
 {
  using var db=Open();
  using var q=db.CreateCommand();
  q.CommandText="SELECT BinaryId,Sha256,Size,StorageKey,CreatedAt FROM BinaryObjects " +
   "WHERE Sha256=$hash";
  q.Parameters.AddWithValue("$hash",descriptor.Sha256);
  using var reader=await q.ExecuteReaderAsync(ct);
  if(!await reader.ReadAsync(ct))return false;
  var binary=new BinaryObject(
   Guid.Parse(reader.GetString(0)),reader.GetString(1),reader.GetInt64(2),
   reader.GetString(3),Date(reader.GetString(4)));
  return binary.Size==descriptor.Size &&
   await vault.PayloadExistsAsync(binary,ct);
 }

 /// <summary>
 /// Same three outcomes as StageBinaryAsync: a new key when no row exists, null when the payload is
 /// present, and the existing key after a restore. The "no row" case is tested first.
 /// </summary>
 public async Task<string?> StageBackupBinaryAsync(SyncBinaryDescriptor descriptor,Stream plaintext,CancellationToken ct=default)
 {
  using var db=Open();
  using var q=db.CreateCommand();
  q.CommandText="SELECT BinaryId,Sha256,Size,StorageKey,CreatedAt FROM BinaryObjects WHERE Sha256=$hash";
  q.Parameters.AddWithValue("$hash",descriptor.Sha256);
  using var reader=await q.ExecuteReaderAsync(ct);
  if(!await reader.ReadAsync(ct))
   return await vault.StoreAsync(plaintext,new FileAnalysis(descriptor.Size,descriptor.Sha256,"Unknown",ConfidenceLevel.Failed,ChecksumStatus.Unknown),ct);
  var existing=new BinaryObject(Guid.Parse(reader.GetString(0)),reader.GetString(1),reader.GetInt64(2),reader.GetString(3),Date(reader.GetString(4)));
  if(existing.Size!=descriptor.Size)throw new SyncPackageException("SHA-256 length conflict.");
  if(await vault.PayloadExistsAsync(existing,ct))return null;
  await vault.RestoreAsync(plaintext,existing,new FileAnalysis(descriptor.Size,descriptor.Sha256,"Unknown",ConfidenceLevel.Failed,ChecksumStatus.Unknown),ct);
  return existing.StorageKey;
 }

 /// <summary>
 /// A constant true, so callers can always use StageCompressedBackupBinaryAsync with this store.
 /// </summary>
 public bool SupportsCompressedBackupStaging => true;

 /// <summary>
 /// Mirrors StageBackupBinaryAsync, but the stream is still compressed and goes through the vault's
 /// compressed store and restore calls.
 /// </summary>
 public async Task<string?> StageCompressedBackupBinaryAsync(
  SyncBinaryDescriptor descriptor,Stream compressed,CancellationToken ct=default)
 {
  using var db=Open();using var q=db.CreateCommand();
  q.CommandText="SELECT BinaryId,Sha256,Size,StorageKey,CreatedAt FROM BinaryObjects " +
   "WHERE Sha256=$hash";
  q.Parameters.AddWithValue("$hash",descriptor.Sha256);
  using var reader=await q.ExecuteReaderAsync(ct);
  if(!await reader.ReadAsync(ct))
   return await vault.StoreCompressedAsync(compressed,new FileAnalysis(
    descriptor.Size,descriptor.Sha256,"Unknown",ConfidenceLevel.Failed,
    ChecksumStatus.Unknown),ct);
  var existing=new BinaryObject(Guid.Parse(reader.GetString(0)),
   reader.GetString(1),reader.GetInt64(2),reader.GetString(3),
   Date(reader.GetString(4)));
  if(existing.Size!=descriptor.Size)
   throw new SyncPackageException("SHA-256 length conflict.");
  if(await vault.PayloadExistsAsync(existing,ct))return null;
  await vault.RestoreCompressedAsync(compressed,existing,new FileAnalysis(
   descriptor.Size,descriptor.Sha256,"Unknown",ConfidenceLevel.Failed,
   ChecksumStatus.Unknown),ct);
  return existing.StorageKey;
 }

 /// <summary>
 /// Builds a BinaryObject from the descriptor plus the key that staging returned, and deletes only
 /// that vault payload. No database row is read or changed.
 /// </summary>
 public Task DiscardBackupBinaryAsync(SyncBinaryDescriptor descriptor,string storageKey,CancellationToken ct=default)
  =>vault.DeletePayloadAsync(new BinaryObject(descriptor.BinaryId,descriptor.Sha256,
   descriptor.Size,storageKey,descriptor.CreatedAt),ct);

 /// <summary>
 /// The sync path. ApplyCoreAsync merges the local-only data currently in the database back into
 /// the dataset and keeps duplicate solutions as given.
 /// </summary>
 public Task ApplyAsync(SyncDataset merged,IReadOnlyDictionary<Guid,string> stagedStorageKeys,CancellationToken ct=default)
  =>ApplyCoreAsync(merged,stagedStorageKeys,applyArchiveState:false,ct);

 /// <summary>
 /// Exports everything, including local-only data, lets SelectiveSyncDataset strip the managed
 /// shared data for this device, and applies the result with no staged keys. Any binary that is
 /// absent from the database but still actively referenced therefore makes the apply throw
 /// ImmutableObjectMissing.
 /// </summary>
 public async Task RemoveManagedSharedDataAsync(
  string currentDeviceId,
  CancellationToken ct=default)
 {
  var current=await ExportCoreAsync(includeLocalOnly:true,ct);
  var merged=SelectiveSyncDataset.RemoveManagedSharedData(
   current,currentDeviceId);
  await ApplyCoreAsync(merged,new Dictionary<Guid,string>(),
   applyArchiveState:false,ct);
 }

 /// <summary>
 /// The backup path. The dataset is applied as given, without RestoreLocalOnly, and solutions are
 /// deduplicated per variant and name.
 /// </summary>
 public Task ApplyBackupAsync(SyncDataset merged,IReadOnlyDictionary<Guid,string> stagedStorageKeys,CancellationToken ct=default)
  =>ApplyCoreAsync(merged,stagedStorageKeys,applyArchiveState:true,ct);

 /// <summary>
 /// Everything in the database is rewritten inside one transaction. In the sync path, the current
 /// local-only data is first read through ExportCoreAsync, which uses its own connection, and
 /// merged into the incoming dataset before any write.
 /// </summary>
 private async Task ApplyCoreAsync(SyncDataset merged,IReadOnlyDictionary<Guid,string> stagedStorageKeys,bool applyArchiveState,CancellationToken ct){
  using var db=Open();
  using var tx=db.BeginTransaction();
  // Binary rows whose vault payloads are deleted after a successful commit; the rows themselves
  // stay.
  var archived=new List<BinaryObject>();
  try{
  if(!applyArchiveState)
  {
   var existing=await ExportCoreAsync(includeLocalOnly:true,ct);
   merged=SelectiveSyncDataset.RestoreLocalOnly(merged,existing);
  }
  // Maps each incoming BinaryId to the local BinaryId. Every later insert that references a binary
  // goes through this map, so an incoming id whose hash is already stored under another local id
  // points at that local row.
  var map=new Dictionary<Guid,Guid>();
  // Fresh 32-hex-digit keys for binaries that are neither stored nor staged and have no active
  // reference. Their rows are inserted with these keys, but no payload is written for them here.
  var historyStorageKeys=new Dictionary<Guid,string>();
  // Incoming ids whose hash is already in BinaryObjects; no new row is inserted for them.
  var existingBinaryIds=new HashSet<Guid>();
  // Ids of the variants that are not archived. Only bundle files owned by these variants count as
  // active references.
  var activeOwners=merged.Variants.Where(x=>x.ArchivedAt is null)
   .Select(x=>x.VariantId).ToHashSet();
  // Binaries that must have a payload: those of unarchived variants, of bundle files owned by
  // unarchived variants, and of unarchived source artifacts. Each one must either be found by hash
  // or have been staged.
  var retainedIds=merged.Variants.Where(x=>x.ArchivedAt is null)
   .Select(x=>x.BinaryId)
   .Concat(merged.BundleFiles.Where(x=>activeOwners.Contains(x.OwnerVariantId))
    .Select(x=>x.BinaryId))
   .Concat(merged.SourceArtifacts.Where(x=>!x.Archived)
    .Select(x=>x.BinaryId))
   .ToHashSet();
  using(var q=db.CreateCommand()){q.Transaction=tx;
   // Sorts each binary into one of four cases. For example, B1 whose hash matches local row L1
   // with an equal size maps to L1. B2, absent but staged, maps to itself. B3, absent, not staged
   // and used only by archived records, maps to itself with a history key. B4, absent, not staged
   // and actively referenced, throws ImmutableObjectMissing.
   foreach(var b in merged.Binaries){q.Parameters.Clear();q.CommandText="SELECT BinaryId,Size FROM BinaryObjects WHERE Sha256=$hash";q.Parameters.AddWithValue("$hash",b.Sha256);
    using(var r=await q.ExecuteReaderAsync(ct))
    {
     if(await r.ReadAsync(ct))
     {
      // The same hash with a different stored size aborts the whole apply, and the catch below
      // rolls it back.
      if(r.GetInt64(1)!=b.Size)
       throw new SyncPackageException("SHA-256 length conflict.");
      map[b.BinaryId]=Guid.Parse(r.GetString(0));
      existingBinaryIds.Add(b.BinaryId);
     }
     else if(stagedStorageKeys.ContainsKey(b.BinaryId))
     {map[b.BinaryId]=b.BinaryId;}
     else if(!retainedIds.Contains(b.BinaryId))
     {map[b.BinaryId]=b.BinaryId;
      historyStorageKeys[b.BinaryId]=Guid.NewGuid().ToString("N");}
     else throw new OperationFailure(ErrorCode.ImmutableObjectMissing);
    }
   }}
  // Every id in retainedIds must appear in merged.Binaries, or the map lookup throws
  // KeyNotFoundException and the apply rolls back.
  var retained=map.Values.ToHashSet();
  var currentActive=retainedIds.Select(x=>map[x]).ToHashSet();
  // Reads the rows that existed before this apply and collects those either absent from the merged
  // dataset or referenced only by archived records. For example, a local row used only by an
  // archived variant is in retained but not in currentActive, so its payload is deleted while its
  // row stays.
  using(var q=db.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT BinaryId,Sha256,Size,StorageKey,CreatedAt FROM BinaryObjects";using var r=await q.ExecuteReaderAsync(ct);
   while(await r.ReadAsync(ct))
   {var id=Guid.Parse(r.GetString(0));
    if(!retained.Contains(id)||!currentActive.Contains(id))
     archived.Add(new BinaryObject(id,r.GetString(1),r.GetInt64(2),r.GetString(3),Date(r.GetString(4))));}}
  // The source tables are emptied in the reverse of the order in which they are reinserted below,
  // and then fully rebuilt from the merged dataset.
  foreach(var table in new[]{
   "GeneratedSolutionLineage","SourceFirmwareRelations",
   "SourceArtifactEvidence","SourceArtifactSolutions","SourceArtifacts"})
   await Exec(db,tx,$"DELETE FROM {table}",ct);
  // Rows are inserted only for binaries not already stored: staged ones under their staged key,
  // the others under their history key.
  foreach(var b in merged.Binaries.Where(x=>!existingBinaryIds.Contains(x.BinaryId)&&
   (stagedStorageKeys.ContainsKey(x.BinaryId)||historyStorageKeys.ContainsKey(x.BinaryId))))
   await Exec(db,tx,"INSERT INTO BinaryObjects VALUES($id,$hash,$size,$key,$created)",ct,("$id",b.BinaryId),("$hash",b.Sha256),("$size",b.Size),("$key",stagedStorageKeys.TryGetValue(b.BinaryId,out var key)?key:historyStorageKeys[b.BinaryId]),("$created",b.CreatedAt));
  // Upsert, so an existing firmware record keeps its id and only its metadata JSON is replaced.
  foreach(var f in merged.Firmware)await Exec(db,tx,"INSERT INTO FirmwareRecords VALUES($id,$metadata) ON CONFLICT(FirmwareId) DO UPDATE SET UserMetadata=excluded.UserMetadata",ct,("$id",f.FirmwareId),("$metadata",JsonSerializer.Serialize(f.UserMetadata)));
  // INSERT OR IGNORE leaves an existing provenance row unchanged, so incoming edits to a known
  // provenance id are not applied. Only new rows are added, with the binary id mapped to its local
  // id.
  foreach(var p in merged.Provenance)await Exec(db,tx,"INSERT OR IGNORE INTO ProvenanceRecords VALUES($id,$binary,$filename,$source,$observed,$imported,$note)",ct,("$id",p.ProvenanceId),("$binary",map[p.BinaryId]),("$filename",p.OriginalFilename),("$source",p.Source),("$observed",p.ObservedAt),("$imported",p.ImportedAt),("$note",p.Note));
  // Upsert on VariantId. A null recipient list is written as NULL, which the export reads back as
  // null. Variants that are missing from the dataset are removed only at the end, by
  // DeleteMissingAsync.
  foreach(var v in merged.Variants)await Exec(db,tx,"INSERT INTO FirmwareVariants(VariantId,FirmwareId,BinaryId,State,Label,ProvenanceId,PracticallyVerified,SyncEnabled,SyncRecipients,SyncOwnerDeviceId) VALUES($id,$firmware,$binary,$state,$label,$provenance,$verified,$syncEnabled,$syncRecipients,$syncOwner) ON CONFLICT(VariantId) DO UPDATE SET FirmwareId=excluded.FirmwareId,BinaryId=excluded.BinaryId,State=excluded.State,Label=excluded.Label,ProvenanceId=excluded.ProvenanceId,PracticallyVerified=excluded.PracticallyVerified,SyncEnabled=excluded.SyncEnabled,SyncRecipients=excluded.SyncRecipients,SyncOwnerDeviceId=excluded.SyncOwnerDeviceId",ct,("$id",v.VariantId),("$firmware",v.FirmwareId),("$binary",map[v.BinaryId]),("$state",(int)v.State),("$label",v.Label),("$provenance",v.ProvenanceId),("$verified",v.PracticallyVerified?1:0),("$syncEnabled",v.SyncEnabled?1:0),("$syncRecipients",v.SyncRecipientDeviceIds is null?null:JsonSerializer.Serialize(v.SyncRecipientDeviceIds)),("$syncOwner",v.SyncOwnerDeviceId));
  // A plain INSERT, since SourceArtifacts was emptied above. The binary id goes through the map.
  foreach(var a in merged.SourceArtifacts)await Exec(db,tx,"INSERT INTO SourceArtifacts(SourceArtifactId,BinaryId,ProvenanceId,Kind,Format,AnalyzerVersion,Metadata,CreatedAt,UpdatedAt,Archived,SyncEnabled,SyncRecipients,SyncOwnerDeviceId) VALUES($id,$binary,$provenance,$kind,$format,$analyzer,$metadata,$created,$updated,$archived,$syncEnabled,$syncRecipients,$syncOwner)",ct,("$id",a.SourceArtifactId),("$binary",map[a.BinaryId]),("$provenance",a.ProvenanceId),("$kind",(int)a.Kind),("$format",a.Format),("$analyzer",a.AnalyzerVersion),("$metadata",JsonSerializer.Serialize(a.Metadata)),("$created",a.CreatedAt),("$updated",a.UpdatedAt),("$archived",a.Archived?1:0),("$syncEnabled",a.SyncEnabled?1:0),("$syncRecipients",a.SyncRecipientDeviceIds is null?null:JsonSerializer.Serialize(a.SyncRecipientDeviceIds)),("$syncOwner",a.SyncOwnerDeviceId));
  foreach(var s in merged.SourceArtifactSolutions)await Exec(db,tx,"INSERT INTO SourceArtifactSolutions(SolutionId,SourceArtifactId,Ordinal,RawLabel,SemanticLabel,PayloadOffset,PayloadLength,PayloadSha256) VALUES($id,$artifact,$ordinal,$raw,$semantic,$offset,$length,$sha)",ct,("$id",s.SolutionId),("$artifact",s.SourceArtifactId),("$ordinal",s.Ordinal),("$raw",s.RawLabel),("$semantic",s.SemanticLabel),("$offset",s.PayloadOffset),("$length",s.PayloadLength),("$sha",s.PayloadSha256));
  foreach(var e in merged.SourceArtifactEvidence)await Exec(db,tx,"INSERT INTO SourceArtifactEvidence(EvidenceId,SourceArtifactId,SolutionId,Field,Value,Origin,Status,Detail,AnalyzerVersion,CreatedAt) VALUES($id,$artifact,$solution,$field,$value,$origin,$status,$detail,$analyzer,$created)",ct,("$id",e.EvidenceId),("$artifact",e.SourceArtifactId),("$solution",e.SolutionId),("$field",e.Field),("$value",e.Value),("$origin",(int)e.Origin),("$status",(int)e.Status),("$detail",e.Detail),("$analyzer",e.AnalyzerVersion),("$created",e.CreatedAt));
  foreach(var r in merged.SourceFirmwareRelations)await Exec(db,tx,"INSERT INTO SourceFirmwareRelations(RelationId,SourceArtifactId,SourceSolutionId,FirmwareVariantId,Status,Reason,AnalyzerVersion,CreatedAt,UpdatedAt,UserConfirmed) VALUES($id,$artifact,$solution,$firmware,$status,$reason,$analyzer,$created,$updated,$confirmed)",ct,("$id",r.RelationId),("$artifact",r.SourceArtifactId),("$solution",r.SourceSolutionId),("$firmware",r.FirmwareVariantId),("$status",(int)r.Status),("$reason",r.Reason),("$analyzer",r.AnalyzerVersion),("$created",r.CreatedAt),("$updated",r.UpdatedAt),("$confirmed",r.UserConfirmed?1:0));
  foreach(var g in merged.GeneratedSolutionLineage)await Exec(db,tx,"INSERT INTO GeneratedSolutionLineage(LineageId,OutputVariantId,TargetVariantId,SourceArtifactId,SourceSolutionId,Readiness,EvidenceStatus,AnalyzerVersion,CreatedAt) VALUES($id,$output,$target,$artifact,$solution,$readiness,$evidence,$analyzer,$created)",ct,("$id",g.LineageId),("$output",g.OutputVariantId),("$target",g.TargetVariantId),("$artifact",g.SourceArtifactId),("$solution",g.SourceSolutionId),("$readiness",(int)g.Readiness),("$evidence",(int)g.EvidenceStatus),("$analyzer",g.AnalyzerVersion),("$created",g.CreatedAt));
  // Upsert that updates every column except CreatedAt, so an existing customer keeps its original
  // creation time.
  foreach(var customer in merged.Customers)await Exec(db,tx,
   "INSERT INTO Customers(CustomerId,DisplayName,Phone,Email,CreatedAt," +
   "UpdatedAt,FirstName,LastName,Company,SecondaryPhone,Address,City," +
   "PostalCode,Country,Notes,Avatar) VALUES($id,$name,$phone,$email," +
   "$created,$updated,$first,$last,$company,$phone2,$address,$city," +
   "$postal,$country,$notes,$avatar) ON CONFLICT(CustomerId) DO UPDATE " +
   "SET DisplayName=excluded.DisplayName,Phone=excluded.Phone," +
   "Email=excluded.Email,UpdatedAt=excluded.UpdatedAt," +
   "FirstName=excluded.FirstName,LastName=excluded.LastName," +
   "Company=excluded.Company,SecondaryPhone=excluded.SecondaryPhone," +
   "Address=excluded.Address,City=excluded.City,PostalCode=excluded.PostalCode," +
   "Country=excluded.Country,Notes=excluded.Notes,Avatar=excluded.Avatar",ct,
   ("$id",customer.CustomerId),("$name",customer.DisplayName),
   ("$phone",customer.Phone),("$email",customer.Email),
   ("$created",customer.CreatedAt),("$updated",customer.UpdatedAt),
   ("$first",customer.FirstName),("$last",customer.LastName),
   ("$company",customer.Company),("$phone2",customer.SecondaryPhone),
   ("$address",customer.Address),("$city",customer.City),
   ("$postal",customer.PostalCode),("$country",customer.Country),
   ("$notes",customer.Notes),("$avatar",customer.Avatar));
  // Upsert on VehicleId covering every column listed in the insert.
  foreach(var vehicle in merged.Vehicles)await Exec(db,tx,
   "INSERT INTO CustomerVehicles(VehicleId,CustomerId,Vin,Registration," +
   "Make,Model,Generation,Year,Engine,Note,EngineCode,EcuManufacturer,EcuFamily,Hw,Sw) VALUES($id,$customer,$vin,$plate,$make,$model," +
   "$generation,$year,$engine,$note,$code,$manufacturer,$family,$hw,$sw) ON CONFLICT(VehicleId) DO UPDATE SET " +
   "CustomerId=excluded.CustomerId,Vin=excluded.Vin,Registration=excluded.Registration," +
   "Make=excluded.Make,Model=excluded.Model,Generation=excluded.Generation," +
   "Year=excluded.Year,Engine=excluded.Engine,Note=excluded.Note," +
   "EngineCode=excluded.EngineCode,EcuManufacturer=excluded.EcuManufacturer," +
   "Hw=excluded.Hw,EcuFamily=excluded.EcuFamily,Sw=excluded.Sw",ct,
   ("$id",vehicle.VehicleId),("$customer",vehicle.CustomerId),
   ("$vin",vehicle.Vin),("$plate",vehicle.Registration),
   ("$make",vehicle.Make),("$model",vehicle.Model),
   ("$generation",vehicle.Generation),("$year",vehicle.Year),
   ("$engine",vehicle.Engine),("$note",vehicle.Note),
   ("$code",vehicle.EngineCode),("$manufacturer",vehicle.EcuManufacturer),
   ("$family",vehicle.EcuFamily),("$hw",vehicle.Hw),
   ("$sw",vehicle.Sw));
  // These tables are emptied and rebuilt entirely from the merged dataset, which makes the
  // dataset's lists the only source of their rows.
  foreach(var table in new[]{
   "CustomerFirmwareAssociations","CustomerComments",
   "FirmwareRelationships","SolutionVariants","FirmwareBundleFiles"})
   await Exec(db,tx,$"DELETE FROM {table}",ct);
  // Only the backup path drops duplicate solutions; the sync path inserts the list as given.
  var archivableSolutions=applyArchiveState
   ? UniqueBackupSolutions(merged.Solutions)
   : merged.Solutions;
  // SortOrder counts from zero per variant, in list order. For example, solutions for V:A, V:B,
  // W:C and V:D get 0, 1, 0 and 2.
  var solutionPositions=new Dictionary<Guid,int>();
  foreach(var solution in archivableSolutions)
  {
   var position=solutionPositions.GetValueOrDefault(solution.VariantId);
   solutionPositions[solution.VariantId]=position+1;
   await Exec(db,tx,"INSERT INTO SolutionVariants(SolutionId,VariantId,ModificationName,SortOrder) VALUES($id,$variant,$name,$position)",ct,("$id",solution.SolutionId),("$variant",solution.VariantId),("$name",solution.ModificationName),("$position",position));
  }
  foreach(var g in merged.Relationships)await Exec(db,tx,"INSERT INTO FirmwareRelationships VALUES($id,$from,$to,$kind)",ct,("$id",g.RelationshipId),("$from",g.FromVariantId),("$to",g.ToVariantId),("$kind",(int)g.Kind));
  // Positional VALUES, so the parameter order must match the table's column order.
  foreach(var annotation in merged.RelationshipAnnotations)
   await Exec(db,tx,"INSERT INTO FirmwareRelationshipAnnotations VALUES($id,$purpose,$note)",ct,("$id",annotation.RelationshipId),("$purpose",annotation.Purpose),("$note",annotation.Note));
  // Bundle file binary ids are mapped to local ids, like those of variants and provenance.
  foreach(var component in merged.BundleFiles)await Exec(db,tx,"INSERT INTO FirmwareBundleFiles(ComponentId,OwnerVariantId,BinaryId,ProvenanceId,Role,SortOrder) VALUES($id,$owner,$binary,$provenance,$role,$sort)",ct,("$id",component.ComponentId),("$owner",component.OwnerVariantId),("$binary",map[component.BinaryId]),("$provenance",component.ProvenanceId),("$role",component.Role),("$sort",component.SortOrder));
  foreach(var c in merged.Comments)await Exec(db,tx,"INSERT INTO CustomerComments(CommentId,CustomerId,Body,CreatedAt,EditedAt,Author) VALUES($id,$customer,$body,$created,$edited,$author)",ct,("$id",c.CommentId),("$customer",c.CustomerId),("$body",c.Body),("$created",c.CreatedAt),("$edited",c.EditedAt),("$author",c.Author));
  foreach(var a in merged.Associations)await Exec(db,tx,"INSERT INTO CustomerFirmwareAssociations VALUES($vehicle,$provenance,$created)",ct,("$vehicle",a.VehicleId),("$provenance",a.ProvenanceId),("$created",a.CreatedAt));
  // The hidden-variant list is replaced wholesale. HiddenAt is set to the current UTC time,
  // because the export does not read it.
  await Exec(db,tx,"DELETE FROM FirmwareDatabaseHiddenVariants",ct);
  foreach(var hidden in merged.FirmwareDatabaseHiddenVariants)await Exec(db,tx,"INSERT INTO FirmwareDatabaseHiddenVariants(Sha256,LogicalVariantId,HiddenAt) VALUES($sha,$logical,$at)",ct,("$sha",hidden.Sha256),("$logical",hidden.LogicalVariantId),("$at",DateTimeOffset.UtcNow));
  // Archive state is rebuilt from the ArchivedAt of each merged variant, so a variant whose
  // ArchivedAt is null comes out unarchived.
  await Exec(db,tx,"DELETE FROM ArchivedFirmwareVariants",ct);
  foreach(var v in merged.Variants.Where(x=>x.ArchivedAt is not null))await Exec(db,tx,"INSERT INTO ArchivedFirmwareVariants(VariantId,ArchivedAt) VALUES($variant,$archived)",ct,("$variant",v.VariantId),("$archived",v.ArchivedAt!.Value));
  // Vehicles, which carry a CustomerId, are removed before customers, and variants, which carry a
  // FirmwareId, before firmware records.
  await DeleteMissingAsync(db,tx,"CustomerVehicles","VehicleId",
   merged.Vehicles.Select(x=>x.VehicleId),ct);
  await DeleteMissingAsync(db,tx,"Customers","CustomerId",
   merged.Customers.Select(x=>x.CustomerId),ct);
  await DeleteMissingAsync(db,tx,"FirmwareVariants","VariantId",merged.Variants.Select(x=>x.VariantId),ct);
  await DeleteMissingAsync(db,tx,"FirmwareRecords","FirmwareId",merged.Firmware.Select(x=>x.FirmwareId),ct);
  tx.Commit();
  }catch{tx.Rollback();throw;}
  // Deletion happens only after commit. DistinctBy on StorageKey deletes a payload shared by
  // several rows only once.
  var staleObjects=archived.DistinctBy(x=>x.StorageKey);
  foreach(var a in staleObjects)
   await vault.DeletePayloadAsync(a,ct);
 }

 /// <summary>
 /// Keeps the first solution for each pair of variant id and trimmed modification name, compared
 /// case-insensitively, with a NUL between the two parts. For example, "Stage 1" and " stage 1 " on
 /// the same variant leave only the first.
 /// </summary>
 private static IReadOnlyList<SolutionVariant> UniqueBackupSolutions(
  IReadOnlyList<SolutionVariant> solutions)
 {
  var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  return solutions.Where(x=>seen.Add(
   $"{x.VariantId:N}\0{x.ModificationName.Trim()}")).ToArray();
 }

 /// <summary>
 /// Collects the keys to remove before issuing any DELETE, so the reader is closed first. Ids are
 /// compared as Guid.ToString text, ignoring case. An empty retained set removes every row in the
 /// table.
 /// </summary>
 private static async Task DeleteMissingAsync(SqliteConnection db,SqliteTransaction tx,string table,string key,IEnumerable<Guid> retained,CancellationToken ct){
  var keep=retained.Select(x=>x.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);var remove=new List<string>();
  using(var q=db.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT "+key+" FROM "+table;using var r=await q.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))if(!keep.Contains(r.GetString(0)))remove.Add(r.GetString(0));}
  foreach(var id in remove)await Exec(db,tx,$"DELETE FROM {table} WHERE {key}=$id",ct,("$id",id));
 }
 /// <summary>
 /// Each call opens a new unpooled connection with foreign keys on and a 30-second default command
 /// timeout. The caller disposes it.
 /// </summary>
 private SqliteConnection Open(){var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=paths.Database,ForeignKeys=true,Pooling=false,DefaultTimeout=30}.ToString());c.Open();return c;}
 /// <summary>
 /// Invariant culture with RoundtripKind reads back the "O" strings that Exec writes, offset
 /// included.
 /// </summary>
 private static DateTimeOffset Date(string value)=>DateTimeOffset.Parse(value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind);
 /// <summary>
 /// DateTimeOffset values are written as UTC round-trip strings, so a value at +02:00 is stored
 /// shifted to +00:00. Guids are written as default-format text and null as DBNull. These match
 /// what Date and Guid.Parse read back.
 /// </summary>
 private static async Task Exec(SqliteConnection db,SqliteTransaction tx,string sql,CancellationToken ct,params(string,object?)[] values){using var q=db.CreateCommand();q.Transaction=tx;q.CommandText=sql;foreach(var(name,value)in values)q.Parameters.AddWithValue(name,value is DateTimeOffset d?d.ToUniversalTime().ToString("O"):value is Guid g?g.ToString():value??DBNull.Value);await q.ExecuteNonQueryAsync(ct);}
}
