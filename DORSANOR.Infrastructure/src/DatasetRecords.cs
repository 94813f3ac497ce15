/*
 * Turns a sync dataset into per-type maps of entity id to JSON, and uses those maps to build
 * encrypted change lists, to apply incoming changes, and to compare datasets. Diff, HasChanges,
 * EntityValue and Apply all go through Map, so one set of type names and id formats is shared by
 * outgoing and incoming changes. RecipientScopes works out which device ids each entity reaches
 * through the variants and source artifacts that refer to it. Diff sends those scopes with each
 * change. Normalize drops records whose references point at missing records, and Encrypt and
 * Decrypt agree on a single layout for the AES-GCM payload.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DORSANOR.Domain;
using DORSANOR.Sync;

namespace DORSANOR.Infrastructure;

internal static class DatasetRecords
{
    /// <summary>
    /// Map and Values share these web-default options, so the JSON that Diff compares is produced
    /// the same way each time and Apply can read it back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Builds a dataset at revision 0, stamped with the Unix epoch, with the ten positional
    /// collections empty.
    /// </summary>
    public static SyncDataset Empty(string device) => new(device, 0,
        DateTimeOffset.UnixEpoch, [], [], [], [], [], [], [], [], [], []);

    /// <summary>
    /// Every call returns the same fixed set of type keys, which lets Diff and HasChanges index
    /// before[type] for each type in after. ToDictionary throws if two records in one collection
    /// produce the same id. AccountSettings becomes a one-row map under "account", or an empty map
    /// when it is null.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> Map(SyncDataset d) => new()
    {
        ["Binary"] = d.Binaries.ToDictionary(x => x.BinaryId.ToString("N"), x => JsonSerializer.Serialize(x, Json)),
        ["Provenance"] = d.Provenance.ToDictionary(x => x.ProvenanceId.ToString("N"), x => JsonSerializer.Serialize(x, Json)),
        ["Firmware"] = d.Firmware.ToDictionary(x => x.FirmwareId.ToString("N"), x => JsonSerializer.Serialize(x, Json)),
        ["Variant"] = d.Variants.ToDictionary(x => x.VariantId.ToString("N"), x => JsonSerializer.Serialize(x, Json)),
        ["Solution"] = d.Solutions.ToDictionary(x => x.SolutionId.ToString("N"), x => JsonSerializer.Serialize(x, Json)),
        ["Relationship"] = d.Relationships.ToDictionary(x => x.RelationshipId.ToString("N"), x => JsonSerializer.Serialize(x, Json)),
        ["Customer"] = d.Customers.ToDictionary(x => x.CustomerId.ToString("N"), x => JsonSerializer.Serialize(x, Json)),
        ["Vehicle"] = d.Vehicles.ToDictionary(x => x.VehicleId.ToString("N"), x => JsonSerializer.Serialize(x, Json)),
        ["Comment"] = d.Comments.ToDictionary(x => x.CommentId.ToString("N"), x => JsonSerializer.Serialize(x, Json)),
        ["Association"] = d.Associations.ToDictionary(x => $"{x.VehicleId:N}:{x.ProvenanceId:N}", x => JsonSerializer.Serialize(x, Json)),
        ["BundleFile"] = d.BundleFiles.ToDictionary(x => x.ComponentId.ToString("N"), x => JsonSerializer.Serialize(x, Json)),
        ["RelationshipAnnotation"] = d.RelationshipAnnotations.ToDictionary(x => x.RelationshipId.ToString("N"), x => JsonSerializer.Serialize(x, Json)),
        ["LibraryLogo"] = d.LibraryLogos.ToDictionary(LibraryLogoEntityId, x => JsonSerializer.Serialize(x, Json)),
        ["FirmwareDatabaseHiddenVariant"] = d.FirmwareDatabaseHiddenVariants.ToDictionary(HiddenVariantEntityId, x => JsonSerializer.Serialize(x, Json)),
        ["SourceArtifact"] = d.SourceArtifacts.ToDictionary(x => x.SourceArtifactId.ToString("N"), x => JsonSerializer.Serialize(x, Json)),
        ["SourceArtifactSolution"] = d.SourceArtifactSolutions.ToDictionary(x => x.SolutionId.ToString("N"), x => JsonSerializer.Serialize(x, Json)),
        ["SourceArtifactEvidence"] = d.SourceArtifactEvidence.ToDictionary(x => x.EvidenceId.ToString("N"), x => JsonSerializer.Serialize(x, Json)),
        ["SourceFirmwareRelation"] = d.SourceFirmwareRelations.ToDictionary(x => x.RelationId.ToString("N"), x => JsonSerializer.Serialize(x, Json)),
        ["GeneratedSolutionLineage"] = d.GeneratedSolutionLineage.ToDictionary(x => x.LineageId.ToString("N"), x => JsonSerializer.Serialize(x, Json)),
        ["AccountSettings"] = d.AccountSettings is null
            ? [] : new() { ["account"] = JsonSerializer.Serialize(d.AccountSettings, Json) }
    };

    /// <summary>
    /// Emits one queued change per entity whose JSON or recipient scope differs between the two
    /// datasets. Every change carries the same version. A missing new value gives a "delete" with
    /// empty ciphertext, and anything else gives an "upsert" of the freshly encrypted JSON.
    /// </summary>
    public static IReadOnlyList<ServerQueuedChange> Diff(
        SyncDataset baseline, SyncDataset current, long version, byte[] key)
    {
        var before = Map(baseline);
        var after = Map(current);
        var beforeScopes = RecipientScopes(baseline);
        var afterScopes = RecipientScopes(current);
        var changes = new List<ServerQueuedChange>();
        // The union of ids covers additions, removals and edits within each type.
        foreach (var type in after.Keys)
            foreach (var id in before[type].Keys.Union(after[type].Keys, StringComparer.Ordinal))
            {
                // TryGetValue leaves the value null when the id is absent, so a null on one side
                // marks an added or removed entity.
                before[type].TryGetValue(id, out var oldValue);
                after[type].TryGetValue(id, out var newValue);
                var entity = new SyncEntityKey(type, id);
                beforeScopes.TryGetValue(entity, out var oldScope);
                afterScopes.TryGetValue(entity, out var newScope);
                // Plaintext JSON is compared here rather than ciphertext, because Encrypt uses a
                // random nonce and would never produce a match.
                if (oldValue == newValue && SameScope(oldScope, newScope)) continue;
                // Recipients present in the old scope but absent from the new one. For example,
                // old ["a","b"] with new ["b"] and unchanged JSON still yields an upsert whose
                // revoked list is ["a"].
                var revokedRecipients = oldScope is null
                    ? []
                    : oldScope.Except(newScope ?? [], StringComparer.Ordinal).ToArray();
                // True when the entity used to exist with a null scope and is now either deleted
                // or given an explicit scope.
                var revokeUnlisted = oldValue is not null && oldScope is null && (newValue is null || newScope is not null);
                changes.Add(new(Guid.NewGuid().ToString("N"), type, id,
                    newValue is null ? "delete" : "upsert", version,
                    newValue is null ? "" : Encrypt(newValue, key),
                    newScope, revokedRecipients, revokeUnlisted));
            }
        return changes;
    }

    /// <summary>
    /// The ordinal sequence comparison is order-sensitive. It works because Include stores each
    /// list sorted and de-duplicated, and two nulls count as equal.
    /// </summary>
    private static bool SameScope(IReadOnlyList<string>? left, IReadOnlyList<string>? right) =>
        left is null ? right is null : right is not null && left.SequenceEqual(right, StringComparer.Ordinal);

    /// <summary>
    /// GetValueOrDefault returns null both for an unknown binary and for a binary whose scope is
    /// null.
    /// </summary>
    internal static IReadOnlyList<string>? RecipientsForBinary(SyncDataset dataset, Guid binaryId)
        => RecipientScopes(dataset).GetValueOrDefault(new("Binary", binaryId.ToString("N")));

    internal static (bool Owned, IReadOnlyList<string>? Recipients) RecipientsForOwnedBinary(
        SyncDataset dataset, Guid binaryId, string ownerDeviceId)
    {
        // Collects recipient lists from this owner's variants and source artifacts that use the
        // binary, plus bundle files of the binary whose owning variant belongs to this owner.
        var owners = dataset.Variants
            .Where(x => x.BinaryId == binaryId && string.Equals(x.SyncOwnerDeviceId, ownerDeviceId, StringComparison.Ordinal))
            .Select(x => x.SyncRecipientDeviceIds)
            .Concat(dataset.SourceArtifacts
                .Where(x => x.BinaryId == binaryId && string.Equals(x.SyncOwnerDeviceId, ownerDeviceId, StringComparison.Ordinal))
                .Select(x => x.SyncRecipientDeviceIds))
            .Concat(dataset.BundleFiles
                .Where(file => file.BinaryId == binaryId && dataset.Variants.Any(variant => variant.VariantId == file.OwnerVariantId
                    && string.Equals(variant.SyncOwnerDeviceId, ownerDeviceId, StringComparison.Ordinal)))
                .Select(file => dataset.Variants.First(variant => variant.VariantId == file.OwnerVariantId).SyncRecipientDeviceIds))
            .ToArray();
        // No matching variant, artifact or bundle file means the owner does not hold the binary.
        if (owners.Length == 0) return (false, []);
        // A single null recipient list makes the whole result null, mirroring how Include merges
        // scopes.
        if (owners.Any(x => x is null)) return (true, null);
        // The non-null lists are merged with blank ids dropped, then de-duplicated and sorted
        // ordinally.
        return (true, owners.SelectMany(x => x!)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToArray());
    }

    /// <summary>
    /// Every variant and source artifact pushes its recipient list onto each entity it touches.
    /// When an entity is reached from several owners, Include merges their lists.
    /// </summary>
    private static Dictionary<SyncEntityKey, string[]?> RecipientScopes(SyncDataset dataset)
    {
        var result = new Dictionary<SyncEntityKey, string[]?>();
        foreach (var variant in dataset.Variants)
        {
            var recipients = variant.SyncRecipientDeviceIds;
            // This local function captures the current variant's recipients, so each Add below
            // scopes the entity to that variant.
            void Add(string type, string id) => Include(result, type, id, recipients);
            Add("Variant", variant.VariantId.ToString("N"));
            Add("Firmware", variant.FirmwareId.ToString("N"));
            Add("Binary", variant.BinaryId.ToString("N"));
            Add("Provenance", variant.ProvenanceId.ToString("N"));
            // The inner Where clauses rescan the full collections for each variant, so the cost
            // grows with variants times rows.
            foreach (var solution in dataset.Solutions.Where(x => x.VariantId == variant.VariantId)) Add("Solution", solution.SolutionId.ToString("N"));
            // A bundle file also scopes the binary and provenance it points at, not only its own
            // row.
            foreach (var file in dataset.BundleFiles.Where(x => x.OwnerVariantId == variant.VariantId))
            {
                Add("BundleFile", file.ComponentId.ToString("N"));
                Add("Binary", file.BinaryId.ToString("N"));
                Add("Provenance", file.ProvenanceId.ToString("N"));
            }
            // Associations are keyed "vehicle:provenance" to match the composite id that Map uses.
            foreach (var association in dataset.Associations.Where(x => x.ProvenanceId == variant.ProvenanceId))
                Include(result, "Association", $"{association.VehicleId:N}:{association.ProvenanceId:N}", recipients);
            foreach (var relationship in dataset.Relationships.Where(x => x.FromVariantId == variant.VariantId || x.ToVariantId == variant.VariantId))
            {
                Add("Relationship", relationship.RelationshipId.ToString("N"));
                // An annotation shares its relationship's id, so it gets the same scope.
                Add("RelationshipAnnotation", relationship.RelationshipId.ToString("N"));
            }
            foreach (var relation in dataset.SourceFirmwareRelations.Where(x => x.FirmwareVariantId == variant.VariantId))
                Add("SourceFirmwareRelation", relation.RelationId.ToString("N"));
            foreach (var lineage in dataset.GeneratedSolutionLineage.Where(x => x.OutputVariantId == variant.VariantId || x.TargetVariantId == variant.VariantId))
                Add("GeneratedSolutionLineage", lineage.LineageId.ToString("N"));
        }
        // Source artifacts scope their own dependents. Binaries, provenance and relations they
        // share with variants have their lists merged.
        foreach (var artifact in dataset.SourceArtifacts)
        {
            var recipients = artifact.SyncRecipientDeviceIds;
            void Add(string type, string id) => Include(result, type, id, recipients);
            Add("SourceArtifact", artifact.SourceArtifactId.ToString("N"));
            Add("Binary", artifact.BinaryId.ToString("N"));
            Add("Provenance", artifact.ProvenanceId.ToString("N"));
            foreach (var link in dataset.SourceArtifactSolutions.Where(x => x.SourceArtifactId == artifact.SourceArtifactId)) Add("SourceArtifactSolution", link.SolutionId.ToString("N"));
            foreach (var evidence in dataset.SourceArtifactEvidence.Where(x => x.SourceArtifactId == artifact.SourceArtifactId)) Add("SourceArtifactEvidence", evidence.EvidenceId.ToString("N"));
            foreach (var relation in dataset.SourceFirmwareRelations.Where(x => x.SourceArtifactId == artifact.SourceArtifactId)) Add("SourceFirmwareRelation", relation.RelationId.ToString("N"));
            foreach (var lineage in dataset.GeneratedSolutionLineage.Where(x => x.SourceArtifactId == artifact.SourceArtifactId)) Add("GeneratedSolutionLineage", lineage.LineageId.ToString("N"));
        }
        // Entities that no variant or artifact reaches get a null scope. TryAdd leaves the scopes
        // already computed untouched.
        foreach (var (type, rows) in Map(dataset)) foreach (var id in rows.Keys) result.TryAdd(new SyncEntityKey(type, id), null);
        return result;
    }

    /// <summary>
    /// Merges one owner's recipient list into the entity's scope. Null on either side makes the
    /// result null. Otherwise the lists are unioned with blanks removed and then sorted, for
    /// example ["b"] plus ["a"," ","b"] gives ["a","b"].
    /// </summary>
    private static void Include(Dictionary<SyncEntityKey, string[]?> target, string type, string id, string[]? recipients)
    {
        var key = new SyncEntityKey(type, id);
        if (target.TryGetValue(key, out var existing))
        {
            if (existing is null || recipients is null) target[key] = null;
            else target[key] = existing.Concat(recipients.Where(x => !string.IsNullOrWhiteSpace(x))).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        }
        else target[key] = recipients?.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray();
    }

    public static bool HasChanges(SyncDataset baseline, SyncDataset current)
    {
        var before = Map(baseline);
        var after = Map(current);
        // Equal counts plus every old key being present with the same JSON means the two maps hold
        // identical entries. Unlike Diff, this compares values only and ignores recipient scopes.
        return after.Keys.Any(type =>
            before[type].Count != after[type].Count ||
            before[type].Any(item => !after[type].TryGetValue(item.Key, out var value) || value != item.Value));
    }

    /// <summary>
    /// Filters each collection down to rows whose references resolve, cascading in dependency
    /// order. For example, provenance whose binary is missing is dropped, which drops the variants
    /// that use it, then those variants' solutions, relationships and bundle files.
    /// </summary>
    public static SyncDataset Normalize(SyncDataset value)
    {
        var binaryIds = value.Binaries.Select(x => x.BinaryId).ToHashSet();
        var provenance = value.Provenance.Where(x => binaryIds.Contains(x.BinaryId)).ToArray();
        var provenanceIds = provenance.Select(x => x.ProvenanceId).ToHashSet();
        // Binaries, firmware and customers act as roots and are not filtered themselves.
        var firmwareIds = value.Firmware.Select(x => x.FirmwareId).ToHashSet();
        var variants = value.Variants
            .Where(x => firmwareIds.Contains(x.FirmwareId) && binaryIds.Contains(x.BinaryId) && provenanceIds.Contains(x.ProvenanceId))
            .ToArray();
        var variantIds = variants.Select(x => x.VariantId).ToHashSet();
        // A relationship survives only if both of its endpoints are kept variants.
        var relationships = value.Relationships.Where(x => variantIds.Contains(x.FromVariantId) && variantIds.Contains(x.ToVariantId)).ToArray();
        var relationshipIds = relationships.Select(x => x.RelationshipId).ToHashSet();
        var customerIds = value.Customers.Select(x => x.CustomerId).ToHashSet();
        var vehicles = value.Vehicles.Where(x => customerIds.Contains(x.CustomerId)).ToArray();
        var vehicleIds = vehicles.Select(x => x.VehicleId).ToHashSet();
        var sourceArtifacts = value.SourceArtifacts
            .Where(x => binaryIds.Contains(x.BinaryId) && provenanceIds.Contains(x.ProvenanceId))
            .ToArray();
        var sourceIds = sourceArtifacts.Select(x => x.SourceArtifactId).ToHashSet();
        // The id sets below are built from the already filtered arrays, so removals propagate to
        // every later step.
        var sourceSolutions = value.SourceArtifactSolutions.Where(x => sourceIds.Contains(x.SourceArtifactId)).ToArray();
        var sourceSolutionIds = sourceSolutions.Select(x => x.SolutionId).ToHashSet();
        // Logos, hidden-variant markers and account settings are carried over unchanged by the
        // with expression.
        return value with
        {
            Provenance = provenance,
            Variants = variants,
            Solutions = value.Solutions.Where(x => variantIds.Contains(x.VariantId)).ToArray(),
            Relationships = relationships,
            Vehicles = vehicles,
            Comments = value.Comments.Where(x => customerIds.Contains(x.CustomerId)).ToArray(),
            Associations = value.Associations.Where(x => vehicleIds.Contains(x.VehicleId) && provenanceIds.Contains(x.ProvenanceId)).ToArray(),
            BundleFiles = value.BundleFiles.Where(x => variantIds.Contains(x.OwnerVariantId) && binaryIds.Contains(x.BinaryId)
                && provenanceIds.Contains(x.ProvenanceId)).ToArray(),
            RelationshipAnnotations = value.RelationshipAnnotations.Where(x => relationshipIds.Contains(x.RelationshipId)).ToArray(),
            SourceArtifacts = sourceArtifacts,
            SourceArtifactSolutions = sourceSolutions,
            SourceArtifactEvidence = value.SourceArtifactEvidence.Where(x => sourceIds.Contains(x.SourceArtifactId)
                && (!x.SolutionId.HasValue || sourceSolutionIds.Contains(x.SolutionId.Value))).ToArray(),
            SourceFirmwareRelations = value.SourceFirmwareRelations.Where(x => sourceIds.Contains(x.SourceArtifactId)
                && sourceSolutionIds.Contains(x.SourceSolutionId) && variantIds.Contains(x.FirmwareVariantId)).ToArray(),
            GeneratedSolutionLineage = value.GeneratedSolutionLineage.Where(x => sourceIds.Contains(x.SourceArtifactId)
                && sourceSolutionIds.Contains(x.SourceSolutionId) && variantIds.Contains(x.OutputVariantId)
                && (!x.TargetVariantId.HasValue || variantIds.Contains(x.TargetVariantId.Value))).ToArray()
        };
    }

    /// <summary>
    /// Builds the full map just to look up a single entry, and returns null for an unknown type or
    /// id.
    /// </summary>
    internal static string? EntityValue(SyncDataset dataset, string entityType, string entityId) =>
        Map(dataset).TryGetValue(entityType, out var rows) && rows.TryGetValue(entityId, out var value)
            ? value
            : null;

    /// <summary>
    /// Replays server changes over the baseline's JSON map in enumeration order, so a later change
    /// to the same id wins. The result is then rebuilt as typed records.
    /// </summary>
    public static SyncDataset Apply(
        SyncDataset baseline, IEnumerable<ServerChange> changes, byte[] key)
    {
        var map = Map(baseline);
        var version = baseline.BaseRevision;
        foreach (var change in changes)
        {
            // The revision becomes the highest version seen. long.Parse throws on a non-numeric
            // version.
            version = Math.Max(version, long.Parse(change.Version, System.Globalization.CultureInfo.InvariantCulture));
            // Changes of an unknown type are skipped, but their version has already counted
            // towards the revision.
            if (!map.TryGetValue(change.EntityType, out var rows)) continue;
            // Deleting an id that is not present does nothing. Any operation other than "delete"
            // is treated as an upsert.
            if (change.Operation == "delete") rows.Remove(change.EntityId);
            else rows[change.EntityId] = Decrypt(change.Ciphertext, key);
        }
        // The sync timestamp is taken from the local clock at the moment of apply.
        return new SyncDataset(baseline.DeviceId, version, DateTimeOffset.UtcNow,
            Values<SyncBinaryDescriptor>(map, "Binary"), Values<ProvenanceRecord>(map, "Provenance"),
            Values<FirmwareRecord>(map, "Firmware"), Values<SyncVariant>(map, "Variant"),
            Values<SolutionVariant>(map, "Solution"), Values<FirmwareRelationship>(map, "Relationship"),
            Values<Customer>(map, "Customer"), Values<CustomerVehicle>(map, "Vehicle"),
            Values<CustomerComment>(map, "Comment"), Values<SyncAssociation>(map, "Association"))
        {
            BundleFiles = Values<FirmwareBundleFile>(map, "BundleFile"),
            RelationshipAnnotations = Values<SyncRelationshipAnnotation>(map, "RelationshipAnnotation"),
            LibraryLogos = Values<SyncLibraryLogo>(map, "LibraryLogo"),
            FirmwareDatabaseHiddenVariants = Values<SyncFirmwareDatabaseHiddenVariant>(map, "FirmwareDatabaseHiddenVariant"),
            SourceArtifacts = Values<SourceArtifact>(map, "SourceArtifact"),
            SourceArtifactSolutions = Values<SourceArtifactSolution>(map, "SourceArtifactSolution"),
            SourceArtifactEvidence = Values<SourceArtifactEvidence>(map, "SourceArtifactEvidence"),
            SourceFirmwareRelations = Values<SourceFirmwareRelation>(map, "SourceFirmwareRelation"),
            GeneratedSolutionLineage = Values<GeneratedSolutionLineage>(map, "GeneratedSolutionLineage"),
            AccountSettings = Values<SyncAccountSettings>(map, "AccountSettings").SingleOrDefault()
        };
    }

    /// <summary>
    /// Each stored JSON string is deserialized back into T. The null-forgiving operator assumes
    /// every row deserializes to an object.
    /// </summary>
    private static IReadOnlyList<T> Values<T>(Dictionary<string, Dictionary<string, string>> map, string type) =>
        map[type].Values.Select(x => JsonSerializer.Deserialize<T>(x, Json)!).ToArray();

    // Length-delimited identity of kind and name.
    internal static string LibraryLogoEntityId(SyncLibraryLogo logo)
    {
        // For example, kind "ab" with name "c" gives "2:abc", while kind "a" with name "bc" gives
        // "1:abc", so the two produce different hashes.
        var identity = $"{logo.Kind.Length}:{logo.Kind}{logo.Name}";
        // The SHA-256 digest is written as uppercase hex and prefixed with "logo:", which gives an
        // id of fixed length.
        return "logo:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
    }
    internal static string HiddenVariantEntityId(SyncFirmwareDatabaseHiddenVariant marker)
    {
        // Joins the marker's hash and logical variant id with a colon, then hashes the result the
        // same way as logo ids but with a "hidden:" prefix.
        var logical = marker.Sha256 + ":" + marker.LogicalVariantId;
        return "hidden:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(logical)));
    }

    /// <summary>
    /// Produces base64 of nonce (12 bytes), tag (16 bytes) and ciphertext, in that order. The key
    /// must be a length AesGcm accepts: 16, 24 or 32 bytes.
    /// </summary>
    private static string Encrypt(string value, byte[] key)
    {
        // A fresh random 96-bit nonce on every call means the same JSON encrypts to a different
        // string each time.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plain = Encoding.UTF8.GetBytes(value);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(nonce, plain, cipher, tag);
        // Decrypt relies on this exact order and on the fixed sizes.
        return Convert.ToBase64String(nonce.Concat(tag).Concat(cipher).ToArray());
    }

    /// <summary>
    /// Reverses Encrypt's layout. The first 12 bytes are the nonce, bytes 12 to 27 are the tag, and
    /// the rest is ciphertext, so the plaintext is 28 bytes shorter than the data.
    /// </summary>
    private static string Decrypt(string value, byte[] key)
    {
        var data = Convert.FromBase64String(value);
        var plain = new byte[data.Length - 28];
        using var gcm = new AesGcm(key, 16);
        // AesGcm throws when the tag does not verify, so a wrong key or altered data fails here
        // instead of returning text.
        gcm.Decrypt(data[..12], data[28..], data[12..28], plain);
        // The result is the UTF-8 JSON that Map originally produced for the entity.
        return Encoding.UTF8.GetString(plain);
    }
}
