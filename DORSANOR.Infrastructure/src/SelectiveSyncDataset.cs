/*
 * Trims a sync dataset down to chosen variants and source artifacts, along with the binaries,
 * provenance, firmware, bundle files, relationships and other rows they reference, and puts
 * local-only rows back into a synchronized dataset. Project and RemoveManagedSharedData each
 * choose the ids to keep and pass them to Select with cross links disabled. RestoreLocalOnly takes
 * the rows with sync disabled from the full local dataset and calls Select with the synchronized
 * ids as extra link endpoints. It then merges each collection by key, with local rows replacing
 * synchronized ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORSANOR.Sync;

namespace DORSANOR.Infrastructure;

internal static class SelectiveSyncDataset
{
    /// <summary>
    /// Keeps only sync-enabled variants and artifacts. Because cross links are off, a relationship
    /// between an enabled variant and a disabled one is dropped.
    /// </summary>
    public static SyncDataset Project(SyncDataset source)
    {
        HashSet<Guid> variantIds = source.Variants.Where(x => x.SyncEnabled).Select(x => x.VariantId).ToHashSet();
        HashSet<Guid> artifactIds = source.SourceArtifacts.Where(x => x.SyncEnabled).Select(x => x.SourceArtifactId).ToHashSet();
        return Select(source, variantIds, artifactIds, preserveCrossLinks: false);
    }

    /// <summary>
    /// Rebuilds the local-only part of fullLocal and layers it over synchronized, so rows that
    /// never left the device reappear after a sync.
    /// </summary>
    public static SyncDataset RestoreLocalOnly(SyncDataset synchronized, SyncDataset fullLocal)
    {
        HashSet<Guid> variantIds = fullLocal.Variants.Where(x => !x.SyncEnabled).Select(x => x.VariantId).ToHashSet();
        HashSet<Guid> artifactIds = fullLocal.SourceArtifacts.Where(x => !x.SyncEnabled).Select(x => x.SourceArtifactId).ToHashSet();
        // With nothing local-only, the synchronized instance is returned as is, and no Select or
        // Merge work is done.
        if (variantIds.Count == 0 && artifactIds.Count == 0)
        {
            return synchronized;
        }
        // The synchronized ids are passed as external endpoints. A relationship, source-firmware
        // relation or lineage row linking a local-only item to an item present in synchronized
        // therefore survives, although the synchronized item itself is not copied from fullLocal.
        SyncDataset local = Select(
            fullLocal,
            variantIds,
            artifactIds,
            preserveCrossLinks: true,
            externalVariantIds: synchronized.Variants.Select(x => x.VariantId).ToHashSet(),
            externalArtifactIds: synchronized.SourceArtifacts.Select(x => x.SourceArtifactId).ToHashSet());
        // Each collection is merged by its key. Associations use the composite (VehicleId,
        // ProvenanceId) key because they have no single id.
        return synchronized with
        {
            Binaries = Merge(synchronized.Binaries, local.Binaries, x => x.BinaryId),
            Provenance = Merge(synchronized.Provenance, local.Provenance, x => x.ProvenanceId),
            Firmware = Merge(synchronized.Firmware, local.Firmware, x => x.FirmwareId),
            Variants = Merge(synchronized.Variants, local.Variants, x => x.VariantId),
            Solutions = Merge(synchronized.Solutions, local.Solutions, x => x.SolutionId),
            Relationships = Merge(synchronized.Relationships, local.Relationships, x => x.RelationshipId),
            Associations = Merge(synchronized.Associations, local.Associations, x => (x.VehicleId, x.ProvenanceId)),
            BundleFiles = Merge(synchronized.BundleFiles, local.BundleFiles, x => x.ComponentId),
            RelationshipAnnotations = Merge(synchronized.RelationshipAnnotations, local.RelationshipAnnotations, x => x.RelationshipId),
            SourceArtifacts = Merge(synchronized.SourceArtifacts, local.SourceArtifacts, x => x.SourceArtifactId),
            SourceArtifactSolutions = Merge(synchronized.SourceArtifactSolutions, local.SourceArtifactSolutions, x => x.SolutionId),
            SourceArtifactEvidence = Merge(synchronized.SourceArtifactEvidence, local.SourceArtifactEvidence, x => x.EvidenceId),
            SourceFirmwareRelations = Merge(synchronized.SourceFirmwareRelations, local.SourceFirmwareRelations, x => x.RelationId),
            GeneratedSolutionLineage = Merge(synchronized.GeneratedSolutionLineage, local.GeneratedSolutionLineage, x => x.LineageId)
        };
    }

    /// <summary>
    /// Keeps variants and artifacts whose owner is blank or equals currentDeviceId by ordinal,
    /// case-sensitive comparison. Rows owned by any other device are dropped, together with
    /// everything Select would only have pulled in through them.
    /// </summary>
    public static SyncDataset RemoveManagedSharedData(SyncDataset source, string currentDeviceId)
    {
        HashSet<Guid> variantIds = source.Variants
            .Where(x => string.IsNullOrWhiteSpace(x.SyncOwnerDeviceId) || string.Equals(x.SyncOwnerDeviceId, currentDeviceId, StringComparison.Ordinal))
            .Select(x => x.VariantId).ToHashSet();
        HashSet<Guid> artifactIds = source.SourceArtifacts
            .Where(x => string.IsNullOrWhiteSpace(x.SyncOwnerDeviceId) || string.Equals(x.SyncOwnerDeviceId, currentDeviceId, StringComparison.Ordinal))
            .Select(x => x.SourceArtifactId).ToHashSet();
        return Select(source, variantIds, artifactIds, preserveCrossLinks: false);
    }

    /// <summary>
    /// variantIds and artifactIds name the rows copied from source. The external sets only widen
    /// which ids a link endpoint may point to.
    /// </summary>
    internal static SyncDataset Select(
        SyncDataset source,
        HashSet<Guid> variantIds,
        HashSet<Guid> artifactIds,
        bool preserveCrossLinks,
        HashSet<Guid>? externalVariantIds = null,
        HashSet<Guid>? externalArtifactIds = null)
    {
        SyncVariant[] variants = source.Variants.Where(x => variantIds.Contains(x.VariantId)).ToArray();
        DORSANOR.Domain.SourceArtifact[] artifacts = source.SourceArtifacts.Where(x => artifactIds.Contains(x.SourceArtifactId)).ToArray();
        // A null external set contributes nothing, so without external ids the available sets
        // equal the selected sets.
        HashSet<Guid> availableVariants = variantIds.Concat(externalVariantIds ?? []).ToHashSet();
        HashSet<Guid> availableArtifacts = artifactIds.Concat(externalArtifactIds ?? []).ToHashSet();
        HashSet<Guid> firmwareIds = variants.Select(x => x.FirmwareId).ToHashSet();
        // Provenance is collected from variants and artifacts here, then extended with bundle-file
        // provenance once the bundle files are known.
        HashSet<Guid> provenanceIds = variants.Select(x => x.ProvenanceId).Concat(artifacts.Select(x => x.ProvenanceId)).ToHashSet();
        // Bundle files follow their owning variant. Their binaries and provenance are then pulled
        // in as well.
        DORSANOR.Domain.FirmwareBundleFile[] bundleFiles = source.BundleFiles.Where(x => variantIds.Contains(x.OwnerVariantId)).ToArray();
        provenanceIds.UnionWith(bundleFiles.Select(x => x.ProvenanceId));
        HashSet<Guid> binaryIds = variants.Select(x => x.BinaryId)
            .Concat(artifacts.Select(x => x.BinaryId))
            .Concat(bundleFiles.Select(x => x.BinaryId))
            .ToHashSet();
        // With cross links, at least one endpoint must be selected and both must be available. For
        // example, selected A to external B is kept, external B to external C is dropped, and A to
        // a variant in neither set is dropped. Without cross links, both endpoints must be
        // selected.
        DORSANOR.Domain.FirmwareRelationship[] relationships = source.Relationships.Where(x =>
            preserveCrossLinks
                ? (variantIds.Contains(x.FromVariantId) || variantIds.Contains(x.ToVariantId))
                    && availableVariants.Contains(x.FromVariantId)
                    && availableVariants.Contains(x.ToVariantId)
                : variantIds.Contains(x.FromVariantId) && variantIds.Contains(x.ToVariantId)).ToArray();
        HashSet<Guid> relationshipIds = relationships.Select(x => x.RelationshipId).ToHashSet();
        // This applies the same one-side-selected, both-sides-available rule to artifact/variant
        // pairs. Without external sets it reduces to both sides being selected.
        DORSANOR.Domain.SourceFirmwareRelation[] sourceFirmwareRelations = source.SourceFirmwareRelations.Where(x =>
            (artifactIds.Contains(x.SourceArtifactId) || variantIds.Contains(x.FirmwareVariantId))
            && availableArtifacts.Contains(x.SourceArtifactId)
            && availableVariants.Contains(x.FirmwareVariantId)).ToArray();
        // These solution ids decide which evidence survives: evidence tied to a solution is kept
        // only if that solution belongs to a selected artifact.
        HashSet<Guid> sourceSolutionIds = source.SourceArtifactSolutions.Where(x => artifactIds.Contains(x.SourceArtifactId)).Select(x => x.SolutionId).ToHashSet();
        // Associations follow the kept provenance rather than the variants directly. Lineage needs
        // a selected artifact, an available output variant and, if one is set, an available target
        // variant.
        return source with
        {
            Binaries = source.Binaries.Where(x => binaryIds.Contains(x.BinaryId)).ToArray(),
            Provenance = source.Provenance.Where(x => provenanceIds.Contains(x.ProvenanceId)).ToArray(),
            Firmware = source.Firmware.Where(x => firmwareIds.Contains(x.FirmwareId)).ToArray(),
            Variants = variants,
            Solutions = source.Solutions.Where(x => variantIds.Contains(x.VariantId)).ToArray(),
            Relationships = relationships,
            Associations = source.Associations.Where(x => provenanceIds.Contains(x.ProvenanceId)).ToArray(),
            BundleFiles = bundleFiles,
            RelationshipAnnotations = source.RelationshipAnnotations.Where(x => relationshipIds.Contains(x.RelationshipId)).ToArray(),
            SourceArtifacts = artifacts,
            SourceArtifactSolutions = source.SourceArtifactSolutions.Where(x => artifactIds.Contains(x.SourceArtifactId)).ToArray(),
            SourceArtifactEvidence = source.SourceArtifactEvidence.Where(x =>
                artifactIds.Contains(x.SourceArtifactId)
                && (!x.SolutionId.HasValue || sourceSolutionIds.Contains(x.SolutionId.Value))).ToArray(),
            SourceFirmwareRelations = sourceFirmwareRelations,
            GeneratedSolutionLineage = source.GeneratedSolutionLineage.Where(x =>
                artifactIds.Contains(x.SourceArtifactId)
                && availableVariants.Contains(x.OutputVariantId)
                && (!x.TargetVariantId.HasValue || availableVariants.Contains(x.TargetVariantId.Value))).ToArray()
        };
    }

    /// <summary>
    /// Rows from local overwrite synchronized rows with the same key, and a later local duplicate
    /// overwrites an earlier one. ToDictionary throws if synchronized itself holds a duplicate key.
    /// </summary>
    private static T[] Merge<T, TKey>(IReadOnlyList<T> synchronized, IReadOnlyList<T> local, Func<T, TKey> key)
        where TKey : notnull
    {
        Dictionary<TKey, T> values = synchronized.ToDictionary(key);
        foreach (T item in local)
        {
            values[key(item)] = item;
        }
        return [.. values.Values];
    }
}
