/*
 * Keeps a firmware database in SQLite by merging variants built from local records with imported
 * JSON snapshot rows, minus a table of hidden (hash, logical key) pairs. Export and lookup both
 * concatenate local then imported variants, give each a normalized logical identity, drop hidden
 * pairs and keep one entry per logical key, so a local entry wins over an imported one with the
 * same key. Import writes snapshots in one transaction and clears hidden markers for the pairs it
 * receives. Deletion removes imported rows and adds a hidden marker, so import and deletion
 * reverse each other. Separate members unlink a customer's firmware and map a (hash, key)
 * reference back to a local variant id.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using DORSANOR.Application;
using DORSANOR.Domain;

namespace DORSANOR.Infrastructure;

public sealed partial class SqliteMetadataRepository : IMetadataRepository, IFirmwareDatabaseStore
{
    public async Task UnlinkCustomerFirmwareAsync(Guid customerId, Guid vehicleId, Guid variantId, CancellationToken ct = default)
    {
        using SqliteConnection db=Open(false);
        using var q=db.CreateCommand();
        // A row is removed only if the vehicle belongs to the given customer and the association's
        // provenance is the one the variant points to; an unknown variant makes the subquery NULL,
        // which matches no row.
        q.CommandText="DELETE FROM CustomerFirmwareAssociations\nWHERE VehicleId=$vehicle AND ProvenanceId=(SELECT ProvenanceId FROM FirmwareVariants WHERE VariantId=$variant)\n  AND EXISTS(SELECT 1 FROM CustomerVehicles WHERE VehicleId=$vehicle AND CustomerId=$customer)";
        Add(q,("$vehicle",vehicleId.ToString()),("$customer",customerId.ToString()),("$variant",variantId.ToString()));
        // Zero deleted rows (not linked, wrong customer or unknown variant) is reported as a
        // validation failure rather than silently ignored.
        await RequireOne(q,ct);
    }
    /// <summary>
    /// Column order must match the SELECT that feeds this reader: column 0 is parsed as a Guid,
    /// columns 4 and 5 go through ParseDate, and the other thirteen are read as plain strings.
    /// </summary>
    private static Customer ReadCustomer(SqliteDataReader r)=>new(Guid.Parse(r.GetString(0)),r.GetString(1),r.GetString(2),r.GetString(3),ParseDate(r.GetString(4)),ParseDate(r.GetString(5)),r.GetString(6),r.GetString(7),r.GetString(8),r.GetString(9),r.GetString(10),r.GetString(11),r.GetString(12),r.GetString(13),r.GetString(14),r.GetString(15));
    /// <summary>
    /// Adds each (name, value) pair as a named parameter, so one call can bind several placeholders
    /// such as $vehicle and $customer.
    /// </summary>
    private static void Add(SqliteCommand q,params (string,object)[] values){foreach(var e in values)q.Parameters.AddWithValue(e.Item1,e.Item2);}
    /// <summary>
    /// Fails with a validation error whenever the statement affects any count other than exactly
    /// one row, including zero and more than one.
    /// </summary>
    private static async Task RequireOne(SqliteCommand q,CancellationToken ct){if(await q.ExecuteNonQueryAsync(ct)!=1)throw new OperationFailure(ErrorCode.Validation);}
    public async Task<IReadOnlyList<FirmwareDatabaseVariant>> ExportAllAsync(CancellationToken ct = default)
    {
        using SqliteConnection connection = Open(false);
        IReadOnlyList<FirmwareDatabaseVariant> local = await ReadLocalFirmwareDatabaseVariantsAsync(connection, ct);
        // A null hash filter reads every imported row and every hidden marker rather than one
        // hash's.
        IReadOnlyList<FirmwareDatabaseVariant> imported = await ReadImportedFirmwareDatabaseVariantsAsync(connection, null, ct);
        HashSet<(string Sha256, string Key)> hidden = await ReadHiddenVariantKeysAsync(connection, null, ct);
        // Local variants come first in the concatenation, so when GroupBy keeps the first item of
        // a logical key, the local entry is the one returned.
        return local.Concat(imported)
            .Select(WithLogicalIdentity)
            .Where(x => !hidden.Contains((x.Sha256, FirmwareDatabaseIdentity.LogicalVariantKey(x))))
            .GroupBy(FirmwareDatabaseIdentity.LogicalVariantKey, StringComparer.Ordinal)
            .Select(x => x.First())
            .OrderBy(x => x.Sha256, StringComparer.Ordinal)
            .ThenBy(FirmwareDatabaseIdentity.LogicalVariantKey, StringComparer.Ordinal)
            .ToArray();
    }

    public async Task<IReadOnlyList<FirmwareDatabaseVariant>> FindAsync(string sha256, CancellationToken ct = default)
    {
        // Hashes are trimmed and upper-cased before validation, so a lower-case or padded input
        // finds the same rows.
        string normalizedHash = sha256.Trim().ToUpperInvariant();
        if(!ValidSha(normalizedHash))throw new OperationFailure(ErrorCode.Validation);
        using SqliteConnection connection = Open(false);
        // Local variants are filtered by hash in memory, while imported rows and hidden markers
        // are filtered by the query through the hash argument.
        IEnumerable<FirmwareDatabaseVariant> local = (await ReadLocalFirmwareDatabaseVariantsAsync(connection, ct))
            .Where(x => x.Sha256 == normalizedHash);
        IReadOnlyList<FirmwareDatabaseVariant> imported = await ReadImportedFirmwareDatabaseVariantsAsync(connection, normalizedHash, ct);
        HashSet<(string Sha256, string Key)> hidden = await ReadHiddenVariantKeysAsync(connection, normalizedHash, ct);
        // Same merge and de-duplication as ExportAllAsync, but the result keeps group order
        // instead of being sorted.
        return local.Concat(imported)
            .Select(WithLogicalIdentity)
            .Where(x => !hidden.Contains((x.Sha256, FirmwareDatabaseIdentity.LogicalVariantKey(x))))
            .GroupBy(FirmwareDatabaseIdentity.LogicalVariantKey, StringComparer.Ordinal)
            .Select(x => x.First())
            .ToArray();
    }

    public async Task<FirmwareDatabaseImportResult> ImportAsync(IReadOnlyList<FirmwareDatabaseVariant> variants, CancellationToken ct = default)
    {
        using SqliteConnection connection = Open(false);
        IReadOnlyList<FirmwareDatabaseVariant> local = await ReadLocalFirmwareDatabaseVariantsAsync(connection, ct);
        // Local variants are matched on both the current logical key and the legacy key, so
        // incoming data written under the older key scheme is still recognized as already present.
        HashSet<string> localKeys = local.Select(FirmwareDatabaseIdentity.LogicalVariantKey).ToHashSet(StringComparer.Ordinal);
        HashSet<string> localLegacyKeys = local.Select(FirmwareDatabaseIdentity.LegacyLogicalVariantKey).ToHashSet(StringComparer.Ordinal);
        // Keyed by each row's stored VariantKey, which is either a current logical key or, for
        // older rows, a legacy key.
        Dictionary<string, FirmwareDatabaseVariant> imported = (await ReadImportedFirmwareDatabaseRowsAsync(connection, null, ct))
            .ToDictionary(x => x.Key, x => x.Variant, StringComparer.Ordinal);
        using SqliteTransaction transaction = connection.BeginTransaction();
        int added = 0;
        int existing = 0;
        int updated = 0;
        foreach(FirmwareDatabaseVariant source in variants)
        {
            ct.ThrowIfCancellationRequested();
            // Checked on the raw input before WithLogicalIdentity replaces LogicalVariantId,
            // because the legacy-key match below applies only to inputs that carried no valid
            // identity.
            bool hasExplicitLogicalIdentity = FirmwareDatabaseIdentity.IsIdentity(source.LogicalVariantId.Trim().ToUpperInvariant());
            FirmwareDatabaseVariant variant = WithLogicalIdentity(source);
            ValidateFirmwareDatabaseVariant(variant);
            string logicalKey = FirmwareDatabaseIdentity.LogicalVariantKey(variant);
            string legacyKey = FirmwareDatabaseIdentity.LegacyLogicalVariantKey(variant);
            // The hidden marker is cleared even when the variant is then counted as existing, so
            // re-importing a deleted variant makes it visible again.
            using(SqliteCommand unhide=connection.CreateCommand())
            {
                unhide.Transaction=transaction;
                unhide.CommandText="DELETE FROM FirmwareDatabaseHiddenVariants WHERE Sha256=$sha AND LogicalVariantId=$key";
                unhide.Parameters.AddWithValue("$sha",variant.Sha256);
                unhide.Parameters.AddWithValue("$key",logicalKey);
                await unhide.ExecuteNonQueryAsync(ct);
            }
            // Variants that local records already cover are never stored as imported rows.
            if(localKeys.Contains(logicalKey) || (!hasExplicitLogicalIdentity && localLegacyKeys.Contains(legacyKey)))
            {
                existing++;
                continue;
                }
            if(imported.TryGetValue(logicalKey,out FirmwareDatabaseVariant? oldVariant))
            {
                // Equal VariantKey values mean the content is unchanged, so the row is left alone;
                // otherwise its hash and snapshot are overwritten.
                if(FirmwareDatabaseIdentity.VariantKey(oldVariant)==FirmwareDatabaseIdentity.VariantKey(variant))
                {
                    existing++;
                    continue;
                }
                using(SqliteCommand update=connection.CreateCommand())
                {
                    update.Transaction=transaction;
                    update.CommandText="UPDATE FirmwareDatabaseVariants SET Sha256=$sha,SnapshotJson=$json,ImportedAt=$at WHERE VariantKey=$key";
                    update.Parameters.AddWithValue("$key",logicalKey);
                    update.Parameters.AddWithValue("$sha",variant.Sha256);
                    update.Parameters.AddWithValue("$json",JsonSerializer.Serialize(variant,FirmwareDatabaseJson));
                    update.Parameters.AddWithValue("$at",DateTimeOffset.UtcNow.ToString("O"));
                    await update.ExecuteNonQueryAsync(ct);
                }
                // Updating the in-memory map makes later items in the same batch see this write;
                // for example, a batch holding one variant twice inserts it once (added 1) and
                // counts the second copy as existing (existing 1).
                imported[logicalKey]=variant;
                updated++;
                continue;
            }
            // Finds an imported row still stored under its own legacy key with the same legacy key
            // as the incoming variant, so that row can be moved to the new logical key instead of
            // being duplicated.
            KeyValuePair<string,FirmwareDatabaseVariant> legacyCurrent=imported.FirstOrDefault(x=>x.Key==FirmwareDatabaseIdentity.LegacyLogicalVariantKey(x.Value) &&
                FirmwareDatabaseIdentity.LegacyLogicalVariantKey(x.Value)==legacyKey);
            // FirstOrDefault on a dictionary returns a default pair with a null key when nothing
            // matches, which this check treats as no legacy row.
            if(!string.IsNullOrEmpty(legacyCurrent.Key))
            {
                using(SqliteCommand rekey=connection.CreateCommand())
                {
                    rekey.Transaction=transaction;
                    rekey.CommandText="UPDATE FirmwareDatabaseVariants SET VariantKey=$newKey,Sha256=$sha,SnapshotJson=$json,ImportedAt=$at WHERE VariantKey=$oldKey";
                    rekey.Parameters.AddWithValue("$newKey",logicalKey);
                    rekey.Parameters.AddWithValue("$oldKey",legacyCurrent.Key);
                    rekey.Parameters.AddWithValue("$sha",variant.Sha256);
                    rekey.Parameters.AddWithValue("$json",JsonSerializer.Serialize(variant,FirmwareDatabaseJson));
                    rekey.Parameters.AddWithValue("$at",DateTimeOffset.UtcNow.ToString("O"));
                    await rekey.ExecuteNonQueryAsync(ct);
                }
                // The old key is removed before the new one is set so that later lookups in this
                // batch cannot match the rekeyed row under its legacy key.
                imported.Remove(legacyCurrent.Key);
                imported[logicalKey]=variant;
                updated++;
                continue;
            }
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO FirmwareDatabaseVariants(VariantKey,Sha256,SnapshotJson,ImportedAt) VALUES($key,$sha,$json,$at)";
            command.Parameters.AddWithValue("$key", logicalKey);
            command.Parameters.AddWithValue("$sha", variant.Sha256);
            command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(variant, FirmwareDatabaseJson));
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            await command.ExecuteNonQueryAsync(ct);
            imported.Add(logicalKey, variant);
            added++;
        }
        transaction.Commit();
        return new FirmwareDatabaseImportResult(added, existing, updated);
    }

    public async Task<bool> DeleteVariantAsync(FirmwareDatabaseReference reference, CancellationToken ct = default)
    {
        string sha = reference.Sha256.Trim().ToUpperInvariant();
        string key = reference.VariantKey.Trim().ToUpperInvariant();
        if(!ValidSha(sha) || !FirmwareDatabaseIdentity.IsIdentity(key))throw new OperationFailure(ErrorCode.Validation);
        using SqliteConnection connection = Open(false);
        IReadOnlyList<FirmwareDatabaseVariant> local = await ReadLocalFirmwareDatabaseVariantsAsync(connection, ct);
        // Local variants cannot be deleted from their source tables; they can only be hidden, so
        // their presence alone is enough to justify a marker.
        bool localExists = local.Any(x => x.Sha256 == sha && FirmwareDatabaseIdentity.LogicalVariantKey(x) == key);
        using SqliteTransaction transaction = connection.BeginTransaction();
        using SqliteCommand delete = connection.CreateCommand();
        delete.Transaction = transaction;
        delete.CommandText = "DELETE FROM FirmwareDatabaseVariants WHERE Sha256=$sha AND VariantKey=$key";
        delete.Parameters.AddWithValue("$sha", sha);
        delete.Parameters.AddWithValue("$key", key);
        bool imported = await delete.ExecuteNonQueryAsync(ct) > 0;
        // Returns false and writes nothing when the reference matches neither a local variant nor
        // an imported row.
        if(!localExists && !imported)
        {
            transaction.Rollback();
            return false;
        }
        using SqliteCommand hide = connection.CreateCommand();
        hide.Transaction = transaction;
        // INSERT OR REPLACE lets a second delete of the same pair refresh HiddenAt instead of
        // failing.
        hide.CommandText = "INSERT OR REPLACE INTO FirmwareDatabaseHiddenVariants(Sha256,LogicalVariantId,HiddenAt) VALUES($sha,$key,$at)";
        hide.Parameters.AddWithValue("$sha", sha);
        hide.Parameters.AddWithValue("$key", key);
        hide.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        await hide.ExecuteNonQueryAsync(ct);
        transaction.Commit();
        return true;
    }

    public async Task<Guid?> ResolveActiveVariantAsync(FirmwareDatabaseReference reference, CancellationToken ct = default)
    {
        string sha = reference.Sha256.Trim().ToUpperInvariant();
        string key = reference.VariantKey.Trim().ToUpperInvariant();
        // Unlike deletion, an invalid reference is reported as no match (null) instead of an
        // exception.
        if(!ValidSha(sha) || !FirmwareDatabaseIdentity.IsIdentity(key))return null;
        using SqliteConnection connection = Open(false);
        using(SqliteCommand command = connection.CreateCommand())
        {
            // The exact match requires the binary's hash, the stored local identity and that the
            // variant is not archived.
            command.CommandText="SELECT v.VariantId FROM FirmwareVariants v\nJOIN BinaryObjects b ON b.BinaryId=v.BinaryId\nJOIN FirmwareDatabaseLocalIdentities i ON i.VariantId=v.VariantId\nWHERE b.Sha256=$sha AND i.LogicalVariantId=$key\n  AND NOT EXISTS(SELECT 1 FROM ArchivedFirmwareVariants a WHERE a.VariantId=v.VariantId)\nLIMIT 1";
            command.Parameters.AddWithValue("$sha",sha);
            command.Parameters.AddWithValue("$key",key);
            if(await command.ExecuteScalarAsync(ct) is string localHit)return Guid.Parse(localHit);
        }
        FirmwareDatabaseVariant[] localByHash=(await ReadLocalFirmwareDatabaseVariantsAsync(connection,ct)).Where(x=>x.Sha256==sha).ToArray();
        // Fallback for keys that do not equal a stored local identity: a unique match on the core
        // key is accepted.
        FirmwareDatabaseVariant[] coreMatches=localByHash.Where(x=>FirmwareDatabaseIdentity.CoreVariantKey(x)==key).ToArray();
        if(coreMatches.Length==1)return LocalVariantId(connection,coreMatches[0].LogicalVariantId);
        // If only one local variant has this hash, it is returned even when the key matched
        // nothing; two or more with no single core match give null.
        if(localByHash.Length==1)return LocalVariantId(connection,localByHash[0].LogicalVariantId);
        return null;
    }

    private static Guid? LocalVariantId(SqliteConnection connection, string logicalId)
    {
        using SqliteCommand command=connection.CreateCommand();
        command.CommandText="SELECT VariantId FROM FirmwareDatabaseLocalIdentities WHERE LogicalVariantId=$id LIMIT 1";
        command.Parameters.AddWithValue("$id",logicalId);
        // Runs synchronously on the caller's open connection and returns null when no identity row
        // matches.
        return command.ExecuteScalar() is string value?Guid.Parse(value):null;
    }

    private static FirmwareDatabaseVariant WithLogicalIdentity(FirmwareDatabaseVariant value)
    {
        // The variant is normalized first and its LogicalVariantId is then recomputed from the
        // normalized value, so any identity the caller supplied is replaced and every comparison
        // in this class uses the same key.
        FirmwareDatabaseVariant normalized=FirmwareDatabaseIdentity.Normalize(value);
        return normalized with{LogicalVariantId=FirmwareDatabaseIdentity.LogicalVariantKey(normalized)};
    }
}
