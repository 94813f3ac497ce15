/*
 * Stores and edits firmware-variant metadata in SQLite. A variant is deleted by adding a row to
 * ArchivedFirmwareVariants rather than removing it, and most queries here count a variant as live
 * only while no such row exists. Deletion reports which stored payloads no live variant or live
 * bundle file still references. Library edits write a fresh provenance record and rebuild the
 * variant's solutions and relationships. Each write method runs on its own connection inside one
 * transaction that is committed last, so an OperationFailure thrown midway leaves no partial
 * changes. One command object is reused throughout, so parameters bound early stay bound for every
 * later statement.
 */
using System.Globalization;
using System.Text.Json;
using DORSANOR.Application;
using DORSANOR.Domain;
using Microsoft.Data.Sqlite;

namespace DORSANOR.Infrastructure;

public sealed partial class SqliteMetadataRepository : IFirmwareDatabaseStore, IMetadataRepository {
 /// <summary>
 /// Returns the binary with this hash only while a live variant uses it directly, or a bundle file
 /// whose owning variant is live uses it. A BinaryObjects row with no live reference yields null.
 /// Only the first row is read.
 /// </summary>
 public async Task<BinaryObject?> FindBinaryAsync(string sha256,CancellationToken ct=default){
  using var connection=Open();using var command=connection.CreateCommand();
  command.CommandText="SELECT b.BinaryId,b.Sha256,b.Size,b.StorageKey,b.CreatedAt FROM BinaryObjects b\r\nWHERE b.Sha256=$hash AND (EXISTS(\r\n  SELECT 1 FROM FirmwareVariants v WHERE v.BinaryId=b.BinaryId\r\n  AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=v.VariantId))\r\n  OR EXISTS(SELECT 1 FROM FirmwareBundleFiles c WHERE c.BinaryId=b.BinaryId\r\n  AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=c.OwnerVariantId)))";
  command.Parameters.AddWithValue("$hash",sha256);
  using var reader=await command.ExecuteReaderAsync(ct);return await reader.ReadAsync(ct)?ReadBinary(reader):null;
 }

 /// <summary>
 /// Archives the variant and reports what storage may be freed. The main binary is read before
 /// archiving, and unknown variants fail with NotFound.
 /// </summary>
 public async Task<FirmwareDeletion> DeleteVariantAsync(Guid variantId,CancellationToken ct=default){
  using var connection=Open();using var transaction=connection.BeginTransaction();using var command=connection.CreateCommand();command.Transaction=transaction;
  command.CommandText="SELECT b.BinaryId,b.Sha256,b.Size,b.StorageKey,b.CreatedAt FROM BinaryObjects b JOIN FirmwareVariants v ON v.BinaryId=b.BinaryId WHERE v.VariantId=$variant";
  command.Parameters.AddWithValue("$variant",variantId.ToString());
  BinaryObject binary;
  using(var reader=await command.ExecuteReaderAsync(ct)){if(!await reader.ReadAsync(ct))throw new OperationFailure(ErrorCode.NotFound);binary=ReadBinary(reader);}
  // ON CONFLICT DO NOTHING makes an already-archived variant affect 0 rows, so deleting the same
  // variant twice fails with NotFound on the second call.
  command.CommandText="INSERT INTO ArchivedFirmwareVariants(VariantId,ArchivedAt)\r\nSELECT VariantId,$archived FROM FirmwareVariants WHERE VariantId=$variant\r\nON CONFLICT(VariantId) DO NOTHING";
  // Stored as a round-trip "O" string, the same format ParseDate reads back.
  command.Parameters.AddWithValue("$archived",DateTimeOffset.UtcNow.ToString("O"));
  if(await command.ExecuteNonQueryAsync(ct)!=1)throw new OperationFailure(ErrorCode.NotFound);
  // Bound before the count query. $variant and $archived stay bound and are reused below.
  command.Parameters.AddWithValue("$binary",binary.BinaryId.ToString());
  // Runs after the archive insert, so this variant no longer counts. Example: the binary is used
  // by this variant and by one live variant's bundle file, giving 0 + 1 = 1, so the payload is not
  // reported as removable.
  command.CommandText="SELECT\r\n  (SELECT COUNT(*) FROM FirmwareVariants v WHERE v.BinaryId=$binary\r\n    AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=v.VariantId))\r\n  +\r\n  (SELECT COUNT(*) FROM FirmwareBundleFiles c WHERE c.BinaryId=$binary\r\n    AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=c.OwnerVariantId))";
  var activeReferences=Convert.ToInt32(await command.ExecuteScalarAsync(ct),CultureInfo.InvariantCulture);
  // Bundle-file binaries owned by this variant that no live variant uses directly and no other
  // live owner's bundle file uses. DISTINCT collapses a binary listed in several of this variant's
  // bundle rows.
  command.CommandText="SELECT DISTINCT b.BinaryId,b.Sha256,b.Size,b.StorageKey,b.CreatedAt\r\nFROM FirmwareBundleFiles c JOIN BinaryObjects b ON b.BinaryId=c.BinaryId\r\nWHERE c.OwnerVariantId=$variant AND NOT EXISTS(\r\n  SELECT 1 FROM FirmwareVariants v WHERE v.BinaryId=c.BinaryId\r\n  AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=v.VariantId))\r\n  AND NOT EXISTS(SELECT 1 FROM FirmwareBundleFiles other WHERE other.BinaryId=c.BinaryId\r\n  AND other.OwnerVariantId<>$variant AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=other.OwnerVariantId))";
  var additional=new List<BinaryObject>();
  using(var reader=await command.ExecuteReaderAsync(ct))while(await reader.ReadAsync(ct))additional.Add(ReadBinary(reader));
  // The second constructor argument is true only when the main binary has no live references left.
  transaction.Commit();return new(binary,activeReferences==0){AdditionalPayloadsToDelete=additional};
 }

 /// <summary>
 /// Applies a library edit in one transaction. It validates the referenced variants first, then
 /// updates metadata, provenance, the variant row, solutions and relationships, in that order.
 /// </summary>
 public async Task UpdateLibraryEntryAsync(LibraryEdit edit,CancellationToken ct=default){
  using var connection=Open();using var transaction=connection.BeginTransaction();using var command=connection.CreateCommand();command.Transaction=transaction;
  command.Parameters.AddWithValue("$variant",edit.VariantId.ToString());
  // These values are carried into the new provenance record, and firmwareId selects the metadata
  // row.
  command.CommandText="SELECT v.FirmwareId,v.ProvenanceId,v.BinaryId,p.OriginalFilename FROM FirmwareVariants v JOIN ProvenanceRecords p ON p.ProvenanceId=v.ProvenanceId WHERE v.VariantId=$variant";
  string firmwareId,previousProvenanceId,binaryId,originalFilename;
  using(var reader=await command.ExecuteReaderAsync(ct)){if(!await reader.ReadAsync(ct))throw new OperationFailure(ErrorCode.NotFound);firmwareId=reader.GetString(0);previousProvenanceId=reader.GetString(1);binaryId=reader.GetString(2);originalFilename=reader.GetString(3);}
  command.Parameters.AddWithValue("$binary",binaryId);
  // The parent must exist with State 1. It must differ from this variant and hold a different
  // binary. The count must be exactly 1.
  if(edit.ParentOriginalId is {} parentId){command.Parameters.AddWithValue("$parent",parentId.ToString());command.CommandText="SELECT COUNT(*) FROM FirmwareVariants WHERE VariantId=$parent AND State=1 AND VariantId<>$variant AND BinaryId<>$binary";if(Convert.ToInt32(await command.ExecuteScalarAsync(ct),CultureInfo.InvariantCulture)!=1)throw new OperationFailure(ErrorCode.NotFound);}
  // Unlike the other two checks, the same-software target only has to exist and differ from this
  // variant.
  if(edit.SameSoftwareVariantId is {} sameSoftwareId){command.Parameters.AddWithValue("$sameSoftware",sameSoftwareId.ToString());command.CommandText="SELECT COUNT(*) FROM FirmwareVariants WHERE VariantId=$sameSoftware AND VariantId<>$variant";if(Convert.ToInt32(await command.ExecuteScalarAsync(ct),CultureInfo.InvariantCulture)!=1)throw new OperationFailure(ErrorCode.NotFound);}
  // The related variant must also be live, meaning not archived.
  if(edit.RelatedFirmwareVariantId is {} relatedId){command.Parameters.AddWithValue("$relatedFirmware",relatedId.ToString());command.CommandText="SELECT COUNT(*) FROM FirmwareVariants WHERE VariantId=$relatedFirmware AND VariantId<>$variant AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=$relatedFirmware)";if(Convert.ToInt32(await command.ExecuteScalarAsync(ct),CultureInfo.InvariantCulture)!=1)throw new OperationFailure(ErrorCode.NotFound);}
  command.Parameters.AddWithValue("$firmware",firmwareId);
  // Serialized with the default JsonSerializer settings, not FirmwareDatabaseJson.
  command.Parameters.AddWithValue("$metadata",JsonSerializer.Serialize(edit.Metadata));
  command.CommandText="UPDATE FirmwareRecords SET UserMetadata=$metadata WHERE FirmwareId=$firmware";
  if(await command.ExecuteNonQueryAsync(ct)!=1)throw new OperationFailure(ErrorCode.ReadOnly);
  command.Parameters.AddWithValue("$state",(int)edit.State);
  command.Parameters.AddWithValue("$label",edit.VariantLabel.Trim());
  // Provenance is never edited in place. Each edit adds a new record, repoints the variant at it,
  // and leaves the previous record as it was.
  var newProvenanceId=Guid.NewGuid().ToString();
  command.Parameters.AddWithValue("$newProvenance",newProvenanceId);
  command.Parameters.AddWithValue("$previousProvenance",previousProvenanceId);
  command.Parameters.AddWithValue("$filename",originalFilename);
  command.Parameters.AddWithValue("$source",edit.Source.Trim());
  // A missing ObservedAt defaults to the local now. Either way it is stored as UTC.
  command.Parameters.AddWithValue("$observed",(edit.ObservedAt??DateTimeOffset.Now).ToUniversalTime().ToString("O"));
  command.Parameters.AddWithValue("$imported",DateTimeOffset.UtcNow.ToString("O"));
  command.Parameters.AddWithValue("$note",edit.Note.Trim());
  // This positional insert relies on the column order of ProvenanceRecords.
  command.CommandText="INSERT INTO ProvenanceRecords VALUES($newProvenance,$binary,$filename,$source,$observed,$imported,$note)";
  await command.ExecuteNonQueryAsync(ct);
  // If the association is unspecified, the old provenance's associations are copied with their
  // original CreatedAt. If it is specified with a vehicle, exactly one association is created, or
  // NotFound if the vehicle is missing. If it is specified without a vehicle, nothing is copied,
  // so the new provenance has no association.
  if(!edit.CustomerAssociationSpecified){
   command.CommandText="INSERT INTO CustomerFirmwareAssociations(VehicleId,ProvenanceId,CreatedAt) SELECT VehicleId,$newProvenance,CreatedAt FROM CustomerFirmwareAssociations WHERE ProvenanceId=$previousProvenance";
   await command.ExecuteNonQueryAsync(ct);
  }else if(edit.CustomerVehicleId is {} replacementVehicleId){
   command.Parameters.AddWithValue("$customerVehicle",replacementVehicleId.ToString());
   command.CommandText="INSERT INTO CustomerFirmwareAssociations(VehicleId,ProvenanceId,CreatedAt) SELECT VehicleId,$newProvenance,$imported FROM CustomerVehicles WHERE VehicleId=$customerVehicle";
   if(await command.ExecuteNonQueryAsync(ct)!=1)throw new OperationFailure(ErrorCode.NotFound);
  }
  // Only an explicit false stores 0. Both null and true store 1.
  command.Parameters.AddWithValue("$verified",edit.PracticallyVerified==false?0:1);
  // A null sync setting binds DBNull, and the COALESCE in the update keeps the column's current
  // value. So null means "leave unchanged" for these three fields.
  command.Parameters.AddWithValue("$syncEnabled",edit.SyncEnabled is bool enabled?(enabled?1:0):DBNull.Value);
  command.Parameters.AddWithValue("$syncRecipients",edit.SyncRecipientDeviceIds is null?DBNull.Value:JsonSerializer.Serialize(edit.SyncRecipientDeviceIds));
  command.Parameters.AddWithValue("$syncOwner",edit.SyncOwnerDeviceId??(object)DBNull.Value);
  command.CommandText="UPDATE FirmwareVariants SET State=$state,Label=$label,ProvenanceId=$newProvenance,PracticallyVerified=$verified,SyncEnabled=COALESCE($syncEnabled,SyncEnabled),SyncRecipients=COALESCE($syncRecipients,SyncRecipients),SyncOwnerDeviceId=COALESCE($syncOwner,SyncOwnerDeviceId) WHERE VariantId=$variant";
  if(await command.ExecuteNonQueryAsync(ct)!=1)throw new OperationFailure(ErrorCode.ReadOnly);
  // Solutions are cleared for every state. They are rebuilt only for Modified, so any other state
  // leaves the variant with none.
  command.CommandText="DELETE FROM SolutionVariants WHERE VariantId=$variant";await command.ExecuteNonQueryAsync(ct);
  if(edit.State==FirmwareState.Modified){
   int position=0;
   // Names are trimmed, blanks are dropped, and case-insensitive duplicates keep their first
   // spelling. Example: [" A ", "a", "", "B"] inserts A at SortOrder 0 and B at SortOrder 1.
   foreach(var modification in edit.EffectiveModificationNames.Select(x=>x.Trim()).Where(x=>x.Length>0).Distinct(StringComparer.OrdinalIgnoreCase)){
    // AddWithValue adds a second parameter with the same name instead of replacing the first, so
    // the previous iteration's values are removed first.
    if(command.Parameters.IndexOf("$solution")>=0)command.Parameters.RemoveAt("$solution");
    if(command.Parameters.IndexOf("$modification")>=0)command.Parameters.RemoveAt("$modification");
    if(command.Parameters.IndexOf("$position")>=0)command.Parameters.RemoveAt("$position");
    command.Parameters.AddWithValue("$solution",Guid.NewGuid().ToString());
    command.Parameters.AddWithValue("$modification",modification);
    command.Parameters.AddWithValue("$position",position++);
    command.CommandText="INSERT INTO SolutionVariants(SolutionId,VariantId,ModificationName,SortOrder) VALUES($solution,$variant,$modification,$position)";
    await command.ExecuteNonQueryAsync(ct);
   }
  }
  // Parent links (kind 0) are dropped except one that already points at the new parent. With no
  // parent, every parent link is dropped.
  command.CommandText=edit.ParentOriginalId is null?"DELETE FROM FirmwareRelationships WHERE FromVariantId=$variant AND Kind=0":"DELETE FROM FirmwareRelationships WHERE FromVariantId=$variant AND Kind=0 AND ToVariantId<>$parent";
  await command.ExecuteNonQueryAsync(ct);
  if(edit.ParentOriginalId.HasValue){
   command.Parameters.AddWithValue("$relationship",Guid.NewGuid().ToString());
   // The NOT EXISTS guard keeps a surviving link to the same parent from being inserted twice.
   command.CommandText="INSERT INTO FirmwareRelationships SELECT $relationship,$variant,$parent,0\r\nWHERE NOT EXISTS(SELECT 1 FROM FirmwareRelationships WHERE FromVariantId=$variant AND ToVariantId=$parent AND Kind=0)";
   await command.ExecuteNonQueryAsync(ct);
  }
  if(edit.SameSoftwareSpecified){
   if(edit.PreviousSameSoftwareVariantId is {} previousSameSoftware){
    command.Parameters.AddWithValue("$previousSameSoftware",previousSameSoftware.ToString());
    // Removes a kind-2 link to the previous same-software variant in either direction, but only if
    // its purpose is 0. An unannotated link takes purpose 1 when both variants share a binary, so
    // such links survive.
    command.CommandText="DELETE FROM FirmwareRelationships WHERE RelationshipId IN (\r\n  SELECT r.RelationshipId FROM FirmwareRelationships r\r\n  LEFT JOIN FirmwareRelationshipAnnotations a ON a.RelationshipId=r.RelationshipId\r\n  JOIN FirmwareVariants source ON source.VariantId=r.FromVariantId\r\n  JOIN FirmwareVariants target ON target.VariantId=r.ToVariantId\r\n  WHERE r.Kind=2 AND ((r.FromVariantId=$variant AND r.ToVariantId=$previousSameSoftware)\r\n    OR (r.FromVariantId=$previousSameSoftware AND r.ToVariantId=$variant))\r\n    AND COALESCE(a.Purpose,CASE WHEN source.BinaryId=target.BinaryId THEN 1 ELSE 0 END)=0)";
    await command.ExecuteNonQueryAsync(ct);
   }
   if(edit.SameSoftwareVariantId.HasValue){
    var relationshipId=Guid.NewGuid().ToString();
    command.Parameters.AddWithValue("$sameRelationship",relationshipId);
    // Positional insert of a kind-2 link, followed by an annotation with purpose 0 and empty text.
    command.CommandText="INSERT INTO FirmwareRelationships VALUES($sameRelationship,$variant,$sameSoftware,2)";
    await command.ExecuteNonQueryAsync(ct);
    command.CommandText="INSERT INTO FirmwareRelationshipAnnotations VALUES($sameRelationship,0,'')";
    await command.ExecuteNonQueryAsync(ct);
   }
  }
  if(edit.RelatedFirmwareSpecified){
   if(edit.PreviousRelatedFirmwareVariantId is {} previousRelatedFirmware){
    command.Parameters.AddWithValue("$previousRelatedFirmware",previousRelatedFirmware.ToString());
    // Only links annotated with purpose 1 count as related-firmware links. Other kind-2 links
    // between the same pair are left alone.
    command.CommandText="DELETE FROM FirmwareRelationships WHERE RelationshipId IN (\r\n  SELECT r.RelationshipId FROM FirmwareRelationships r\r\n  JOIN FirmwareRelationshipAnnotations a ON a.RelationshipId=r.RelationshipId AND a.Purpose=1\r\n  WHERE r.Kind=2 AND ((r.FromVariantId=$variant AND r.ToVariantId=$previousRelatedFirmware)\r\n    OR (r.FromVariantId=$previousRelatedFirmware AND r.ToVariantId=$variant)))";
    await command.ExecuteNonQueryAsync(ct);
   }
   if(edit.RelatedFirmwareVariantId.HasValue){
    // A purpose-1 link in either direction already counts as present, so no reverse duplicate is
    // added.
    command.CommandText="SELECT COUNT(*) FROM FirmwareRelationships r\r\nJOIN FirmwareRelationshipAnnotations a ON a.RelationshipId=r.RelationshipId AND a.Purpose=1\r\nWHERE r.Kind=2 AND ((r.FromVariantId=$variant AND r.ToVariantId=$relatedFirmware)\r\n  OR (r.FromVariantId=$relatedFirmware AND r.ToVariantId=$variant))";
    if(Convert.ToInt32(await command.ExecuteScalarAsync(ct),CultureInfo.InvariantCulture)==0){
     var relationshipId=Guid.NewGuid().ToString();
     command.Parameters.AddWithValue("$relatedRelationship",relationshipId);
     command.CommandText="INSERT INTO FirmwareRelationships VALUES($relatedRelationship,$variant,$relatedFirmware,2)";
     await command.ExecuteNonQueryAsync(ct);
     command.CommandText="INSERT INTO FirmwareRelationshipAnnotations VALUES($relatedRelationship,1,'')";
     await command.ExecuteNonQueryAsync(ct);
    }
   }
  }
  // Nothing above is visible to other connections until this commit.
  transaction.Commit();
 }

 /// <summary>
 /// Adds source observations to existing live variants. All entries share one transaction, so one
 /// bad entry throws and none of them are stored.
 /// </summary>
 public async Task AppendExactSourceObservationsAsync(
     IReadOnlyList<(Guid VariantId,string ExpectedSha256,ProvenanceRecord Observation)> observations,CancellationToken ct=default){
  using var connection=Open();using var transaction=connection.BeginTransaction();
  foreach(var(variantId,expectedSha,observation)in observations){
   // A new command for each entry starts with an empty parameter set, so each entry binds its own
   // values.
   using var command=connection.CreateCommand();command.Transaction=transaction;
   command.Parameters.AddWithValue("$variant",variantId.ToString());
   command.Parameters.AddWithValue("$hash",expectedSha);
   command.Parameters.AddWithValue("$binary",observation.BinaryId.ToString());
   // The variant must be live, and its binary must match both the given BinaryId and the expected
   // hash.
   command.CommandText="SELECT COUNT(*) FROM FirmwareVariants v JOIN BinaryObjects b ON v.BinaryId=b.BinaryId\r\nWHERE v.VariantId=$variant AND b.BinaryId=$binary AND b.Sha256=$hash\r\n  AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=v.VariantId)";
   // A blank Source or OriginalFilename is rejected with the same NotFound as a mismatch.
   if(Convert.ToInt32(await command.ExecuteScalarAsync(ct),CultureInfo.InvariantCulture)!=1
      ||string.IsNullOrWhiteSpace(observation.Source)||string.IsNullOrWhiteSpace(observation.OriginalFilename))
    throw new OperationFailure(ErrorCode.NotFound);
   command.Parameters.AddWithValue("$id",observation.ProvenanceId.ToString());
   command.Parameters.AddWithValue("$filename",observation.OriginalFilename);
   command.Parameters.AddWithValue("$source",observation.Source);
   command.Parameters.AddWithValue("$observed",observation.ObservedAt.ToUniversalTime().ToString("O"));
   command.Parameters.AddWithValue("$imported",observation.ImportedAt.ToUniversalTime().ToString("O"));
   command.Parameters.AddWithValue("$note",observation.Note);
   // Duplicates are judged by binary, filename and source only. A repeat with a new ProvenanceId,
   // time or note is skipped silently.
   command.CommandText="INSERT INTO ProvenanceRecords\r\nSELECT $id,$binary,$filename,$source,$observed,$imported,$note\r\nWHERE NOT EXISTS(SELECT 1 FROM ProvenanceRecords WHERE BinaryId=$binary AND OriginalFilename=$filename AND Source=$source)";
   await command.ExecuteNonQueryAsync(ct);
  }
  transaction.Commit();
 }

 /// <summary>
 /// The column order must match the SELECT lists above: BinaryId, Sha256, Size, StorageKey,
 /// CreatedAt.
 /// </summary>
 private static BinaryObject ReadBinary(SqliteDataReader reader)
  =>new(Guid.Parse(reader.GetString(0)),reader.GetString(1),reader.GetInt64(2),reader.GetString(3),ParseDate(reader.GetString(4)));
 /// <summary>
 /// RoundtripKind keeps the offset written by the "O" format.
 /// </summary>
 private static DateTimeOffset ParseDate(string value)=>DateTimeOffset.Parse(value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind);

 /// <summary>
 /// General defaults, with property names written in camelCase.
 /// </summary>
 private static readonly JsonSerializerOptions FirmwareDatabaseJson=new(JsonSerializerDefaults.General){PropertyNamingPolicy=JsonNamingPolicy.CamelCase};

 private sealed partial class ImportSession:IImportSession,IAsyncDisposable{
  /// <summary>
  /// The session owns both the connection and the transaction opened on it.
  /// </summary>
  private readonly SqliteConnection connection;private readonly SqliteTransaction transaction;
  /// <summary>
  /// The transaction starts immediately. If BeginTransaction throws, the connection is disposed
  /// before the exception is rethrown, because the caller never receives a session through which it
  /// could dispose the connection.
  /// </summary>
  public ImportSession(SqliteConnection connection){
   this.connection=connection;
   try{transaction=connection.BeginTransaction();}
   catch{connection.Dispose();throw;}
  }
 }
}
