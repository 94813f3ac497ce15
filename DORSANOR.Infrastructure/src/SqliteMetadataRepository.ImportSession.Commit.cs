/*
 * Restores an archived firmware variant in place, inside the import session's open SQLite
 * transaction. ReactivateAsync first checks that the requested variant is archived and tied to the
 * given binary. It then writes a fresh provenance record and rewrites the metadata, variant
 * fields, solution modifications and relationships from the request. It copies customer
 * associations onto the new provenance, drops the archive marker and stores the variant's database
 * identity. Every statement runs through Execute on the shared connection and transaction, so
 * nothing is visible until CommitAsync, and disposing without a commit rolls the work back.
 */
using System.Data;
using System.Security.Cryptography;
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
        /// Returns null, having written nothing, when the request names no variant or that variant
        /// is not both archived and bound to this binary; otherwise returns the same id it was
        /// given.
        /// </summary>
        public async Task<Guid?> ReactivateAsync(BinaryObject binary, ProvenanceRecord provenance, ImportRequest request, CancellationToken ct)
        {
            if (request.ReactivateVariantId is not { } variantId)
                return null;
            using var lookup = connection.CreateCommand();
            lookup.Transaction = transaction;
            // The join limits the match to archived variants, and the BinaryId test requires the
            // variant to belong to the binary being imported.
            lookup.CommandText = "SELECT v.FirmwareId,v.ProvenanceId FROM FirmwareVariants v JOIN ArchivedFirmwareVariants a ON a.VariantId=v.VariantId WHERE v.VariantId=$variant AND v.BinaryId=$binary";
            lookup.Parameters.AddWithValue("$variant",variantId.ToString());
            lookup.Parameters.AddWithValue("$binary",binary.BinaryId.ToString());
            string firmwareId;string previousProvenanceId;
            using(var reader=await lookup.ExecuteReaderAsync(ct))
            {
                if(!await reader.ReadAsync(ct))return null;
                firmwareId=reader.GetString(0);previousProvenanceId=reader.GetString(1);
            }
            // A new provenance row is written rather than reusing the old one;
            // previousProvenanceId is still needed later to carry customer associations across.
            await Execute("INSERT INTO ProvenanceRecords VALUES($id,$binary,$filename,$source,$observed,$imported,$note)",ct,("$id",provenance.ProvenanceId.ToString()),("$binary",binary.BinaryId.ToString()),("$filename",provenance.OriginalFilename),("$source",provenance.Source),("$observed",provenance.ObservedAt.ToString("O")),("$imported",provenance.ImportedAt.ToString("O")),("$note",provenance.Note));
            await Execute("UPDATE FirmwareRecords SET UserMetadata=$metadata WHERE FirmwareId=$firmware",ct,("$metadata",JsonSerializer.Serialize(request.Metadata)),("$firmware",firmwareId));
            // Only an explicit false stores 0 for the verified and sync flags, so a null request
            // value becomes 1; null recipients become SQL NULL, otherwise they are stored as JSON.
            await Execute("UPDATE FirmwareVariants SET State=$state,Label=$label,ProvenanceId=$provenance,PracticallyVerified=$verified,SyncEnabled=$syncEnabled,SyncRecipients=$syncRecipients,SyncOwnerDeviceId=$syncOwner WHERE VariantId=$variant",ct,("$state",(int)request.State),("$label",request.VariantLabel.Trim()),("$provenance",provenance.ProvenanceId.ToString()),("$variant",variantId.ToString()),("$verified",request.PracticallyVerified==false?0:1),("$syncEnabled",request.SyncEnabled==false?0:1),("$syncRecipients",request.SyncRecipientDeviceIds is null?(object)DBNull.Value:JsonSerializer.Serialize(request.SyncRecipientDeviceIds)),("$syncOwner",request.SyncOwnerDeviceId??(object)DBNull.Value));
            // Old modification rows are cleared first so the table reflects only this request,
            // even when the new state is not Solution.
            await Execute("DELETE FROM SolutionVariants WHERE VariantId=$variant",ct,("$variant",variantId.ToString()));
            var position=0;
            // Names are trimmed, blanks dropped and case-insensitive duplicates removed, keeping
            // the first spelling; for example [" A ", "a", "", "B"] gives A at SortOrder 0 and B
            // at 1.
            if(request.State==FirmwareState.Solution)
                foreach(var modification in request.EffectiveModificationNames.Select(x=>x.Trim()).Where(x=>x.Length>0).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    await Execute("INSERT INTO SolutionVariants(SolutionId,VariantId,ModificationName,SortOrder) VALUES($id,$variant,$name,$position)",ct,("$id",Guid.NewGuid().ToString()),("$variant",variantId.ToString()),("$name",modification),("$position",position++));
                }
            // Deleting the variant removed the payloads of bundle files no one else used, so its
            // bundle files, like its modifications, come from the request and are saved after this.
            await Execute("DELETE FROM FirmwareBundleFiles WHERE OwnerVariantId=$variant",ct,("$variant",variantId.ToString()));
            // Only kind-2 links from this variant annotated with purpose 0 are replaced, so
            // purpose-1 links made by SaveRelatedIfMissingAsync survive; the relationship and its
            // annotation share one id.
            if(request.SameSoftwareVariantId is { } sameSoftware)
            {
                await Execute("DELETE FROM FirmwareRelationships WHERE FromVariantId=$variant AND Kind=2 AND RelationshipId IN (SELECT RelationshipId FROM FirmwareRelationshipAnnotations WHERE Purpose=0)",ct,("$variant",variantId.ToString()));
                var relationshipId=Guid.NewGuid().ToString();
                await Execute("INSERT INTO FirmwareRelationships VALUES($id,$variant,$related,2)",ct,("$id",relationshipId),("$variant",variantId.ToString()),("$related",sameSoftware.ToString()));
                await Execute("INSERT INTO FirmwareRelationshipAnnotations VALUES($id,0,'')",ct,("$id",relationshipId));
            }
            if(request.RelatedFirmwareVariantId is { } relatedVariantId)await SaveRelatedIfMissingAsync(variantId,relatedVariantId,ct);
            // Associations are copied, not moved: the old rows keep the previous provenance id and
            // the new rows keep their original CreatedAt.
            await Execute("INSERT INTO CustomerFirmwareAssociations(VehicleId,ProvenanceId,CreatedAt) SELECT VehicleId,$newProvenance,CreatedAt FROM CustomerFirmwareAssociations WHERE ProvenanceId=$oldProvenance",ct,("$newProvenance",provenance.ProvenanceId.ToString()),("$oldProvenance",previousProvenanceId));
            // Once the archive marker is gone the lookup above no longer matches, so a repeated
            // call for the same variant returns null.
            await Execute("DELETE FROM ArchivedFirmwareVariants WHERE VariantId=$variant",ct,("$variant",variantId.ToString()));
            await SaveFirmwareDatabaseIdentityAsync(variantId,request.FirmwareDatabaseLogicalVariantId,ct);
            return variantId;
        }
        private async Task SaveFirmwareDatabaseIdentityAsync(Guid variantId,string requestedIdentity,CancellationToken ct)
        {
            // A valid requested identity is stored trimmed and upper-cased; anything else falls
            // back to an identity derived from the variant id.
            var identity=FirmwareDatabaseIdentity.IsIdentity(requestedIdentity.Trim())?requestedIdentity.Trim().ToUpperInvariant():FirmwareDatabaseIdentity.LocalLogicalVariantId(variantId);
            await Execute("""
INSERT INTO FirmwareDatabaseLocalIdentities(VariantId,LogicalVariantId) VALUES($variant,$logical)
ON CONFLICT(VariantId) DO UPDATE SET LogicalVariantId=excluded.LogicalVariantId
""",ct,("$variant",variantId.ToString()),("$logical",identity));
            // Removes any hidden entry for this identity whose hash equals the variant's binary,
            // so the restored variant is no longer hidden under it.
            await Execute("""
DELETE FROM FirmwareDatabaseHiddenVariants
WHERE LogicalVariantId=$logical AND Sha256=(
  SELECT b.Sha256 FROM FirmwareVariants v JOIN BinaryObjects b ON b.BinaryId=v.BinaryId
  WHERE v.VariantId=$variant)
""",ct,("$variant",variantId.ToString()),("$logical",identity));
        }
        private async Task SaveRelatedIfMissingAsync(Guid variantId,Guid relatedVariantId,CancellationToken ct)
        {
            using var lookup=connection.CreateCommand();
            lookup.Transaction=transaction;
            // Counts kind-2 links with a purpose-1 annotation in either direction; purpose-0 links
            // do not count as existing.
            lookup.CommandText="SELECT COUNT(*) FROM FirmwareRelationships r JOIN FirmwareRelationshipAnnotations a ON a.RelationshipId=r.RelationshipId AND a.Purpose=1 WHERE r.Kind=2 AND ((r.FromVariantId=$variant AND r.ToVariantId=$related) OR (r.FromVariantId=$related AND r.ToVariantId=$variant))";
            lookup.Parameters.AddWithValue("$variant",variantId.ToString());lookup.Parameters.AddWithValue("$related",relatedVariantId.ToString());
            // COUNT(*) comes back as a 64-bit integer, hence the conversion before comparing with
            // zero.
            if(Convert.ToInt32(await lookup.ExecuteScalarAsync(ct),System.Globalization.CultureInfo.InvariantCulture)!=0)return;
            var relationshipId=Guid.NewGuid().ToString();
            await Execute("INSERT INTO FirmwareRelationships VALUES($id,$variant,$related,2)",ct,("$id",relationshipId),("$variant",variantId.ToString()),("$related",relatedVariantId.ToString()));
            await Execute("INSERT INTO FirmwareRelationshipAnnotations VALUES($id,1,'')",ct,("$id",relationshipId));
        }
                /// <summary>
                /// Each command is bound to the session transaction, which Microsoft.Data.Sqlite
                /// requires while a transaction is open on the connection.
                /// </summary>
                private async Task Execute(string sql,CancellationToken ct,params (string,object)[] parameters)
        {
            using var command=connection.CreateCommand();command.Transaction=transaction;command.CommandText=sql;
            foreach(var (name,value)in parameters)command.Parameters.AddWithValue(name,value);
            await command.ExecuteNonQueryAsync(ct);
        }
        /// <summary>
        /// Cancellation is checked only before committing; the commit itself runs synchronously.
        /// </summary>
        public Task CommitAsync(CancellationToken ct){ct.ThrowIfCancellationRequested();transaction.Commit();return Task.CompletedTask;}
        /// <summary>
        /// The transaction is disposed before the connection that owns it.
        /// </summary>
        public ValueTask DisposeAsync(){transaction.Dispose();connection.Dispose();return ValueTask.CompletedTask;}
    }
}
