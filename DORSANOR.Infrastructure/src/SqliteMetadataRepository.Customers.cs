/*
 * Stores and reads customers, their vehicles and comments, the links from a customer's vehicles to
 * firmware provenance, and note-carrying links between two firmware variants, all in SQLite. Each
 * public method opens its own connection with Open(), creates one command, and reuses it for
 * several statements by changing CommandText while the bound parameters stay attached. Single-row
 * writes hand the command to RequireOne after executing. Multi-step writes run inside one
 * transaction that is committed only after every step returns, so an exception leaves the
 * transaction uncommitted and it is rolled back on disposal. Customer search fetches a wide join
 * and matches the text in memory.
 */
using DORSANOR.Application;
using DORSANOR.Domain;
using Microsoft.Data.Sqlite;
using System.Text;
using System.Text.Json;
namespace DORSANOR.Infrastructure;
using System.Data;

public sealed partial class SqliteMetadataRepository:IFirmwareDatabaseStore,IMetadataRepository{
/// <summary>
/// Creates a Kind 2 relationship with a Purpose 1 annotation holding the note, or rewrites that
/// note if such a link already exists in either direction; the check and the write share one
/// transaction.
/// </summary>
public async Task LinkRelatedFirmwareAsync(Guid variantId,Guid relatedVariantId,string note,CancellationToken ct=default){
 // These three parameters are bound once and serve every statement below; $id is added later
 // because it is known only after the lookup.
 using var db=Open();using var transaction=db.BeginTransaction();using var q=db.CreateCommand();q.Transaction=transaction;
 Add(q,("$variant",variantId.ToString()),("$related",relatedVariantId.ToString()),("$note",note));
 // Both variants must exist and neither may be archived, so the count must be exactly 2; linking a
 // variant to itself matches one row in the IN list, counts 1, and throws.
 q.CommandText="SELECT COUNT(*) FROM FirmwareVariants v WHERE v.VariantId IN ($variant,$related) AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=v.VariantId)";
 if(Convert.ToInt32(await q.ExecuteScalarAsync(ct))!=2)throw new OperationFailure(ErrorCode.UnknownFirmware);
 // Both directions are searched, so an existing link from B to A counts as the link for A and B.
 q.CommandText="SELECT r.RelationshipId FROM FirmwareRelationships r\nJOIN FirmwareRelationshipAnnotations a ON a.RelationshipId=r.RelationshipId AND a.Purpose=1\nWHERE r.Kind=2 AND ((r.FromVariantId=$variant AND r.ToVariantId=$related)\n    OR (r.FromVariantId=$related AND r.ToVariantId=$variant)) LIMIT 1";
 // ExecuteScalarAsync gives null when no row matches, so the pattern fails and the insert branch
 // runs.
 if(await q.ExecuteScalarAsync(ct) is string id){
  // Only the note changes; the existing relationship keeps its original direction.
  q.Parameters.AddWithValue("$id",id);q.CommandText="UPDATE FirmwareRelationshipAnnotations SET Note=$note WHERE RelationshipId=$id";await RequireOne(q,ct);
 }else{
  // A new link always stores variantId as From and relatedVariantId as To.
  var relationship=Guid.NewGuid().ToString();q.Parameters.AddWithValue("$id",relationship);
  // The positional VALUES list depends on the table's column order: id, from, to, kind.
  q.CommandText="INSERT INTO FirmwareRelationships VALUES($id,$variant,$related,2)";await RequireOne(q,ct);
  // The annotation reuses the relationship id with Purpose 1, so the lookup above finds this link
  // on the next call.
  q.CommandText="INSERT INTO FirmwareRelationshipAnnotations VALUES($id,1,$note)";await RequireOne(q,ct);
 }
 transaction.Commit();
}
    /// <summary>
    /// A blank or whitespace search returns every customer; otherwise the search text is never sent
    /// to SQL and is matched against each joined row in memory.
    /// </summary>
    public async Task<IReadOnlyList<Customer>> CustomersAsync(string search="",CancellationToken ct=default){
        using var db=Open();using var q=db.CreateCommand();var unfiltered=string.IsNullOrWhiteSpace(search);
        // Columns 0 to 15 have the same layout in both queries, so ReadCustomer works for either;
        // COALESCE turns vehicle columns from missing joins into empty strings, so the GetString
        // calls below get text.
        q.CommandText=unfiltered?
            "SELECT CustomerId,DisplayName,Phone,Email,CreatedAt,UpdatedAt,FirstName,LastName,Company,SecondaryPhone,\n       Address,City,PostalCode,Country,Notes,Avatar FROM Customers ORDER BY DisplayName,CustomerId"
            :"SELECT c.CustomerId,c.DisplayName,c.Phone,c.Email,c.CreatedAt,c.UpdatedAt,\n       c.FirstName,c.LastName,c.Company,c.SecondaryPhone,c.Address,c.City,c.PostalCode,c.Country,c.Notes,c.Avatar,\n       COALESCE(v.Vin,''),COALESCE(v.Registration,''),f.UserMetadata,\n       COALESCE(v.Make,''),COALESCE(v.Model,''),COALESCE(v.Engine,''),COALESCE(v.EngineCode,''),\n       COALESCE(v.EcuManufacturer,''),COALESCE(v.EcuFamily,''),COALESCE(v.Hw,''),COALESCE(v.Sw,'')\nFROM Customers c LEFT JOIN CustomerVehicles v ON v.CustomerId=c.CustomerId\nLEFT JOIN CustomerFirmwareAssociations a ON a.VehicleId=v.VehicleId\nLEFT JOIN FirmwareVariants fv ON fv.ProvenanceId=a.ProvenanceId\nLEFT JOIN FirmwareRecords f ON f.FirmwareId=fv.FirmwareId\nORDER BY c.DisplayName,c.CustomerId";
        // The joins repeat a customer once per vehicle and firmware row, and keying by CustomerId
        // collapses those repeats.
        var found=new Dictionary<Guid,Customer>();using var r=await q.ExecuteReaderAsync(ct);
        while(await r.ReadAsync(ct)){
            var customer=ReadCustomer(r);
            if(unfiltered)found.Add(customer.CustomerId,customer); else {
                // Column 18 holds the firmware's UserMetadata JSON; when it is NULL, an all-empty
                // record with Unknown checksum status is used so the lookups below need no null
                // checks.
                var metadata=r.IsDBNull(18)?new UserMetadata(string.Empty,string.Empty,string.Empty,string.Empty,string.Empty,string.Empty,string.Empty,string.Empty,string.Empty,string.Empty,ChecksumStatus.Unknown,string.Empty):JsonSerializer.Deserialize<UserMetadata>(r.GetString(18))!;
                // Fields are joined with spaces, so a match can cross field boundaries; for
                // example FirstName "Ann" and LastName "Lee" give "Ann Lee", which matches the
                // search "ann lee". Column 18 is skipped here because it is read as metadata
                // above.
                var text=string.Join(' ',customer.DisplayName,customer.Phone,customer.Email,customer.FirstName,customer.LastName,customer.Company,customer.SecondaryPhone,customer.Address,customer.City,customer.PostalCode,customer.Country,customer.Notes,r.GetString(16),r.GetString(17),r.GetString(19),r.GetString(20),r.GetString(21),r.GetString(22),r.GetString(23),r.GetString(24),r.GetString(25),r.GetString(26),metadata.Sw,metadata.EcuManufacturer,metadata.EcuFamily,metadata.Hw);
                // The match is a case-insensitive substring test on the trimmed search, and TryAdd
                // keeps a customer's first matching row and ignores the rest.
                if(string.IsNullOrWhiteSpace(search)||text.Contains(search.Trim(),StringComparison.OrdinalIgnoreCase))found.TryAdd(customer.CustomerId,customer);
            }
        }
        return found.Values.ToArray();
    }
    /// <summary>
    /// Returns null when the customer does not exist; otherwise it gathers vehicles, comments and
    /// linked firmware with one command whose $id parameter stays bound for every query.
    /// </summary>
    public async Task<CustomerDetails?> CustomerAsync(Guid id,CancellationToken ct=default){
        using var db=Open();using var q=db.CreateCommand();q.Parameters.AddWithValue("$id",id.ToString());
        q.CommandText="SELECT CustomerId,DisplayName,Phone,Email,CreatedAt,UpdatedAt,FirstName,LastName,Company,SecondaryPhone,Address,City,PostalCode,Country,Notes,Avatar FROM Customers WHERE CustomerId=$id";
        Customer customer;
        // The reader is closed inside this block before the command gets new CommandText.
        using(var r=await q.ExecuteReaderAsync(ct)){if(!await r.ReadAsync(ct))return null;customer=ReadCustomer(r);}
        // Passing the id makes the helper add WHERE CustomerId=$id, which uses the $id parameter
        // already bound above.
        var vehicles=await ReadCustomerVehiclesAsync(q,id,ct);
        // Newest comments come first, and CommentId orders comments that share a timestamp.
        q.CommandText="SELECT CommentId,CustomerId,Body,CreatedAt,EditedAt,Author FROM CustomerComments WHERE CustomerId=$id ORDER BY CreatedAt DESC,CommentId";
        // EditedAt is NULL for comments that were never edited.
        var comments=new List<CustomerComment>();using(var r=await q.ExecuteReaderAsync(ct))while(await r.ReadAsync(ct))comments.Add(new(Guid.Parse(r.GetString(0)),id,r.GetString(2),ParseDate(r.GetString(3)),r.IsDBNull(4)?null:ParseDate(r.GetString(4)),r.GetString(5)));
        q.CommandText="SELECT a.VehicleId,a.ProvenanceId FROM CustomerFirmwareAssociations a JOIN CustomerVehicles v ON v.VehicleId=a.VehicleId WHERE v.CustomerId=$id";
        var associations=new List<(Guid Vehicle,string Provenance)>();using(var r=await q.ExecuteReaderAsync(ct))while(await r.ReadAsync(ct))associations.Add((Guid.Parse(r.GetString(0)),r.GetString(1)));
        // No associations skips the library query; otherwise the distinct provenance ids are
        // passed to ListCoreAsync as its last argument, so a provenance linked to several vehicles
        // is requested once.
        var entries=associations.Count==0?Array.Empty<LibraryEntry>():await ListCoreAsync(string.Empty,null,false,null,ct,null,null,null,associations.Select(x=>x.Provenance).Distinct().ToArray());
        var byProvenance=entries.ToLookup(e=>e.Provenance.ProvenanceId);
        // Each association yields one CustomerFirmware for each entry with its provenance id; a
        // provenance with no returned entry adds nothing.
        var firmware=associations.SelectMany(a=>byProvenance[Guid.Parse(a.Provenance)].Select(e=>new CustomerFirmware(a.Vehicle,e))).ToArray();
        return new CustomerDetails(customer,vehicles,comments,firmware);
    }
    /// <summary>
    /// Lists the vehicles of all customers, because no customer id is passed.
    /// </summary>
    public async Task<IReadOnlyList<CustomerVehicle>> CustomerVehiclesAsync(CancellationToken ct=default){
        using var db=Open();using var command=db.CreateCommand();return await ReadCustomerVehiclesAsync(command,null,ct);
    }
    /// <summary>
    /// With a null customerId there is no filter; otherwise the caller must already have bound $id
    /// on the command. Rows are ordered by Make, Model, then VehicleId.
    /// </summary>
    private static async Task<IReadOnlyList<CustomerVehicle>> ReadCustomerVehiclesAsync(SqliteCommand command,Guid? customerId,CancellationToken ct){
        command.CommandText="SELECT VehicleId,CustomerId,Vin,Registration,Make,Model,Generation,Year,Engine,Note,EngineCode,EcuManufacturer,EcuFamily,Hw,Sw FROM CustomerVehicles"+(customerId==null?string.Empty:" WHERE CustomerId=$id")+" ORDER BY Make,Model,VehicleId";
        var vehicles=new List<CustomerVehicle>();using var r=await command.ExecuteReaderAsync(ct);
        while(await r.ReadAsync(ct))vehicles.Add(new(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),r.GetString(2),r.GetString(3),r.GetString(4),r.GetString(5),r.GetString(6),r.GetString(7),r.GetString(8),r.GetString(9),r.GetString(10),r.GetString(11),r.GetString(12),r.GetString(13),r.GetString(14)));
        return vehicles;
    }
    /// <summary>
    /// A null CustomerId inserts a new customer under a fresh id with CreatedAt and UpdatedAt both
    /// set to the current UTC time in round-trip format; an update leaves CreatedAt as stored.
    /// </summary>
    public async Task<Guid> SaveCustomerAsync(CustomerEdit edit,CancellationToken ct=default){
        var id=edit.CustomerId??Guid.NewGuid();var now=DateTimeOffset.UtcNow.ToString("O");using var db=Open();using var q=db.CreateCommand();
        q.CommandText=edit.CustomerId==null
          ?"INSERT INTO Customers(CustomerId,DisplayName,Phone,Email,CreatedAt,UpdatedAt,FirstName,LastName,Company,SecondaryPhone,Address,City,PostalCode,Country,Notes,Avatar) VALUES($id,$name,$phone,$email,$now,$now,$first,$last,$company,$phone2,$address,$city,$postal,$country,$notes,$avatar)"
          :"UPDATE Customers SET DisplayName=$name,Phone=$phone,Email=$email,UpdatedAt=$now,FirstName=$first,LastName=$last,Company=$company,SecondaryPhone=$phone2,Address=$address,City=$city,PostalCode=$postal,Country=$country,Notes=$notes,Avatar=$avatar WHERE CustomerId=$id";
        // Every parameter is bound for both statements, so the insert and the update share one
        // binding list.
        Add(q,("$id",id.ToString()),("$name",edit.DisplayName),("$phone",edit.Phone),("$email",edit.Email),("$now",now),("$first",edit.FirstName),("$last",edit.LastName),("$company",edit.Company),("$phone2",edit.SecondaryPhone),("$address",edit.Address),("$city",edit.City),("$postal",edit.PostalCode),("$country",edit.Country),("$notes",edit.Notes),("$avatar",edit.Avatar));
        await RequireOne(q,ct);return id;
    }
    /// <summary>
    /// A null VehicleId inserts; an update must also match edit.CustomerId and never sets
    /// CustomerId, so a vehicle stays with its customer and an id from another customer updates no
    /// row.
    /// </summary>
    public async Task<Guid> SaveVehicleAsync(CustomerVehicleEdit edit,CancellationToken ct=default){
        var id=edit.VehicleId??Guid.NewGuid();using var db=Open();using var q=db.CreateCommand();
        q.CommandText=edit.VehicleId==null
          ?"INSERT INTO CustomerVehicles(VehicleId,CustomerId,Vin,Registration,Make,Model,Generation,Year,Engine,Note,EngineCode,EcuManufacturer,EcuFamily,Hw,Sw) VALUES($id,$customer,$vin,$plate,$make,$model,$generation,$year,$engine,$note,$engineCode,$manufacturer,$family,$hw,$sw)"
          :"UPDATE CustomerVehicles SET Vin=$vin,Registration=$plate,Make=$make,Model=$model,Generation=$generation,Year=$year,Engine=$engine,Note=$note,EngineCode=$engineCode,EcuManufacturer=$manufacturer,EcuFamily=$family,Hw=$hw,Sw=$sw WHERE VehicleId=$id AND CustomerId=$customer";
        Add(q,("$id",id.ToString()),("$customer",edit.CustomerId.ToString()),("$vin",edit.Vin),("$plate",edit.Registration),("$make",edit.Make),("$model",edit.Model),("$generation",edit.Generation),("$year",edit.Year),("$engine",edit.Engine),("$note",edit.Note),("$engineCode",edit.EngineCode),("$manufacturer",edit.EcuManufacturer),("$family",edit.EcuFamily),("$hw",edit.Hw),("$sw",edit.Sw));
        await RequireOne(q,ct);return id;
    }
    /// <summary>
    /// An insert stamps CreatedAt and leaves EditedAt NULL; an update changes only Body and
    /// EditedAt, keeps the stored Author, and matches no row when the comment belongs to another
    /// customer.
    /// </summary>
    public async Task<Guid> SaveCommentAsync(Guid customerId,Guid? commentId,string body,string author="",CancellationToken ct=default){
        var id=commentId??Guid.NewGuid();using var db=Open();using var q=db.CreateCommand();
        q.CommandText=commentId==null?"INSERT INTO CustomerComments(CommentId,CustomerId,Body,CreatedAt,EditedAt,Author) VALUES($id,$customer,$body,$now,NULL,$author)":"UPDATE CustomerComments SET Body=$body,EditedAt=$now WHERE CommentId=$id AND CustomerId=$customer";
        Add(q,("$id",id.ToString()),("$customer",customerId.ToString()),("$body",body),("$author",author),("$now",DateTimeOffset.UtcNow.ToString("O")));await RequireOne(q,ct);return id;
    }
    public async Task DeleteCommentAsync(Guid customerId,Guid commentId,CancellationToken ct=default){
        // The customer id is part of the match, so a comment id from a different customer deletes
        // nothing.
        using var db=Open();using var q=db.CreateCommand();q.CommandText="DELETE FROM CustomerComments WHERE CommentId=$id AND CustomerId=$customer";Add(q,("$id",commentId.ToString()),("$customer",customerId.ToString()));await RequireOne(q,ct);
    }
    /// <summary>
    /// Rows are deleted from children to parent: firmware links of the customer's vehicles, then
    /// comments, vehicles and finally the customer.
    /// </summary>
    public async Task DeleteCustomerAsync(Guid customerId,CancellationToken ct=default){
        using var db=Open();using var transaction=db.BeginTransaction();using var q=db.CreateCommand();q.Transaction=transaction;
        q.Parameters.AddWithValue("$customer",customerId.ToString());
        q.CommandText="DELETE FROM CustomerFirmwareAssociations WHERE VehicleId IN (SELECT VehicleId FROM CustomerVehicles WHERE CustomerId=$customer)";await q.ExecuteNonQueryAsync(ct);
        q.CommandText="DELETE FROM CustomerComments WHERE CustomerId=$customer";await q.ExecuteNonQueryAsync(ct);
        q.CommandText="DELETE FROM CustomerVehicles WHERE CustomerId=$customer";await q.ExecuteNonQueryAsync(ct);
        // The child deletes may remove zero rows, but the customer delete must remove exactly one;
        // otherwise the throw leaves the transaction uncommitted, and the earlier deletes roll
        // back with it.
        q.CommandText="DELETE FROM Customers WHERE CustomerId=$customer";if(await q.ExecuteNonQueryAsync(ct)!=1)throw new OperationFailure(ErrorCode.UnknownFirmware);transaction.Commit();
    }
    public async Task DeleteVehicleAsync(Guid customerId,Guid vehicleId,CancellationToken ct=default){
        using var db=Open();using var transaction=db.BeginTransaction();using var q=db.CreateCommand();q.Transaction=transaction;
        Add(q,("$customer",customerId.ToString()),("$vehicle",vehicleId.ToString()));
        // The EXISTS check removes firmware links only when the vehicle belongs to this customer.
        q.CommandText="DELETE FROM CustomerFirmwareAssociations WHERE VehicleId=$vehicle AND EXISTS(SELECT 1 FROM CustomerVehicles WHERE VehicleId=$vehicle AND CustomerId=$customer)";await q.ExecuteNonQueryAsync(ct);
        // If the vehicle row is not removed, the throw rolls back the link deletion above.
        q.CommandText="DELETE FROM CustomerVehicles WHERE VehicleId=$vehicle AND CustomerId=$customer";if(await q.ExecuteNonQueryAsync(ct)!=1)throw new OperationFailure(ErrorCode.UnknownFirmware);transaction.Commit();
    }
    public async Task LinkCustomerFirmwareAsync(Guid customerId,Guid vehicleId,Guid variantId,CancellationToken ct=default){
        using var db=Open();using var q=db.CreateCommand();
        // The INSERT ... SELECT yields a row only if the vehicle belongs to the customer and the
        // variant exists. For an existing pair, the conflict update writes CreatedAt back to
        // itself, which keeps the first link time while SQLite still counts one changed row.
        q.CommandText="INSERT INTO CustomerFirmwareAssociations(VehicleId,ProvenanceId,CreatedAt)\nSELECT v.VehicleId,f.ProvenanceId,$now FROM CustomerVehicles v CROSS JOIN FirmwareVariants f\nWHERE v.VehicleId=$vehicle AND v.CustomerId=$customer AND f.VariantId=$variant\nON CONFLICT(VehicleId,ProvenanceId) DO UPDATE SET CreatedAt=CreatedAt";
        Add(q,("$vehicle",vehicleId.ToString()),("$customer",customerId.ToString()),("$variant",variantId.ToString()),("$now",DateTimeOffset.UtcNow.ToString("O")));await RequireOne(q,ct);
    }
}
