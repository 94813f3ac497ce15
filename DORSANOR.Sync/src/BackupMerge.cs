/*
 * Plans how an incoming backup dataset merges into the local dataset, and works out the duplicate
 * handling and counts around that merge. Plan first normalizes both sides: shared binaries,
 * archived local variants that the backup brings back as active, customers with identical data,
 * and repeated solution entries. It then runs a three-way merge against an empty base and, if
 * conflicts remain, applies per-entity-type choices. ExactDuplicates pairs active incoming
 * variants with active local variants whose binary has the same SHA-256. Preview, AppliedCounts
 * and the two ApplyExactDuplicate methods all recompute that pairing, so their decision keys are
 * incoming variant ids taken from it.
 */
using DORSANOR.Domain;

namespace DORSANOR.Sync;

public static class BackupMerge
{
    /// <summary>
    /// When the automatic merge has conflicts and resolutions are given, each conflicting
    /// collection is resolved by its entity-type choice. Conflicts that choice cannot settle are
    /// returned alongside the dataset.
    /// </summary>
    public static SyncMergeResult Plan(SyncDataset local, SyncDataset incoming,
        IReadOnlyDictionary<string, BackupConflictChoice>? resolutions = null)
    {
        // Local binaries are handed to the incoming normalization keyed by SHA-256, ignoring case.
        // They must have distinct hashes after normalizing, or ToDictionary throws.
        local = BackupBinaryDeduplication.Normalize(local);
        incoming = BackupBinaryDeduplication.Normalize(incoming,
            local.Binaries.ToDictionary(x => x.Sha256, StringComparer.OrdinalIgnoreCase));
        // Runs before the three-way merge, so local archived rows that the backup brings back as
        // active are already replaced by the incoming rows when the datasets are compared.
        local = PrepareLocalForActiveRestores(local, incoming);
        // Uses the normalized local dataset, so identical customers on the incoming side become
        // the local record itself. Differences outside the compared fields then cannot reach the
        // merge.
        incoming = NormalizeEquivalentCustomerAuditState(local, incoming);
        local = NormalizeSolutions(local);
        // Incoming entries for a variant and name already present locally are swapped for the
        // local entry, so both sides hold the same object for that pair.
        incoming = NormalizeSolutions(incoming, preferred: local.Solutions);
        // Passed as the common base, with no rows and the local device id.
        var empty = new SyncDataset(local.DeviceId, 0, DateTimeOffset.UnixEpoch, Array.Empty<SyncBinaryDescriptor>(),
            Array.Empty<ProvenanceRecord>(), Array.Empty<FirmwareRecord>(), Array.Empty<SyncVariant>(),
            Array.Empty<SolutionVariant>(), Array.Empty<FirmwareRelationship>(), Array.Empty<Customer>(),
            Array.Empty<CustomerVehicle>(), Array.Empty<CustomerComment>(), Array.Empty<SyncAssociation>());
        var automatic = WithBackupState(SyncMerge.ThreeWay(empty, local, incoming), local, incoming);
        // Without resolutions, a failed automatic result is returned as is, conflicts included.
        if (automatic.Succeeded || resolutions is null) return automatic;

        // A conflict stays reported if its type is Binary or Provenance, has no chosen resolution,
        // or chose Merge for a type with no field merge. For example, with Customer=Merge and
        // Firmware=Merge, a Customer conflict is dropped, but a Firmware conflict stays because
        // Resolve keeps the local row.
        var retainedConflicts = automatic.Conflicts.Where(c =>
            c.EntityType is "Binary" or "Provenance" ||
            !resolutions.TryGetValue(c.EntityType, out var choice) ||
            (choice == BackupConflictChoice.Merge && c.EntityType is not ("Customer" or "Vehicle"))).ToArray();
        // Every collection is resolved against the incoming rows, even when only some types
        // conflicted. Resolve returns a collection unchanged when its type has no choice.
        var d = automatic.Dataset;
        d = d with
        {
            Customers = Resolve(d.Customers, incoming.Customers, x => x.CustomerId, "Customer", resolutions, MergeCustomer),
            Vehicles = Resolve(d.Vehicles, incoming.Vehicles, x => x.VehicleId, "Vehicle", resolutions, MergeVehicle),
            Firmware = Resolve(d.Firmware, incoming.Firmware, x => x.FirmwareId, "Firmware", resolutions),
            Variants = Resolve(d.Variants, incoming.Variants, x => x.VariantId, "Variant", resolutions),
            Solutions = Resolve(d.Solutions, incoming.Solutions, x => x.SolutionId, "Solution", resolutions),
            Relationships = Resolve(d.Relationships, incoming.Relationships, x => x.RelationshipId, "Relationship", resolutions),
            RelationshipAnnotations = Resolve(d.RelationshipAnnotations, incoming.RelationshipAnnotations, x => x.RelationshipId, "RelationshipAnnotation", resolutions),
            Comments = Resolve(d.Comments, incoming.Comments, x => x.CommentId, "Comment", resolutions),
            Associations = Resolve(d.Associations, incoming.Associations, x => (x.VehicleId, x.ProvenanceId), "Association", resolutions),
            BundleFiles = Resolve(d.BundleFiles, incoming.BundleFiles, x => x.ComponentId, "BundleFile", resolutions)
        };
        // Taking incoming rows can bring in a variant/name pair twice, so solutions are
        // deduplicated again with local entries preferred.
        d = NormalizeSolutions(d, preferred: local.Solutions);
        return new SyncMergeResult(d with { BackupSelectivePayloads = local.BackupSelectivePayloads || incoming.BackupSelectivePayloads }, retainedConflicts);
    }

    /// <summary>
    /// The merged dataset is flagged for selective payloads when either input was.
    /// </summary>
    private static SyncMergeResult WithBackupState(SyncMergeResult result, SyncDataset local, SyncDataset incoming) =>
        new SyncMergeResult(result.Dataset with
        {
            BackupSelectivePayloads = local.BackupSelectivePayloads || incoming.BackupSelectivePayloads
        }, result.Conflicts);

    /// <summary>
    /// Builds pre-import counts from the two datasets and the given conflicts. It counts new active
    /// firmware that is not an exact duplicate, and customers that are new, changed or identical.
    /// It also counts new vehicles, comments and associations by key, and customers whose non-blank
    /// avatar is new or different.
    /// </summary>
    public static BackupPreview Preview(SyncDataset local, SyncDataset incoming, IReadOnlyList<SyncConflict> conflicts)
    {
        var localCustomers = local.Customers.ToDictionary(x => x.CustomerId);
        var localVehicles = local.Vehicles.ToDictionary(x => x.VehicleId);
        var duplicates = ExactDuplicates(local, incoming);
        var duplicateIds = duplicates.Select(x => x.IncomingVariantId).ToHashSet();
        // Archived incoming variants and incoming variants paired as exact duplicates are not
        // counted as new firmware.
        var newFirmware = incoming.Variants.Count(x => x.ArchivedAt is null && !duplicateIds.Contains(x.VariantId));
        // Counts conflicts by type only, so each conflicting entry adds one whatever its
        // resolution.
        var customerDueToConflicts = conflicts.Count(x => x.EntityType == nameof(Customer));
        var vehicleDueToConflicts = conflicts.Count(x => x.EntityType == "Vehicle");
        return new BackupPreview(newFirmware, duplicates.Count,
            incoming.Customers.Count(x => !localCustomers.ContainsKey(x.CustomerId)),
            incoming.Customers.Count(x => localCustomers.TryGetValue(x.CustomerId, out var local) && !SameCustomerData(local, x)),
            incoming.Vehicles.Count(x => local.Vehicles.All(y => y.VehicleId != x.VehicleId)),
            incoming.Comments.Count(x => local.Comments.All(y => y.CommentId != x.CommentId)),
            incoming.Associations.Count(x => local.Associations.All(y => y.VehicleId != x.VehicleId || y.ProvenanceId != x.ProvenanceId)),
            conflicts, duplicates,
            incoming.Customers.Count(x => localCustomers.TryGetValue(x.CustomerId, out var local) && SameCustomerData(local, x)),
            customerDueToConflicts,
            vehicleDueToConflicts,
            incoming.Customers.Count(x => !string.IsNullOrWhiteSpace(x.Avatar) &&
                (!localCustomers.TryGetValue(x.CustomerId, out var local) || local.Avatar != x.Avatar)));
    }

    /// <summary>
    /// Compares the merged result with the local dataset after import to report what actually
    /// changed. Conflict counts are split into updated and kept-local, and exact duplicates are
    /// counted per chosen handling.
    /// </summary>
    public static BackupAppliedCounts AppliedCounts(SyncDataset local, SyncDataset incoming, SyncDataset merged,
        IReadOnlyList<SyncConflict> conflicts, BackupImportSelections selections)
    {
        var localCustomers = local.Customers.ToDictionary(x => x.CustomerId);
        var localVehicles = local.Vehicles.ToDictionary(x => x.VehicleId);
        var customerConflicts = conflicts.Count(x => x.EntityType == nameof(Customer));
        var vehicleConflicts = conflicts.Count(x => x.EntityType == "Vehicle");
        // Customers compare only the fields in SameCustomerData. Vehicles below use full record
        // equality, so any differing property counts as an update.
        var customersUpdated = merged.Customers.Count(x =>
            localCustomers.TryGetValue(x.CustomerId, out var existing) && !SameCustomerData(existing, x));
        var vehiclesUpdated = merged.Vehicles.Count(x =>
            localVehicles.TryGetValue(x.VehicleId, out var existing) && existing != x);
        var localComments = local.Comments.Select(x => x.CommentId).ToHashSet();
        var localLinks = local.Associations.Select(x => (x.VehicleId, x.ProvenanceId)).ToHashSet();
        var duplicates = ExactDuplicates(local, incoming);
        var duplicateIds = duplicates.Select(x => x.IncomingVariantId).ToHashSet();
        var mergedActiveIds = merged.Variants.Where(x => x.ArchivedAt is null).Select(x => x.VariantId).ToHashSet();
        // A duplicate with no recorded decision is counted as Merge.
        var duplicateChoices = duplicates
            .Select(x => selections.ExactDuplicates.TryGetValue(x.IncomingVariantId, out var decision)
                ? decision.Choice
                : BackupDuplicateChoice.Merge)
            .ToArray();
        // These are variant ids that are archived locally but active in the backup. Relationships
        // that touch them count as candidates even when an equal relationship already exists
        // locally.
        var restoredIds = incoming.Variants.Where(x => x.ArchivedAt is null)
            .Where(x => local.Variants.Any(y => y.VariantId == x.VariantId && y.ArchivedAt is not null))
            .Select(x => x.VariantId).ToHashSet();
        var localRelationships = local.Relationships.ToHashSet();
        // A merged relationship counts when it does not exist locally with equal values, or when
        // either end is a restored variant.
        var candidateRelationships = merged.Relationships.Count(x =>
            !localRelationships.Contains(x) || restoredIds.Contains(x.FromVariantId) || restoredIds.Contains(x.ToVariantId));
        // Kept-local counts are conflicts minus updates, floored at zero. For example, 3 customer
        // conflicts with 1 updated customer give 2.
        return new BackupAppliedCounts(
            merged.Customers.Count(x => !localCustomers.ContainsKey(x.CustomerId)),
            customersUpdated, Math.Max(0, customerConflicts - customersUpdated), customerConflicts,
            merged.Vehicles.Count(x => !localVehicles.ContainsKey(x.VehicleId)),
            vehiclesUpdated, Math.Max(0, vehicleConflicts - vehiclesUpdated), vehicleConflicts,
            merged.Customers.Count(x => !string.IsNullOrWhiteSpace(x.Avatar) &&
                (!localCustomers.TryGetValue(x.CustomerId, out var local) || local.Avatar != x.Avatar)),
            merged.Comments.Count(x => !localComments.Contains(x.CommentId)),
            merged.Associations.Count(x => !localLinks.Contains((x.VehicleId, x.ProvenanceId))),
            incoming.Variants.Count(x => x.ArchivedAt is null && !duplicateIds.Contains(x.VariantId) &&
                mergedActiveIds.Contains(x.VariantId)),
            duplicates.Count,
            duplicateChoices.Count(x => x == BackupDuplicateChoice.Merge),
            duplicateChoices.Count(x => x == BackupDuplicateChoice.Skip),
            duplicateChoices.Count(x => x == BackupDuplicateChoice.SeparateLogicalRecord),
            candidateRelationships);
    }

    /// <summary>
    /// Passes the merged dataset as the incoming one and gives no selections. Duplicates are
    /// therefore found between local and merged, and every one counts as Merge.
    /// </summary>
    public static BackupAppliedCounts AppliedCounts(SyncDataset local, SyncDataset merged,
        IReadOnlyList<SyncConflict> conflicts) =>
        AppliedCounts(local, merged, merged, conflicts, new BackupImportSelections(
            new Dictionary<string, BackupConflictChoice>(),
            new Dictionary<Guid, BackupDuplicateDecision>()));

    /// <summary>
    /// Rewrites the incoming dataset per duplicate decision before it is merged. Skip drops the
    /// incoming variant and redirects references to the local one. Merge folds it into the local
    /// variant id, and RestoreRetired keeps it archived. SeparateLogicalRecord also creates a new
    /// variant linked to the local one as a duplicate.
    /// </summary>
    public static SyncDataset ApplyExactDuplicateChoices(SyncDataset local, SyncDataset incoming,
        IReadOnlyDictionary<Guid, BackupDuplicateDecision> decisions)
    {
        // With no decisions the incoming dataset is returned unchanged, without the binary pruning
        // done below.
        if (decisions.Count == 0) return incoming;
        var duplicateItems = ExactDuplicates(local, incoming)
            .ToDictionary(x => x.IncomingVariantId);
        // Every decision key must be an incoming variant id that ExactDuplicates pairs with a
        // local variant. Any other key rejects the whole set.
        if (decisions.Keys.Any(id => !duplicateItems.ContainsKey(id)))
            throw new SyncPackageException("An exact-duplicate choice does not belong to this backup preview.");

        // Working copies of every collection that a decision may edit. Decisions run in turn on
        // these shared lists, so a later decision sees the edits of earlier ones.
        var firmware = incoming.Firmware.ToList();
        var variants = incoming.Variants.ToList();
        var provenance = incoming.Provenance.ToList();
        var solutions = incoming.Solutions.ToList();
        var relationships = incoming.Relationships.ToList();
        var annotations = incoming.RelationshipAnnotations.ToList();
        var associations = incoming.Associations.ToList();
        var bundleFiles = incoming.BundleFiles.ToList();
        var sourceRelations = incoming.SourceFirmwareRelations.ToList();
        var lineage = incoming.GeneratedSolutionLineage.ToList();
        // Provenance is only collected here and removed after the loop, because the association
        // cleanup needs the same ids.
        var droppedProvenance = new HashSet<Guid>();
        // Pairs only ever name local variants, so lookups into this map by ExistingVariantId
        // succeed.
        var existingById = local.Variants.ToDictionary(x => x.VariantId);
        // Source relations and generation lineage that name a removed incoming variant name the
        // existing local variant instead.
        void RedirectSourceRows(Guid removedId, Guid existingId)
        {
            for (var i = 0; i < sourceRelations.Count; i++)
                if (sourceRelations[i].FirmwareVariantId == removedId)
                    sourceRelations[i] = sourceRelations[i] with { FirmwareVariantId = existingId };
            // Both the output and the target of each lineage row are rewritten. A row naming the
            // removed variant in either role then points at the local variant.
            for (var i = 0; i < lineage.Count; i++)
                lineage[i] = lineage[i] with
                {
                    OutputVariantId = lineage[i].OutputVariantId == removedId ? existingId : lineage[i].OutputVariantId,
                    TargetVariantId = lineage[i].TargetVariantId == removedId ? existingId : lineage[i].TargetVariantId
                };
        }
        foreach (var selected in decisions)
        {
            var item = duplicateItems[selected.Key];
            // Single throws if the incoming dataset has no variant with this id, or more than one.
            var sourceVariant = incoming.Variants.Single(x => x.VariantId == item.IncomingVariantId);
            switch (selected.Value.Choice)
            {
                case BackupDuplicateChoice.RestoreRetired:
                    // The duplicate comes back under its own ids but archived, so it is kept beside
                    // the active local variant without becoming active. Equal ids are one record:
                    // that is left to the normal merge.
                    if (sourceVariant.VariantId != item.ExistingVariantId)
                        variants[variants.FindIndex(x => x.VariantId == sourceVariant.VariantId)] = sourceVariant with { ArchivedAt = DateTimeOffset.UtcNow };
                    break;
                // Removes the incoming variant, its solutions and bundle files, and relationships
                // leaving it. Relationships that point to it are redirected to the local variant,
                // so rows that named it now name the local record.
                case BackupDuplicateChoice.Skip:
                    variants.RemoveAll(x => x.VariantId == sourceVariant.VariantId);
                    solutions.RemoveAll(x => x.VariantId == sourceVariant.VariantId);
                    droppedProvenance.Add(sourceVariant.ProvenanceId);
                    relationships.RemoveAll(x => x.FromVariantId == sourceVariant.VariantId);
                    var retainedRelationshipIds = relationships.Select(x => x.RelationshipId).ToHashSet();
                    // Annotations are pruned right away so none remain for the relationships just
                    // removed.
                    annotations.RemoveAll(x => !retainedRelationshipIds.Contains(x.RelationshipId));
                    bundleFiles.RemoveAll(x => x.OwnerVariantId == sourceVariant.VariantId);
                    for (var i = 0; i < relationships.Count; i++)
                        if (relationships[i].ToVariantId == sourceVariant.VariantId)
                            relationships[i] = relationships[i] with { ToVariantId = item.ExistingVariantId };
                    RedirectSourceRows(sourceVariant.VariantId, item.ExistingVariantId);
                    break;
                // Handles Merge, SeparateLogicalRecord and any other choice not matched above.
                default:
                    // When the ids are equal there is no separate incoming row to fold in, and the
                    // normal merge pairs them by id.
                    if (sourceVariant.VariantId != item.ExistingVariantId)
                    {
                        variants.RemoveAll(x => x.VariantId == sourceVariant.VariantId);
                        // Merge moves the incoming firmware metadata onto the local firmware id.
                        // It re-adds the local variant carrying the incoming binary, provenance,
                        // state and label. For example, incoming V2/F2 paired with local V1/F1
                        // yields firmware F1 with F2's contents and variant V1.
                        if (selected.Value.Choice == BackupDuplicateChoice.Merge)
                        {
                            var mapped = existingById[item.ExistingVariantId];
                            var source = firmware.Single(x => x.FirmwareId == sourceVariant.FirmwareId);
                            // The row under the local firmware id is removed too, so the list ends
                            // with exactly one row for that id.
                            firmware.RemoveAll(x => x.FirmwareId == sourceVariant.FirmwareId || x.FirmwareId == mapped.FirmwareId);
                            firmware.Add(source with { FirmwareId = mapped.FirmwareId });
                            variants.Add(mapped with
                            {
                                BinaryId = sourceVariant.BinaryId,
                                ProvenanceId = sourceVariant.ProvenanceId,
                                State = sourceVariant.State,
                                Label = sourceVariant.Label
                            });
                            // Merge keeps the incoming solutions but attaches them to the local
                            // variant id. Other choices drop them further down.
                            for (var i = 0; i < solutions.Count; i++)
                                if (solutions[i].VariantId == sourceVariant.VariantId)
                                    solutions[i] = solutions[i] with { VariantId = item.ExistingVariantId };
                        }
                        // Bundle files are kept for every choice in this branch and now belong to
                        // the local variant.
                        for (var i = 0; i < bundleFiles.Count; i++)
                            if (bundleFiles[i].OwnerVariantId == sourceVariant.VariantId)
                                bundleFiles[i] = bundleFiles[i] with { OwnerVariantId = item.ExistingVariantId };
                        if (selected.Value.Choice != BackupDuplicateChoice.Merge)
                            solutions.RemoveAll(x => x.VariantId == sourceVariant.VariantId);
                        // Both ends are rewritten, so relationships from or to the removed variant
                        // now use the local variant.
                        for (var i = 0; i < relationships.Count; i++)
                        {
                            var relationship = relationships[i];
                            relationships[i] = relationship with
                            {
                                FromVariantId = relationship.FromVariantId == sourceVariant.VariantId ? item.ExistingVariantId : relationship.FromVariantId,
                                ToVariantId = relationship.ToVariantId == sourceVariant.VariantId ? item.ExistingVariantId : relationship.ToVariantId
                            };
                        }
                        RedirectSourceRows(sourceVariant.VariantId, item.ExistingVariantId);
                        // The incoming associations on the source provenance stay. Each vehicle
                        // also gets a link to the local variant's provenance unless one already
                        // exists.
                        if (existingById.TryGetValue(item.ExistingVariantId, out var existingVariant))
                        {
                            // The source variant has been removed; link its
                            // vehicles to the existing provenance as well.
                            foreach (var association in associations.Where(x => x.ProvenanceId == sourceVariant.ProvenanceId).ToArray())
                                if (!associations.Any(x => x.VehicleId == association.VehicleId &&
                                        x.ProvenanceId == existingVariant.ProvenanceId))
                                    associations.Add(association with { ProvenanceId = existingVariant.ProvenanceId });
                        }
                    }
                    // Creates a new logical record with fresh firmware, variant and provenance ids
                    // over the same binary. It runs after the source variant was removed above
                    // when the ids differed, so it takes that variant's place.
                    if (selected.Value.Choice == BackupDuplicateChoice.SeparateLogicalRecord)
                    {
                        // Without an edit, the record copies the duplicate's own metadata, state,
                        // label, solution name, parent, source, observation time, note and
                        // vehicle.
                        var edit = selected.Value.Edit ?? new BackupDuplicateEdit(
                            item.Metadata, item.State, item.Label, item.ModificationName, item.ParentOriginalId,
                            item.Source, item.ObservedAt, item.Note, item.CustomerVehicleId);
                        ValidateDuplicateEdit(edit);
                        var firmwareId = Guid.NewGuid();
                        var newVariantId = Guid.NewGuid();
                        var newProvenanceId = Guid.NewGuid();
                        firmware.Add(new FirmwareRecord(firmwareId, edit.Metadata));
                        variants.Add(new SyncVariant(newVariantId, firmwareId, sourceVariant.BinaryId,
                            newProvenanceId, edit.State, edit.Label));
                        provenance.Add(new ProvenanceRecord(newProvenanceId, sourceVariant.BinaryId,
                            item.Filename, edit.Source, edit.ObservedAt, DateTimeOffset.UtcNow, edit.Note));
                        // ValidateDuplicateEdit already requires a name for Developer, so every
                        // Developer record gets a solution entry here.
                        if (edit.State == FirmwareState.Developer && !string.IsNullOrWhiteSpace(edit.ModificationName))
                            solutions.Add(new SolutionVariant(Guid.NewGuid(), newVariantId, edit.ModificationName));
                        // The new variant is linked to the matched local variant as a Duplicate,
                        // with an annotation on that relationship.
                        var relationshipId = Guid.NewGuid();
                        relationships.Add(new FirmwareRelationship(relationshipId, newVariantId,
                            item.ExistingVariantId, RelationshipKind.Duplicate));
                        annotations.Add(new SyncRelationshipAnnotation(relationshipId, 1, ""));
                        if (edit.ParentOriginalId is { } parentOriginalId)
                        {
                            // If the parent is itself an incoming duplicate, the Modification link
                            // goes to its local counterpart. Otherwise the given id is used
                            // unchanged.
                            var parentId = duplicateItems.TryGetValue(parentOriginalId, out var mapped)
                                ? mapped.ExistingVariantId : parentOriginalId;
                            relationships.Add(new FirmwareRelationship(Guid.NewGuid(), newVariantId,
                                parentId, RelationshipKind.Modification));
                        }
                        if (edit.CustomerVehicleId is { } vehicleId)
                            associations.Add(new SyncAssociation(vehicleId, newProvenanceId, DateTimeOffset.UtcNow));
                    }
                    break;
            }
        }

        // Cleanup after all decisions have run. Provenance and associations are dropped only for
        // Skip, and firmware and annotations are dropped once nothing references them.
        var usedFirmware = variants.Select(x => x.FirmwareId).ToHashSet();
        provenance.RemoveAll(x => droppedProvenance.Contains(x.ProvenanceId));
        firmware.RemoveAll(x => !usedFirmware.Contains(x.FirmwareId));
        associations.RemoveAll(x => droppedProvenance.Contains(x.ProvenanceId));
        var usedRelationshipIds = relationships.Select(x => x.RelationshipId).ToHashSet();
        annotations.RemoveAll(x => !usedRelationshipIds.Contains(x.RelationshipId));
        // A binary is kept if any variant, provenance row, bundle file or non-archived source
        // artifact still uses it. For example, a skipped variant's binary is removed unless one of
        // these still names it.
        var usedBinaries = variants.Select(x => x.BinaryId)
            .Concat(provenance.Select(x => x.BinaryId))
            .Concat(bundleFiles.Select(x => x.BinaryId))
            .Concat(incoming.SourceArtifacts.Where(x => !x.Archived).Select(x => x.BinaryId))
            .ToHashSet();
        // All other incoming collections pass through unchanged.
        return incoming with
        {
            Binaries = incoming.Binaries.Where(x => usedBinaries.Contains(x.BinaryId)).ToArray(),
            Provenance = provenance, Firmware = firmware, Variants = variants,
            Solutions = solutions, Relationships = relationships,
            RelationshipAnnotations = annotations, Associations = associations,
            BundleFiles = bundleFiles, SourceFirmwareRelations = sourceRelations,
            GeneratedSolutionLineage = lineage
        };
    }

    /// <summary>
    /// Applies Merge decisions on the local side. The local firmware metadata takes the incoming
    /// metadata under its own id, the incoming provenance is added, and the local variant points to
    /// it with the incoming state and label. Decisions with other choices are ignored here.
    /// </summary>
    public static SyncDataset ApplyExactDuplicateMetadataMerges(SyncDataset local, SyncDataset incoming,
        IReadOnlyDictionary<Guid, BackupDuplicateDecision> decisions)
    {
        // With no decisions the local dataset is returned unchanged.
        if (decisions.Count == 0) return local;
        var duplicateItems = ExactDuplicates(local, incoming).ToDictionary(x => x.IncomingVariantId);
        var incomingVariants = incoming.Variants.ToDictionary(x => x.VariantId);
        var incomingFirmware = incoming.Firmware.ToDictionary(x => x.FirmwareId);
        var incomingProvenance = incoming.Provenance.ToDictionary(x => x.ProvenanceId);
        var localVariants = local.Variants.ToDictionary(x => x.VariantId);
        var localFirmware = local.Firmware.ToDictionary(x => x.FirmwareId);
        var localProvenance = local.Provenance.ToDictionary(x => x.ProvenanceId);
        foreach (var selected in decisions.Where(x => x.Value.Choice == BackupDuplicateChoice.Merge))
        {
            // Pairs come from ExactDuplicates on the same two datasets, so the local variant
            // should exist. A key outside the pairing throws.
            if (!duplicateItems.TryGetValue(selected.Key, out var item) ||
                !localVariants.TryGetValue(item.ExistingVariantId, out var existingVariant))
                throw new SyncPackageException("An exact-duplicate choice does not belong to this backup preview.");
            var incomingVariant = incomingVariants[item.IncomingVariantId];
            var incomingMeta = incomingFirmware[incomingVariant.FirmwareId];
            // Provenance keeps its incoming id but is rebound to the local binary id. The incoming
            // binary may be a different row with the same SHA-256.
            var incomingProv = incomingProvenance[incomingVariant.ProvenanceId] with { BinaryId = existingVariant.BinaryId };
            localFirmware[existingVariant.FirmwareId] = incomingMeta with { FirmwareId = existingVariant.FirmwareId };
            localProvenance[incomingProv.ProvenanceId] = incomingProv;
            localVariants[existingVariant.VariantId] = existingVariant with
            {
                ProvenanceId = incomingProv.ProvenanceId,
                State = incomingVariant.State,
                Label = incomingVariant.Label
            };
        }
        // Rows come from the keyed dictionaries, so each id appears once. Merged rows replace the
        // old ones and new provenance is added.
        return local with
        {
            Firmware = localFirmware.Values.ToArray(),
            Provenance = localProvenance.Values.ToArray(),
            Variants = localVariants.Values.ToArray()
        };
    }

    /// <summary>
    /// Pairs each active incoming variant with at most one active local variant on a binary with
    /// the same SHA-256. The first pass pairs equal variant ids. The second gives each remaining
    /// variant the first unused local variant with the same state, or else any unused one. For
    /// example, local A(X), B(Y) and incoming A, I2(Y), I3(Y) give A→A, I2→B, and I3 stays
    /// unpaired.
    /// </summary>
    private static IReadOnlyList<BackupExactDuplicate> ExactDuplicates(SyncDataset local, SyncDataset incoming)
    {
        // An incoming SHA is a duplicate only while the local backup has an
        // active variant on that binary.
        var activeLocalBinaryIds = local.Variants.Where(x => x.ArchivedAt is null)
            .Select(x => x.BinaryId).ToHashSet();
        // Only binaries of active local variants qualify. ToDictionary throws if two of them share
        // a hash, ignoring case.
        var localBySha = local.Binaries.Where(x => activeLocalBinaryIds.Contains(x.BinaryId))
            .ToDictionary(x => x.Sha256, StringComparer.OrdinalIgnoreCase);
        var incomingById = incoming.Binaries.ToDictionary(x => x.BinaryId);
        var localVariantsByBinary = local.Variants.Where(x => x.ArchivedAt is null)
            .GroupBy(x => x.BinaryId).ToDictionary(x => x.Key, x => x.ToArray());
        var incomingFirmware = incoming.Firmware.ToDictionary(x => x.FirmwareId);
        var incomingProvenance = incoming.Provenance.ToDictionary(x => x.ProvenanceId);
        // Where several rows exist, the first in list order wins: solution name per variant,
        // Modification parent per variant and vehicle per provenance.
        var solutions = incoming.Solutions.GroupBy(x => x.VariantId)
            .ToDictionary(x => x.Key, x => x.First().ModificationName);
        var parentByVariant = incoming.Relationships
            .Where(x => x.Kind == RelationshipKind.Modification)
            .GroupBy(x => x.FromVariantId)
            .ToDictionary(x => x.Key, x => (Guid?)x.First().ToVariantId);
        var provenanceVehicles = incoming.Associations
            .GroupBy(x => x.ProvenanceId)
            .ToDictionary(x => x.Key, x => (Guid?)x.First().VehicleId);
        var incomingVariants = incoming.Variants.Where(x => x.ArchivedAt is null).ToArray();
        var matches = new Dictionary<Guid, SyncVariant>();
        var usedLocal = new HashSet<Guid>();
        // Prefer the local variant with the same ID.
        foreach (var incomingVariant in incomingVariants)
            if (incomingById.TryGetValue(incomingVariant.BinaryId, out var exact) &&
                localBySha.TryGetValue(exact.Sha256, out var localBinary))
            {
                // Only pairs reached in this first pass check that the sizes agree.
                if (exact.Size != localBinary.Size)
                    throw new SyncPackageException("One SHA-256 has conflicting lengths.");
                var localVariant = (localVariantsByBinary.GetValueOrDefault(localBinary.BinaryId) ?? [])
                    .FirstOrDefault(x => x.VariantId == incomingVariant.VariantId);
                // The Add check keeps a local variant from being claimed twice.
                if (localVariant is not null && usedLocal.Add(localVariant.VariantId))
                    matches[incomingVariant.VariantId] = localVariant;
            }

        foreach (var incomingVariant in incomingVariants.Where(x => !matches.ContainsKey(x.VariantId)))
            if (incomingById.TryGetValue(incomingVariant.BinaryId, out var incomingBinary) &&
                localBySha.TryGetValue(incomingBinary.Sha256, out var localBinary))
            {
                // A matching state is preferred. Without one, any unused local variant on the
                // binary is taken.
                var localVariant = (localVariantsByBinary.GetValueOrDefault(localBinary.BinaryId) ?? [])
                    .FirstOrDefault(x => !usedLocal.Contains(x.VariantId) && x.State == incomingVariant.State) ??
                    (localVariantsByBinary.GetValueOrDefault(localBinary.BinaryId) ?? [])
                    .FirstOrDefault(x => !usedLocal.Contains(x.VariantId));
                if (localVariant is not null)
                {
                    usedLocal.Add(localVariant.VariantId);
                    matches[incomingVariant.VariantId] = localVariant;
                }
            }

        var duplicates = new List<BackupExactDuplicate>();
        // Results follow the incoming variant order. Lookups into the incoming provenance and
        // firmware throw if a paired variant names a missing row.
        foreach (var incomingVariant in incomingVariants.Where(x => matches.ContainsKey(x.VariantId)))
        {
            var incomingBinary = incomingById[incomingVariant.BinaryId];
            var localVariant = matches[incomingVariant.VariantId];
            var provenance = incomingProvenance[incomingVariant.ProvenanceId];
            duplicates.Add(new BackupExactDuplicate(
                incomingVariant.VariantId, localVariant.VariantId, incomingBinary.Sha256, incomingBinary.Size,
                provenance.OriginalFilename, incomingFirmware[incomingVariant.FirmwareId].UserMetadata,
                incomingVariant.State, incomingVariant.Label, solutions.GetValueOrDefault(incomingVariant.VariantId) ?? "",
                parentByVariant.GetValueOrDefault(incomingVariant.VariantId), provenance.Source,
                provenance.ObservedAt, provenance.Note, provenanceVehicles.GetValueOrDefault(provenance.ProvenanceId)));
        }
        return duplicates;
    }


    /// <summary>
    /// An incoming customer with the same id and equal compared fields is replaced by the local
    /// record. Fields that SameCustomerData does not compare, such as UpdatedAt, then take the
    /// local values.
    /// </summary>
    private static SyncDataset NormalizeEquivalentCustomerAuditState(SyncDataset local, SyncDataset incoming)
    {
        var localCustomers = local.Customers.ToDictionary(x => x.CustomerId);
        var customers = incoming.Customers.Select(x => localCustomers.TryGetValue(x.CustomerId, out var dataLocal) && SameCustomerData(dataLocal, x) ? dataLocal : x).ToArray();
        return incoming with { Customers = customers };
    }

    /// <summary>
    /// Compares with ordinal string equality, so null and "" count as different values.
    /// </summary>
    private static bool SameCustomerData(Customer left, Customer right) =>
        left.CustomerId == right.CustomerId && left.DisplayName == right.DisplayName && left.Phone == right.Phone &&
        left.Email == right.Email && left.FirstName == right.FirstName && left.LastName == right.LastName &&
        left.Company == right.Company && left.SecondaryPhone == right.SecondaryPhone && left.Address == right.Address &&
        left.City == right.City && left.PostalCode == right.PostalCode && left.Country == right.Country &&
        left.Notes == right.Notes && left.Avatar == right.Avatar;

    /// <summary>
    /// Lets an active backup row restore an archived local row with the same variant id. It
    /// overwrites the local variant with the incoming one, together with its firmware, provenance,
    /// solutions, relationships, annotations, associations and bundle files. For example, local V
    /// archived and incoming V active give V active with incoming data, while other local rows
    /// stay.
    /// </summary>
    private static SyncDataset PrepareLocalForActiveRestores(SyncDataset local, SyncDataset incoming)
    {
        // An active incoming variant is authoritative over an archived local
        // row with the same lineage ID. Keep the rest of the local history.
        var incomingActive = incoming.Variants.Where(x => x.ArchivedAt is null)
            .ToDictionary(x => x.VariantId);
        var restoreIds = local.Variants.Where(x => x.ArchivedAt is not null && incomingActive.ContainsKey(x.VariantId))
            .Select(x => x.VariantId).ToHashSet();
        // With nothing to restore, the local dataset is returned unchanged.
        if (restoreIds.Count == 0) return local;
        var restored = incoming.Variants.Where(x => restoreIds.Contains(x.VariantId)).ToArray();
        var firmwareIds = restored.Select(x => x.FirmwareId).ToHashSet();
        var provenanceIds = restored.Select(x => x.ProvenanceId).ToHashSet();
        return local with
        {
            Variants = Replace(local.Variants, restored, x => x.VariantId),
            Firmware = Replace(local.Firmware, incoming.Firmware.Where(x => firmwareIds.Contains(x.FirmwareId)), x => x.FirmwareId),
            Provenance = Replace(local.Provenance, incoming.Provenance.Where(x => provenanceIds.Contains(x.ProvenanceId)), x => x.ProvenanceId),
            Solutions = Replace(local.Solutions, incoming.Solutions.Where(x => restoreIds.Contains(x.VariantId)), x => x.SolutionId),
            Relationships = Replace(local.Relationships, incoming.Relationships.Where(x =>
                restoreIds.Contains(x.FromVariantId) || restoreIds.Contains(x.ToVariantId)), x => x.RelationshipId),
            RelationshipAnnotations = Replace(local.RelationshipAnnotations,
                incoming.RelationshipAnnotations.Where(x => incoming.Relationships.Any(r => r.RelationshipId == x.RelationshipId &&
                    (restoreIds.Contains(r.FromVariantId) || restoreIds.Contains(r.ToVariantId)))), x => x.RelationshipId),
            Associations = Replace(local.Associations, incoming.Associations.Where(x => provenanceIds.Contains(x.ProvenanceId)),
                x => (x.VehicleId, x.ProvenanceId)),
            BundleFiles = Replace(local.BundleFiles, incoming.BundleFiles.Where(x => restoreIds.Contains(x.OwnerVariantId)),
                x => x.ComponentId)
        };
    }

    /// <summary>
    /// Keeps one entry per variant and trimmed modification name, ignoring case, with the first
    /// occurrence kept. For example, (V, "Stage1") and (V, " stage1 ") become one entry. If the
    /// preferred list has (V, "STAGE1"), that entry is used instead.
    /// </summary>
    private static SyncDataset NormalizeSolutions(SyncDataset dataset, IReadOnlyList<SolutionVariant>? preferred = null)
    {
        // One entry per variant and name; an entry from the preferred list wins.
        var target = (preferred ?? Array.Empty<SolutionVariant>())
            .GroupBy(SolutionPair, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var solutions = new List<SolutionVariant>();
        foreach (var item in dataset.Solutions)
        {
            var key = SolutionPair(item);
            if (!seen.Add(key)) continue;
            solutions.Add(target.TryGetValue(key, out var preferredItem) ? preferredItem : item);
        }
        return dataset with { Solutions = solutions };
    }

    /// <summary>
    /// The variant id is written as 32 hex digits and a NUL separates it from the name, so the two
    /// parts cannot run together.
    /// </summary>
    private static string SolutionPair(SolutionVariant solution) =>
        $"{solution.VariantId:N}\0{solution.ModificationName.Trim()}";

    /// <summary>
    /// Upserts by key: a replacement overwrites the current row with the same key, and a new key is
    /// added. ToDictionary throws if the current rows repeat a key.
    /// </summary>
    private static IReadOnlyList<T> Replace<T, TKey>(IEnumerable<T> current, IEnumerable<T> replacements,
        Func<T, TKey> key) where TKey : notnull
    {
        var dict = current.ToDictionary(key);
        foreach (var replacement in replacements) dict[key(replacement)] = replacement;
        return dict.Values.ToArray();
    }

    /// <summary>
    /// Accepts only defined states. A parent requires the Developer state, and Developer requires a
    /// non-blank modification name.
    /// </summary>
    private static void ValidateDuplicateEdit(BackupDuplicateEdit edit)
    {
        if (!Enum.IsDefined(edit.State) ||
            (edit.ParentOriginalId is not null && edit.State != FirmwareState.Developer) ||
            (edit.State == FirmwareState.Developer && string.IsNullOrWhiteSpace(edit.ModificationName)))
            throw new SyncPackageException("Invalid exact-duplicate logical metadata.");
    }

    /// <summary>
    /// A choice that is absent, KeepLocal or Skip returns the current rows. Merge combines local
    /// and incoming rows with the merge function, or keeps the local row when there is none. Any
    /// other choice takes the incoming row. Only keys present on both sides change, and
    /// incoming-only rows are not added.
    /// </summary>
    private static IReadOnlyList<T> Resolve<T, TKey>(IReadOnlyList<T> current, IReadOnlyList<T> incoming,
        Func<T, TKey> key, string type, IReadOnlyDictionary<string, BackupConflictChoice> resolutions, Func<T, T, T>? merge = null)
        where TKey : notnull
        where T : class
    {
        if (!resolutions.TryGetValue(type, out var choice) || choice is BackupConflictChoice.KeepLocal or BackupConflictChoice.Skip)
            return current;
        var replacements = incoming.ToDictionary(key);
        var dict = current.ToDictionary(key);
        foreach (var item in replacements)
            if (dict.TryGetValue(item.Key, out var oldValue)) dict[item.Key] = choice == BackupConflictChoice.Merge
                ? (merge is null ? oldValue : merge(oldValue, item.Value))
                : item.Value;
        return dict.Values.ToArray();
    }

    /// <summary>
    /// Fills blank local fields from the incoming record and keeps the later UpdatedAt. For
    /// example, local Phone "" and incoming "123" give "123", while a non-blank local Email stays.
    /// </summary>
    private static Customer MergeCustomer(Customer local, Customer incoming) =>
        local with
        {
            DisplayName = Pick(local.DisplayName, incoming.DisplayName),
            FirstName = Pick(local.FirstName, incoming.FirstName),
            LastName = Pick(local.LastName, incoming.LastName),
            Company = Pick(local.Company, incoming.Company),
            Phone = Pick(local.Phone, incoming.Phone),
            SecondaryPhone = Pick(local.SecondaryPhone, incoming.SecondaryPhone),
            Email = Pick(local.Email, incoming.Email),
            Address = Pick(local.Address, incoming.Address),
            City = Pick(local.City, incoming.City),
            PostalCode = Pick(local.PostalCode, incoming.PostalCode),
            Country = Pick(local.Country, incoming.Country),
            Notes = Pick(local.Notes, incoming.Notes),
            Avatar = Pick(local.Avatar, incoming.Avatar),
            UpdatedAt = local.UpdatedAt > incoming.UpdatedAt ? local.UpdatedAt : incoming.UpdatedAt
        };

    /// <summary>
    /// Same fill rule as customers. Non-blank local values are kept, and id and all other
    /// properties stay local.
    /// </summary>
    private static CustomerVehicle MergeVehicle(CustomerVehicle local, CustomerVehicle incoming) =>
        local with
        {
            Vin = Pick(local.Vin, incoming.Vin), Registration = Pick(local.Registration, incoming.Registration),
            Make = Pick(local.Make, incoming.Make), Model = Pick(local.Model, incoming.Model),
            Generation = Pick(local.Generation, incoming.Generation), Year = Pick(local.Year, incoming.Year),
            Engine = Pick(local.Engine, incoming.Engine), Note = Pick(local.Note, incoming.Note),
            EngineCode = Pick(local.EngineCode, incoming.EngineCode), EcuManufacturer = Pick(local.EcuManufacturer, incoming.EcuManufacturer),
            EcuFamily = Pick(local.EcuFamily, incoming.EcuFamily),
            Hw = Pick(local.Hw, incoming.Hw), Sw = Pick(local.Sw, incoming.Sw)
        };

    /// <summary>
    /// Whitespace counts as blank. If both values are blank, the incoming one is returned, which
    /// may be null.
    /// </summary>
    private static string? Pick(string? local, string? incoming) => string.IsNullOrWhiteSpace(local) ? incoming : local;
}
