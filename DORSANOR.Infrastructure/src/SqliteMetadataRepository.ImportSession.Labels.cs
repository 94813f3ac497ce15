/*
 * Assigns automatic version labels to imported firmware variants that share an identity with
 * variants already stored. Modified imports are grouped by parent original and by an identical
 * modification configuration, while original imports are grouped by matching user metadata. Within
 * a group, each distinct binary is numbered in order of its creation time: modified binaries get
 * V1, V2 and so on, and originals get OV1, OV2 and so on. Stored rows are relabelled through the
 * session's connection and transaction, and the label for the incoming binary is returned.
 */
using System.Text.Json;
using DORSANOR.Application;
using DORSANOR.Domain;
using Microsoft.Data.Sqlite;

namespace DORSANOR.Infrastructure;

public sealed partial class SqliteMetadataRepository : IMetadataRepository, IFirmwareDatabaseStore {
 private sealed partial class ImportSession : IImportSession, IAsyncDisposable {
 public async Task<string> ResolveAutomaticVersionLabelAsync(BinaryObject binary,ImportRequest request,CancellationToken ct){
  // The requested label is trimmed first, so a label of only whitespace counts as blank in the
  // checks at the end.
  var requested=request.VariantLabel.Trim();
  if(request.State==FirmwareState.Original)return await ResolveOriginalRepresentationLabelAsync(binary,request.Metadata,requested,ct);
  // Modified variants without a parent original, and any other state, keep the requested label
  // unchanged.
  if(request.State!=FirmwareState.Modified||request.ParentOriginalId is not{} parent)return requested;
  var configurationKey=ConfigurationKey(request.EffectiveModificationNames);
  // An empty configuration key means there is nothing to compare against, so no numbering is
  // applied.
  if(configurationKey.Length==0)return requested;
  var rows=new List<(Guid VariantId,Guid BinaryId,string Label)>();
  // Kind 0 relationships link a modified variant (State 2) to its parent. The ordering by binary
  // creation time, then binary id, then variant id fixes the order of the V numbers.
  using(var command=connection.CreateCommand()){command.Transaction=transaction;command.CommandText="SELECT v.VariantId,v.BinaryId,v.Label FROM FirmwareVariants v JOIN FirmwareRelationships r ON r.FromVariantId=v.VariantId AND r.Kind=0 JOIN BinaryObjects b ON b.BinaryId=v.BinaryId WHERE v.State=2 AND r.ToVariantId=$parent ORDER BY b.CreatedAt,v.BinaryId,v.VariantId";command.Parameters.AddWithValue("$parent",parent.ToString());using var reader=await command.ExecuteReaderAsync(ct);while(await reader.ReadAsync(ct))rows.Add((Guid.Parse(reader.GetString(0)),Guid.Parse(reader.GetString(1)),reader.GetString(2)));}
  var sameConfiguration=new List<(Guid VariantId,Guid BinaryId,string Label)>();
  foreach(var row in rows){
   using var command=connection.CreateCommand();
   command.Transaction=transaction;
   command.CommandText="SELECT ModificationName FROM SolutionVariants WHERE VariantId=$variant ORDER BY SortOrder,ModificationName";
   command.Parameters.AddWithValue("$variant",row.VariantId.ToString());
   var modifications=new List<string>();
   using var reader=await command.ExecuteReaderAsync(ct);
   while(await reader.ReadAsync(ct))modifications.Add(reader.GetString(0));
   // Siblings join the group only when their own modification list reduces to the same
   // configuration key.
   if(ConfigurationKey(modifications)==configurationKey)sameConfiguration.Add(row);
  }
  // Several variants can share one binary, so only the first row for each binary is kept and each
  // binary gets one number.
  var distinct=sameConfiguration.GroupBy(x=>x.BinaryId).Select(x=>x.First()).ToList();
  // The incoming binary is appended last when it is not stored yet. With A and B already stored, a
  // new binary C is numbered V3.
  if(distinct.All(x=>x.BinaryId!=binary.BinaryId))distinct.Add((Guid.Empty,binary.BinaryId,requested));
  if(distinct.Count<2){
   var sibling=sameConfiguration.FirstOrDefault(x=>x.BinaryId!=binary.BinaryId);
   // A default tuple from FirstOrDefault means no sibling was found.
   return sibling.VariantId==Guid.Empty&&sibling.BinaryId==Guid.Empty&&sibling.Label==null?requested:sibling.Label;
  }
  // Numbering is one-based in list order. For example, distinct binaries [A, B, C] map to A=V1,
  // B=V2 and C=V3.
  var labels=distinct.Select((x,index)=>(Id:x.BinaryId,Label:$"V{index+1}")).ToDictionary(x=>x.Id,x=>x.Label);
  // Only stored siblings with a blank label are backfilled. Labels that users chose are left as
  // they are.
  foreach(var row in sameConfiguration.Where(x=>string.IsNullOrWhiteSpace(x.Label))){
   await Execute("UPDATE FirmwareVariants SET Label=$label WHERE VariantId=$variant",ct,("$label",labels[row.BinaryId]),("$variant",row.VariantId.ToString()));
  }
  // A non-blank requested label wins over the computed number.
  return string.IsNullOrWhiteSpace(requested)?labels[binary.BinaryId]:requested;
 }
 public async Task<string> ResolveOriginalRepresentationLabelAsync(BinaryObject binary,UserMetadata metadata,string requested,CancellationToken ct){
  var rows=new List<(Guid VariantId,Guid BinaryId,string Label)>();
  using var command=connection.CreateCommand();
  command.Transaction=transaction;command.CommandText="SELECT v.VariantId,v.BinaryId,v.Label,f.UserMetadata FROM FirmwareVariants v JOIN FirmwareRecords f ON f.FirmwareId=v.FirmwareId JOIN BinaryObjects b ON b.BinaryId=v.BinaryId WHERE v.State=1 AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=v.VariantId) ORDER BY b.CreatedAt,v.BinaryId,v.VariantId";
  // A null JSON value is replaced by empty metadata before it is compared with
  // SameOriginalIdentity.
  using(var reader=await command.ExecuteReaderAsync(ct)){while(await reader.ReadAsync(ct))if(SameOriginalIdentity(JsonSerializer.Deserialize<UserMetadata>(reader.GetString(3))??new UserMetadata("","","","","","","","","","",ChecksumStatus.Unknown,""),metadata))rows.Add((Guid.Parse(reader.GetString(0)),Guid.Parse(reader.GetString(1)),reader.GetString(2)));}
  var distinct=rows.GroupBy(x=>x.BinaryId).Select(x=>x.First()).ToList();
  if(distinct.All(x=>x.BinaryId!=binary.BinaryId))distinct.Add((Guid.Empty,binary.BinaryId,requested));
  if(distinct.Count<2){var sibling=rows.FirstOrDefault(x=>x.BinaryId!=binary.BinaryId);return sibling.VariantId==Guid.Empty&&sibling.BinaryId==Guid.Empty&&sibling.Label==null?requested:sibling.Label;}
  var labels=distinct.Select((x,index)=>(Id:x.BinaryId,Label:$"OV{index+1}")).ToDictionary(x=>x.Id,x=>x.Label);
  // Rows for which IsOriginalAutomaticLabel returns false are overwritten with their OV number.
  foreach(var row in rows.Where(x=>!IsOriginalAutomaticLabel(x.Label)))
   await Execute("UPDATE FirmwareVariants SET Label=$label WHERE VariantId=$variant",ct,("$label",labels[row.BinaryId]),("$variant",row.VariantId.ToString()));
  // Unlike the modified path, the requested label is ignored once two or more distinct binaries
  // exist.
  return labels[binary.BinaryId];
 }
 }
}
