/*
 * Merges two sync datasets against their common baseline, one entity collection at a time, and
 * collects every unresolved disagreement into one shared conflict list. Editable collections go
 * through MergeMutable, which honours deletions and edits on either side. Append-only collections
 * go through Union, which keeps any record either side holds. Remote source artifacts, evidence
 * and relations are first mapped onto equal local records. Binaries are merged after everything
 * else, collapsed to one descriptor per SHA-256, and every BinaryId reference is then rewritten to
 * that descriptor. Caller-supplied resolutions, keyed per entity, pick a side where a conflict
 * would otherwise be recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORSANOR.Domain;
namespace DORSANOR.Sync;
public static partial class SyncMerge
{
    /// <summary>Promotes a complete primary snapshot on an unused secondary installation.</summary>
    public static SyncMergeResult InitialSecondaryBootstrap(SyncDataset local, SyncDataset primary) =>
        new(primary with { DeviceId = local.DeviceId }, Array.Empty<SyncConflict>());
    /// <summary>
    /// Builds the merged dataset under the local DeviceId, stamped with the current UTC time. The
    /// revision is one past the higher input revision, so local 4 and remote 6 give 7. Conflicts
    /// are returned alongside the dataset and do not stop the merge.
    /// </summary>
    public static SyncMergeResult ThreeWay(SyncDataset baseline, SyncDataset local, SyncDataset remote, IReadOnlyDictionary<SyncEntityKey, SyncConflictResolution>? resolutions = null)
    {
        // Every merge call below appends to this single list, so conflicts appear in the order the
        // collections are merged.
        var conflicts = new List<SyncConflict>();
        var customers = MergeMutable(baseline.Customers, local.Customers, remote.Customers, x => x.CustomerId, conflicts, "Customer", resolutions);
        var vehicles = MergeMutable(baseline.Vehicles, local.Vehicles, remote.Vehicles, x => x.VehicleId, conflicts, "Vehicle", resolutions);
        var firmware = MergeMutable(baseline.Firmware, local.Firmware, remote.Firmware, x => x.FirmwareId, conflicts, "Firmware", resolutions);
        // Variants compare through EquivalentVariant, so equal recipient lists held in different
        // list instances still count as unchanged.
        var variants = MergeMutable(baseline.Variants, local.Variants, remote.Variants, x => x.VariantId, conflicts, "Variant", resolutions, equivalent: EquivalentVariant);
        var solutions = MergeMutable(baseline.Solutions, local.Solutions, remote.Solutions, x => x.SolutionId, conflicts, "Solution", resolutions);
        var relationships = MergeMutable(baseline.Relationships, local.Relationships, remote.Relationships, x => x.RelationshipId, conflicts, "Relationship", resolutions);
        var comments = MergeMutable(baseline.Comments, local.Comments, remote.Comments, x => x.CommentId, conflicts, "Comment", resolutions);
        // The composite key is a tuple. The transport id passed to Resolve formats both parts with
        // the N format specifier and joins them with a colon.
        var associations = MergeMutable(baseline.Associations, local.Associations, remote.Associations, x => (x.VehicleId, x.ProvenanceId), conflicts, "Association", resolutions, x => $"{x.Item1:N}:{x.Item2:N}");
        var bundleFiles = MergeMutable(baseline.BundleFiles, local.BundleFiles, remote.BundleFiles, x => x.ComponentId, conflicts, "BundleFile", resolutions);
        var annotations = MergeMutable(baseline.RelationshipAnnotations, local.RelationshipAnnotations, remote.RelationshipAnnotations, x => x.RelationshipId, conflicts, "RelationshipAnnotation", resolutions);
        // The NUL separator keeps composite keys apart, so Kind "a" with Name "bc" cannot collide
        // with Kind "ab" with Name "c".
        var logos = MergeMutable(baseline.LibraryLogos, local.LibraryLogos, remote.LibraryLogos, x => x.Kind + "\0" + x.Name, conflicts, "LibraryLogo", resolutions);
        var hiddenVariants = MergeMutable(baseline.FirmwareDatabaseHiddenVariants, local.FirmwareDatabaseHiddenVariants, remote.FirmwareDatabaseHiddenVariants, x => x.Sha256 + "\0" + x.LogicalVariantId, conflicts, "FirmwareDatabaseHiddenVariant", resolutions);
        // Remote artifacts are normalized first, so an equivalent remote record becomes the local
        // instance and compares as unchanged.
        var sourceArtifacts = MergeMutable(baseline.SourceArtifacts, local.SourceArtifacts, NormalizeEquivalentSourceArtifacts(local, remote), x => x.SourceArtifactId, conflicts, "SourceArtifact", resolutions, equivalent: EquivalentSourceArtifact);
        var sourceSolutions = MergeMutable(baseline.SourceArtifactSolutions, local.SourceArtifactSolutions, remote.SourceArtifactSolutions, x => x.SolutionId, conflicts, "SourceArtifactSolution", resolutions);
        // Evidence is merged with Union, so a record removed on one device is still kept if the
        // other device holds it.
        var sourceEvidence = Union(baseline.SourceArtifactEvidence, local.SourceArtifactEvidence, NormalizeEquivalentSourceEvidence(local.SourceArtifactEvidence, remote.SourceArtifactEvidence), x => x.EvidenceId, conflicts, "SourceArtifactEvidence", resolutions);
        var sourceRelations = MergeMutable(baseline.SourceFirmwareRelations, local.SourceFirmwareRelations, NormalizeEquivalentSourceRelations(local.SourceFirmwareRelations, remote.SourceFirmwareRelations), x => x.RelationId, conflicts, "SourceFirmwareRelation", resolutions);
        var lineage = Union(baseline.GeneratedSolutionLineage, local.GeneratedSolutionLineage, remote.GeneratedSolutionLineage, x => x.LineageId, conflicts, "GeneratedSolutionLineage", resolutions);
        // The optional single settings record is wrapped in a zero- or one-element array under a
        // constant key. This lets it use the normal mutable rules. SingleOrDefault yields null
        // when the record ends up absent or deleted.
        var account = MergeMutable(baseline.AccountSettings is null ? Array.Empty<SyncAccountSettings>() : new[] { baseline.AccountSettings }, local.AccountSettings is null ? Array.Empty<SyncAccountSettings>() : new[] { local.AccountSettings }, remote.AccountSettings is null ? Array.Empty<SyncAccountSettings>() : new[] { remote.AccountSettings }, _ => "account", conflicts, "AccountSettings", resolutions).SingleOrDefault();
        // Binaries are merged by BinaryId first. Two different ids for the same content survive
        // this step and are collapsed on the next line.
        var binariesRaw = Union(baseline.Binaries, local.Binaries, remote.Binaries, x => x.BinaryId, conflicts, "Binary", resolutions).ToArray();
        // binaryMap sends each merged BinaryId to the canonical id for its hash, which is the
        // smallest id in that hash group. If ids 3 and 7 share a hash, both map to 3.
        var binaries = DedupeBinaries(binariesRaw); var canonicalByHash = binaries.ToDictionary(x => x.Sha256, StringComparer.OrdinalIgnoreCase); var binaryMap = binariesRaw.ToDictionary(x => x.BinaryId, x => canonicalByHash[x.Sha256].BinaryId);
        // The indexer throws KeyNotFoundException if a provenance record names a BinaryId that is
        // absent from the merged binaries.
        var provenance = Union(baseline.Provenance, local.Provenance, remote.Provenance, x => x.ProvenanceId, conflicts, "Provenance", resolutions).Select(x => x with { BinaryId = binaryMap[x.BinaryId] }).ToArray();
        // Ids are remapped only after merging, so equality checks during the merge saw the ids
        // each device actually stored.
        variants = [.. variants.Select(x => x with { BinaryId = binaryMap[x.BinaryId] })];
        bundleFiles = [.. bundleFiles.Select(x => x with { BinaryId = binaryMap[x.BinaryId] })];
        sourceArtifacts = [.. sourceArtifacts.Select(x => x with { BinaryId = binaryMap[x.BinaryId] })];
        // Provenance entries are grouped by ProvenanceId and only the first of each id is kept.
        var dataset = new SyncDataset(local.DeviceId, Math.Max(local.BaseRevision, remote.BaseRevision) + 1, DateTimeOffset.UtcNow, binaries, provenance.GroupBy(x => x.ProvenanceId).Select(x => x.First()).ToArray(), firmware, variants, solutions, relationships, customers, vehicles, comments, associations)
        { BundleFiles = bundleFiles, RelationshipAnnotations = annotations, LibraryLogos = logos, FirmwareDatabaseHiddenVariants = hiddenVariants, AccountSettings = account } with
        { SourceArtifacts = sourceArtifacts, SourceArtifactSolutions = sourceSolutions, SourceArtifactEvidence = sourceEvidence, SourceFirmwareRelations = sourceRelations, GeneratedSolutionLineage = lineage };
        return new SyncMergeResult(dataset, conflicts);
    }

    /// <summary>
    /// Returns the merged records for one collection. Records missing from both sides are dropped,
    /// and a deletion on one side wins unless the other side changed the record. When both sides
    /// changed a record, the local value wins unless the resolution is UseRemote. A conflict is
    /// recorded only when no resolution was supplied.
    /// </summary>
    private static IReadOnlyList<T> MergeMutable<T, TKey>(IEnumerable<T> baseline, IEnumerable<T> local, IEnumerable<T> remote, Func<T, TKey> key, List<SyncConflict> conflicts, string type, IReadOnlyDictionary<SyncEntityKey, SyncConflictResolution>? resolutions, Func<TKey, string?>? transportId = null, Func<T, T, bool>? equivalent = null) where T : class where TKey : notnull
    {
        // Two nulls count as the same and one null never does. Otherwise the custom comparer is
        // used if given, else record value equality.
        bool Same(T? left, T? right) => left is null || right is null ? left is null && right is null : equivalent?.Invoke(left, right) ?? EqualityComparer<T>.Default.Equals(left, right);
        // ToDictionary throws if one input holds two records with the same key.
        var baseById = baseline.ToDictionary(key); var localById = local.ToDictionary(key); var remoteById = remote.ToDictionary(key); var output = new List<T>();
        // Every key seen in any of the three inputs is visited once, baseline keys first.
        foreach (var id in baseById.Keys.Concat(localById.Keys).Concat(remoteById.Keys).Distinct())
        {
            localById.TryGetValue(id, out var localValue); remoteById.TryGetValue(id, out var remoteValue); baseById.TryGetValue(id, out var baseValue);
            var resolution = Resolve(type, id, resolutions, transportId);
            // A record absent on both sides is dropped, whether deleted by both or never present.
            if (localValue is null && remoteValue is null) continue;
            if (baseValue is null)
            {
                // A record created on one side only is kept, unless the resolution picks the side
                // that lacks it. If only remote created it and KeepLocal is chosen, it is omitted.
                if (localValue is null) { if (resolution != SyncConflictResolution.KeepLocal) output.Add(remoteValue!); }
                else if (remoteValue is null) { if (resolution != SyncConflictResolution.UseRemote) output.Add(localValue); }
                else if (Same(localValue, remoteValue)) output.Add(localValue);
                else if (resolution == SyncConflictResolution.UseRemote) output.Add(remoteValue);
                else if (resolution == SyncConflictResolution.KeepLocal) output.Add(localValue);
                else { Conflict(id, type, conflicts, "Both devices created different values with the same ID."); output.Add(localValue); }
            }
            else if (localValue is null)
            {
                // Local deleted the record. If remote left it as in the baseline, the deletion
                // stands. If remote edited it, the edit is kept, with a conflict when unresolved,
                // unless KeepLocal confirms the deletion.
                if (!Same(remoteValue, baseValue) && resolution != SyncConflictResolution.KeepLocal) { if (resolution is null) Conflict(id, type, conflicts, "One device deleted an entity changed by another device."); output.Add(remoteValue!); }
            }
            else if (remoteValue is null)
            {
                // This mirrors the previous branch for a remote deletion: a local edit survives
                // unless UseRemote confirms the deletion.
                if (!Same(localValue, baseValue) && resolution != SyncConflictResolution.UseRemote) { if (resolution is null) Conflict(id, type, conflicts, "One device deleted an entity changed by another device."); output.Add(localValue); }
            }
            else if (Same(localValue, remoteValue)) output.Add(localValue);
            else
            {
                // Both sides hold the record and the values differ, so each side is checked
                // against the baseline to see which one changed.
                var localChanged = !Same(localValue, baseValue!);
                var remoteChanged = !Same(remoteValue, baseValue!);
                // Under KeepLocal the local value is taken silently, with no conflict recorded.
                if (localChanged && remoteChanged) { if (resolution == SyncConflictResolution.UseRemote) output.Add(remoteValue); else { if (resolution is null) Conflict(id, type, conflicts, "Both devices changed the same mutable entity."); output.Add(localValue); } }
                else output.Add(localChanged ? localValue : remoteValue);
            }
        }
        return output;
    }
    /// <summary>
    /// Null matches only null, and lists must hold the same strings in the same order under ordinal
    /// comparison.
    /// </summary>
    private static bool SameRecipients(IReadOnlyList<string>? left, IReadOnlyList<string>? right) => left is null ? right is null : right is not null && left.SequenceEqual(right, StringComparer.Ordinal);
    /// <summary>
    /// The recipient list is nulled before record equality, because records compare list members by
    /// reference. The list contents are then compared separately.
    /// </summary>
    private static bool EquivalentVariant(SyncVariant left, SyncVariant right) =>
        left with { SyncRecipientDeviceIds = null } == right with { SyncRecipientDeviceIds = null } &&
        SameRecipients(left.SyncRecipientDeviceIds, right.SyncRecipientDeviceIds);
    private static bool EquivalentSourceArtifact(SourceArtifact left, SourceArtifact right) =>
        left with { SyncRecipientDeviceIds = null } == right with { SyncRecipientDeviceIds = null } &&
        SameRecipients(left.SyncRecipientDeviceIds, right.SyncRecipientDeviceIds);

    /// <summary>
    /// Merges append-only records. Only local and remote keys are visited, so records present on
    /// just one side are always kept and baseline-only records disappear. Differing values resolve
    /// in favour of whichever side still equals the baseline.
    /// </summary>
    private static IReadOnlyList<T> Union<T, TKey>(IEnumerable<T> baseline, IEnumerable<T> local, IEnumerable<T> remote, Func<T, TKey> key, List<SyncConflict> conflicts, string type, IReadOnlyDictionary<SyncEntityKey, SyncConflictResolution>? resolutions) where T : class where TKey : notnull
    {
        var baseById = baseline.ToDictionary(key); var localById = local.ToDictionary(key); var remoteById = remote.ToDictionary(key); var output = new List<T>();
        foreach (var id in localById.Keys.Concat(remoteById.Keys).Distinct())
        {
            localById.TryGetValue(id, out var localValue); remoteById.TryGetValue(id, out var remoteValue); baseById.TryGetValue(id, out var baseValue);
            if (localValue is null) output.Add(remoteValue!);
            else if (remoteValue is null) output.Add(localValue);
            else if (EqualityComparer<T>.Default.Equals(localValue, remoteValue)) output.Add(localValue);
            else if (baseValue is not null && EqualityComparer<T>.Default.Equals(localValue, baseValue)) output.Add(remoteValue);
            else if (baseValue is not null && EqualityComparer<T>.Default.Equals(remoteValue, baseValue)) output.Add(localValue);
            else
            {
                // Resolution is looked up only when both sides changed the record. Union passes no
                // transport id.
                var resolution = Resolve(type, id, resolutions, null);
                if (resolution == SyncConflictResolution.UseRemote) output.Add(remoteValue);
                else { if (resolution is null) Conflict(id, type, conflicts, "Immutable records with the same ID differ."); output.Add(localValue); }
            }
        }
        return output;
    }
    /// <summary>
    /// Returns one descriptor per SHA-256, compared case-insensitively.
    /// </summary>
    private static IReadOnlyList<SyncBinaryDescriptor> DedupeBinaries(IEnumerable<SyncBinaryDescriptor> values)
    {
        var output = new List<SyncBinaryDescriptor>();
        foreach (var group in values.GroupBy(x => x.Sha256, StringComparer.OrdinalIgnoreCase))
        {
            // The same hash with two different sizes cannot describe the same content, so the
            // whole merge fails.
            if (group.Select(x => x.Size).Distinct().Count() != 1) throw new SyncPackageException("One SHA-256 has conflicting lengths.");
            // The smallest BinaryId is chosen, so both devices pick the same canonical descriptor.
            output.Add(group.OrderBy(x => x.BinaryId).First());
        }
        return output;
    }

    /// <summary>
    /// Returns the remote artifact list with each matching remote artifact swapped for the local
    /// record.
    /// </summary>
    private static IReadOnlyList<SourceArtifact> NormalizeEquivalentSourceArtifacts(SyncDataset local, SyncDataset remote)
    {
        var localById = local.SourceArtifacts.ToDictionary(x => x.SourceArtifactId);
        var localBinary = local.Binaries.ToDictionary(x => x.BinaryId);
        var remoteBinary = remote.Binaries.ToDictionary(x => x.BinaryId);
        return remote.SourceArtifacts.Select(value =>
        {
            // The local record is used only when the same artifact id exists locally, both
            // binaries resolve, hashes and sizes match, and the listed analysis fields are equal.
            // Any failed check keeps the remote value.
            if (!localById.TryGetValue(value.SourceArtifactId, out var known) ||
                !localBinary.TryGetValue(known.BinaryId, out var localDescriptor) ||
                !remoteBinary.TryGetValue(value.BinaryId, out var remoteDescriptor) ||
                !localDescriptor.Sha256.Equals(remoteDescriptor.Sha256, StringComparison.OrdinalIgnoreCase) ||
                localDescriptor.Size != remoteDescriptor.Size ||
                known.Kind != value.Kind || known.Format != value.Format ||
                known.AnalyzerVersion != value.AnalyzerVersion ||
                known.Metadata != value.Metadata || known.Archived != value.Archived)
                return value;
            // Both devices can analyze the same source file independently.
            // When the content and the derived facts match, the local record
            // is kept so that no file transfer or conflict follows.
            return known;
        }).ToArray();
    }

    /// <summary>
    /// Replaces a remote evidence record with the local one when the same EvidenceId has equal
    /// values in every compared field. Union then sees equal records and records no conflict.
    /// Fields not compared here do not block the swap.
    /// </summary>
    private static IReadOnlyList<SourceArtifactEvidence> NormalizeEquivalentSourceEvidence(
        IReadOnlyList<SourceArtifactEvidence> local,
        IReadOnlyList<SourceArtifactEvidence> remote)
    {
        var known = local.ToDictionary(x => x.EvidenceId);
        return remote.Select(value => known.TryGetValue(value.EvidenceId, out var previous) &&
            previous.SourceArtifactId == value.SourceArtifactId &&
            previous.SolutionId == value.SolutionId && previous.Field == value.Field &&
            previous.Value == value.Value && previous.Origin == value.Origin &&
            previous.Status == value.Status && previous.Detail == value.Detail &&
            previous.AnalyzerVersion == value.AnalyzerVersion ? previous : value).ToArray();
    }

    /// <summary>
    /// Uses the same field-by-field substitution for relations, keyed by RelationId, before
    /// MergeMutable compares them with the baseline.
    /// </summary>
    private static IReadOnlyList<SourceFirmwareRelation> NormalizeEquivalentSourceRelations(
        IReadOnlyList<SourceFirmwareRelation> local,
        IReadOnlyList<SourceFirmwareRelation> remote)
    {
        var known = local.ToDictionary(x => x.RelationId);
        return remote.Select(value => known.TryGetValue(value.RelationId, out var previous) &&
            previous.SourceArtifactId == value.SourceArtifactId &&
            previous.SourceSolutionId == value.SourceSolutionId &&
            previous.FirmwareVariantId == value.FirmwareVariantId &&
            previous.Status == value.Status && previous.Reason == value.Reason &&
            previous.AnalyzerVersion == value.AnalyzerVersion &&
            previous.UserConfirmed == value.UserConfirmed ? previous : value).ToArray();
    }
}
