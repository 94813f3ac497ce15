/*
 * Builds new binaries by carrying byte-level patches from ready variants of an original reference
 * onto a target binary, and saves the result as a new ready variant. AvailabilityAsync builds the
 * candidate options from the metadata library. When a target is given, it also splits those
 * options into ones that can still be selected and ones already present. MatchAsync and
 * GenerateAsync both resolve a selection through ResolveAsync and then run the same build path:
 * BuildDemoAsync, then BuildTargetRepresentationDemoAsync, then MapSourceToTargetAsync. This means
 * a match report and a saved variant agree on conflicts. Each public entry runs inside Guard,
 * which checks feature access first and turns failures into Outcome codes with an audit entry.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DORSANOR.Domain;

namespace DORSANOR.Application;

public sealed class SolutionComposerService : ISolutionComposer
{
    private IMetadataRepository _metadata;
    private IVaultStore _vault;
    private IExternalExportWriter _exports;
    private IAuditLog _log;
    /// <summary>
    /// Optional. When null, Guard skips the LocalUse check and GenerateAsync skips consuming a
    /// configuration write.
    /// </summary>
    private IDorsanorFeatureAccess? _featureAccess;
    /// <summary>
    /// Optional. When null, AvailabilityAsync returns without SourceCandidates.
    /// </summary>
    private IProjectSourceService? _projectSources;
    /// <summary>
    /// Optional. It is notified only after an import session has committed.
    /// </summary>
    private IPersistentChangeNotifier? _changes;

    public SolutionComposerService(IMetadataRepository metadata, IVaultStore vault, IExternalExportWriter exports, IAuditLog log, IDorsanorFeatureAccess? featureAccess = null, IProjectSourceService? projectSources = null, IPersistentChangeNotifier? changes = null) { _metadata = metadata; _vault = vault; _exports = exports; _log = log; _featureAccess = featureAccess; _projectSources = projectSources; _changes = changes; }

    /// <summary>
    /// Throws InvalidInput, which Guard turns into a failed Outcome, unless the id names an entry
    /// in the OriginalReference state. Options are split into base stages and additional functions
    /// after selection.
    /// </summary>
    public Task<Outcome<SolutionComposerAvailability>> AvailabilityAsync(Guid originalVariantId, string? targetOriginalSha256 = null, Guid? targetVariantId = null, CancellationToken ct = default) => Guard(async () =>
    {
        var library = await _metadata.ListAsync(ct: ct);
        var original = library.SingleOrDefault(x => x.Variant.VariantId == originalVariantId && x.Variant.State == FirmwareState.OriginalReference) ?? throw new OperationFailure(ErrorCode.InvalidInput);
        // A null or blank target becomes the empty string, which every later check reads as "no
        // target".
        var target = targetOriginalSha256?.Trim() ?? "";
        // Original representations and variant bytes are read once here and passed to both
        // BuildOptionsAsync and EvaluateTargetAsync, so each binary is pulled from the vault at
        // most once per call.
        var representations = await ReadOriginalRepresentationsAsync(original, ct);
        var variantBytes = new Dictionary<Guid, byte[]>();
        var options = await BuildOptionsAsync(original, library, ct, representations, variantBytes);
        var applied = Array.Empty<SolutionComposerOption>();
        SolutionComposerOption[] selectable;
        if (target.Length > 0)
        {
            var evaluation = await EvaluateTargetAsync(original, target, targetVariantId, options, library, ct, representations, variantBytes);
            selectable = evaluation.Selectable;
            applied = evaluation.Applied;
        }
        else selectable = options.OrderBy(x => x.ModificationName, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.VersionLabel, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.VariantId).ToArray();
        var availability = new SolutionComposerAvailability(original, selectable.Where(x => x.IsBaseStage).ToArray(), selectable.Where(x => !x.IsBaseStage).ToArray(), target) { AppliedOptions = applied, TargetVariantId = targetVariantId };
        if (_projectSources is null) return availability;
        var sources = await _projectSources.CandidatesAsync(originalVariantId, target, ct);
        if (!sources.Succeeded) return availability; // cross-file usage optional; single-file still useful
        // Names are trimmed and compared ignoring case, so a project candidate labelled like an
        // already-applied modification is not offered a second time.
        var alreadyInConfig = new HashSet<string>(applied.Select(x => Normalize(x.ModificationName)), StringComparer.OrdinalIgnoreCase);
        return availability with { SourceCandidates = sources.Value.Where(x => !alreadyInConfig.Contains(Normalize(x.Solution.SemanticLabel))).ToArray() };
    }, "SolutionComposerAvailability");

    /// <summary>
    /// Reports ready variants that already equal the selection, plus whether a new one could be
    /// built. Selection problems come back as a reason string inside a successful Outcome, not as a
    /// failure code.
    /// </summary>
    public Task<Outcome<SolutionComposerMatch>> MatchAsync(SolutionComposerSelection selection, CancellationToken ct = default) => Guard(async () =>
    {
        (LibraryEntry original, IReadOnlyList<SolutionComposerOption> sources, IReadOnlyList<LibraryEntry> library) resolved;
        // An unresolvable selection, such as an unknown id or a duplicate function, is reported as
        // NonDeterministicSource rather than as an error.
        try { resolved = await ResolveAsync(selection, ct); }
        catch (OperationFailure failure) when (failure.Code == ErrorCode.InvalidInput) { return new SolutionComposerMatch(Array.Empty<LibraryEntry>(), false, "NonDeterministicSource"); }
        var (original, sources, library) = resolved;
        if (sources.Count == 0) return new SolutionComposerMatch(Array.Empty<LibraryEntry>(), false, "NoSelection");
        var wanted = sources.Select(x => Normalize(x.ModificationName)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // ResolveAsync adds at most one base-stage option, so SingleOrDefault cannot find two
        // here.
        var selectedStage = sources.SingleOrDefault(x => x.IsBaseStage);
        // Relationships are fetched only when a stage was selected, because only
        // MatchesSelectedStageVersion reads them.
        var relationships = selectedStage is null ? Array.Empty<FirmwareRelationship>() : await _metadata.RelationshipsAsync(ct);
        // Existing ready variants are listed only when there is no separate target. Their
        // modification set must equal the wanted set exactly. For example, a variant labelled
        // "Stage 1 + Pops" with no name list matches the wanted set {Stage 1, Pops}.
        var ready = selection.TargetOriginalSha256.Length > 0 ? Array.Empty<LibraryEntry>() : library.Where(x => x.Variant.State == FirmwareState.ReadyVariant && x.ParentOriginalId == original.Variant.VariantId)
            .Where(x => NormalizeMany(x.ModificationNames.Count > 0 ? x.ModificationNames : new[] { x.ModificationName }).SetEquals(wanted))
            .Where(x => selectedStage is null || MatchesSelectedStageVersion(x, selectedStage, relationships)).ToArray();
        var reason = ValidateSources(original, sources);
        if (reason is null)
        {
            // This is a dry run whose bytes are discarded. It proves the selection composes
            // without overlap and that every source maps deterministically onto the target.
            try { _ = await BuildDemoAsync(original, sources, selection.TargetOriginalSha256, selection.TargetVariantId, ct); }
            catch (OperationFailure failure) when (failure.Code is ErrorCode.InvalidInput or ErrorCode.MetadataConflict) { reason = failure.Code == ErrorCode.MetadataConflict ? "OverlapConflict" : "NonDeterministicSource"; }
        }
        // Succeeded is true exactly when no reason was recorded.
        return new SolutionComposerMatch(ready, reason is null, reason);
    }, "SolutionComposerMatch");

    /// <summary>
    /// Export first persists a new variant through GenerateAsync, using the destination's file name
    /// as the provenance file name. It then streams that stored, verified binary out, so every
    /// export also leaves a variant in the library.
    /// </summary>
    public Task<Outcome<bool>> ExportDemoAsync(SolutionComposerSelection selection, string destination, CancellationToken ct = default) => Guard(async () =>
    {
        var generated = await GenerateAsync(selection, Path.GetFileName(destination), ct);
        if (!generated.Succeeded) throw new OperationFailure(generated.Error);
        var binary = await _metadata.GetVariantBinaryAsync(generated.Value, ct) ?? throw new OperationFailure(ErrorCode.PersistenceFailure);
        await _exports.WriteAsync(destination, output => _vault.CopyVerifiedAsync(binary, output, ct), ct);
        // The variant id is logged as 32 hex digits without hyphens.
        _log.Write("SolutionComposer", "DemoExported", generated.Value.ToString("N"));
        return true;
    }, "SolutionComposerDemoExport");

    private async Task<byte[]> BuildDemoAsync(LibraryEntry original, IReadOnlyList<SolutionComposerOption> sources, string targetOriginalSha256, Guid? targetVariantId, CancellationToken ct)
    {
        // An empty target means composing onto the original's own main binary.
        var target = targetOriginalSha256.Length > 0 ? targetOriginalSha256 : original.Binary.Sha256;
        return await BuildTargetRepresentationDemoAsync(original, sources, target, targetVariantId, ct);
    }

    /// <summary>
    /// Runs in this order: resolve, build the bytes, check capacity and allowance, open an import
    /// session, store or reuse the payload, save records and links, then commit. The created and
    /// committed flags let the finally block remove a payload stored by this call if anything
    /// before the commit throws.
    /// </summary>
    public Task<Outcome<Guid>> GenerateAsync(SolutionComposerSelection selection, string filename, CancellationToken ct = default) => Guard(async () =>
    {
        var (original, sources, library) = await ResolveAsync(selection, ct);
        if (ValidateSources(original, sources) is not null) throw new OperationFailure(ErrorCode.InvalidInput);
        var output = await BuildDemoAsync(original, sources, selection.TargetOriginalSha256, selection.TargetVariantId, ct);
        BinaryObject? binary = null;
        var created = false; var committed = false;
        try
        {
            // Convert.ToHexString yields upper-case hex. This digest identifies the binary in the
            // store.
            var sha = Convert.ToHexString(SHA256.HashData(output));
            // The capacity check runs first, so if it throws, ConsumeConfigurationAsync is not
            // reached.
            await FirmwareCapacity.EnsureAsync(_metadata, _featureAccess, [sha], ct);
            if (_featureAccess is not null)
            {
                var writeDecision = await _featureAccess.ConsumeConfigurationAsync(ct);
                if (!writeDecision.Allowed) throw new OperationFailure(writeDecision.Error);
            }
            await using var session = await _metadata.BeginImportAsync(ct);
            // Identical bytes already known to the store are reused instead of stored again, and
            // isNew tells SaveAsync whether to insert the binary record.
            binary = await session.FindAsync(sha, ct);
            var isNew = binary is null;
            if (binary is null)
            {
                await using var input = new MemoryStream(output, false);
                var storedName = await _vault.StoreAsync(input, new FileAnalysis(output.LongLength, sha, "Unknown", ConfidenceLevel.Confirmed, ChecksumStatus.Unconfirmed), ct);
                binary = new BinaryObject(Guid.NewGuid(), sha, output.LongLength, storedName, DateTimeOffset.UtcNow); created = true;
            }
            else if (!await _vault.PayloadExistsAsync(binary, ct))
            {
                // The binary record exists but its payload is missing from the vault, so the
                // payload is rewritten from the composed bytes. created stays false, so the
                // cleanup will not delete this payload.
                await using var restore = new MemoryStream(output, false);
                await _vault.RestoreAsync(restore, binary, new FileAnalysis(output.LongLength, sha, "Unknown", ConfidenceLevel.Confirmed, ChecksumStatus.Unconfirmed), ct);
            }
            // Single throws when the given target variant id is not in the library, and Guard
            // reports that as PersistenceFailure.
            var target = selection.TargetVariantId is { } variantId ? library.Single(x => x.Variant.VariantId == variantId) : original;
            // Only a ready-variant target contributes its existing modification names. An original
            // target contributes none.
            var applied = target.Variant.State != FirmwareState.ReadyVariant ? Array.Empty<string>() : (target.ModificationNames.Count > 0 ? target.ModificationNames : new[] { target.ModificationName });
            var names = NormalizeMany(applied);
            // The set ignores case, so a selected name already applied on the target is not listed
            // twice.
            foreach (var option in sources) names.Add(option.ModificationName);
            var now = DateTimeOffset.UtcNow;
            // Names are joined with " + ", which NormalizeMany splits again, so the new variant
            // later reads back as the same set. For example, target "Stage 1" plus source "Pops"
            // gives "Stage 1 + Pops".
            var variant = new FirmwareVariant(Guid.NewGuid(), Guid.NewGuid(), binary.BinaryId, FirmwareState.ReadyVariant, string.Join(" + ", names), false) { SyncEnabled = false, SyncRecipientDeviceIds = Array.Empty<string>() };
            // The provenance note states that patches are byte-proven but checksums were not
            // verified, and it records which target hash they were applied to.
            var provenance = new ProvenanceRecord(Guid.NewGuid(), binary.BinaryId, Path.GetFileName(filename), "Configuration", now, now, "Byte-proven patches; ECU checksum/CVN not verified. Target SHA-256: " + (selection.TargetOriginalSha256.Length > 0 ? selection.TargetOriginalSha256 : original.Binary.Sha256));
            // The target's user metadata is copied, but the checksum status is forced to
            // Unconfirmed because the composed bytes have not been checksummed.
            await session.SaveAsync(binary, isNew, provenance, new FirmwareRecord(variant.FirmwareId, target.Firmware.UserMetadata with { ChecksumStatus = ChecksumStatus.Unconfirmed }), variant, names.Select(x => new SolutionVariant(Guid.NewGuid(), variant.VariantId, x)).ToArray(), ct);
            await session.SaveLinksAsync(variant.VariantId, provenance.ProvenanceId, new ImportRequest("", new FileAnalysis(output.LongLength, sha, "Unknown", ConfidenceLevel.Confirmed, ChecksumStatus.Unconfirmed), target.Firmware.UserMetadata, FirmwareState.ReadyVariant, variant.Label, variant.Label, "Configuration", now, provenance.Note, original.Variant.VariantId, null, false, null, null), ct);
            // Links the new variant as derived from every source and from the target. Distinct
            // keeps one link when a source is also the target. MatchesSelectedStageVersion reads
            // these links later.
            foreach (var id in sources.Select(x => x.VariantId).Append(target.Variant.VariantId).Distinct()) await session.SaveDerivedRelationshipAsync(variant.VariantId, id, ct);
            await session.CommitAsync(ct); committed = true;
            // The notification is raised only after the commit has succeeded.
            _changes?.Committed("ConfigurationGenerated");
            return variant.VariantId;
        }
        finally
        {
            // The composed bytes are wiped whether or not the save succeeded.
            CryptographicOperations.ZeroMemory(output);
            // CancellationToken.None lets the cleanup run even when ct has already been cancelled.
            if (created && !committed && binary is not null) await _vault.DeletePayloadAsync(binary, CancellationToken.None);
        }
    }, "SolutionComposerGenerate");

    /// <summary>
    /// Starts from a copy of the target's current bytes and applies each source's mapped writes in
    /// order. A write conflicts when the byte already differs from the baseline and from the new
    /// value. For example, baseline 0x10 and current 0x20 with a write of 0x30 throws
    /// MetadataConflict, while a write of 0x20 is accepted. Later sources see earlier writes, so
    /// two sources writing different values to one offset conflict.
    /// </summary>
    private async Task<byte[]> BuildTargetRepresentationDemoAsync(LibraryEntry original, IReadOnlyList<SolutionComposerOption> sources, string targetOriginalSha256, Guid? targetVariantId, CancellationToken ct)
    {
        var library = await _metadata.ListAsync(ct: ct);
        var target = await ReadTargetAsync(original, targetOriginalSha256, targetVariantId, library, ct);
        var targetOriginal = target.Baseline;
        var result = (byte[])target.Current.Clone();
        foreach (var option in sources)
        {
            var writes = await MapSourceToTargetAsync(original, option, targetOriginal, ct);
            foreach (var write in writes)
            {
                if (result[write.Key] != targetOriginal[write.Key] && result[write.Key] != write.Value) throw new OperationFailure(ErrorCode.MetadataConflict);
                result[write.Key] = write.Value;
            }
        }
        foreach (var source in sources)
        {
            // For sources with checksum evidence (certified, CVN missing, or failed), the finished
            // result must equal that source's bytes exactly, so such a source composes only when
            // no other byte ends up different.
            var sourceStatus = library.Single(x => x.Variant.VariantId == source.VariantId).Firmware.UserMetadata.ChecksumStatus;
            if (sourceStatus is ChecksumStatus.Certified or ChecksumStatus.ChecksumKnownCvnMissing or ChecksumStatus.CertificationFailed)
            {
                var sourceBytes = await ReadVariantAsync(source.VariantId, ct);
                // Strict policy: certified/rejected evidence must be byte-identical after the conflict policy is applied.
                if (!result.AsSpan().SequenceEqual(sourceBytes)) throw new OperationFailure(ErrorCode.MetadataConflict);
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the target's current bytes, the original representation to diff against, and the
    /// ready variant the target is known to be. An unknown hash throws InvalidInput.
    /// </summary>
    private async Task<TargetContext> ReadTargetAsync(LibraryEntry original, string targetSha, Guid? targetVariantId, IReadOnlyList<LibraryEntry> library, CancellationToken ct, IReadOnlyList<OriginalRepresentation>? knownRepresentations = null)
    {
        var targetBinary = await _metadata.FindBinaryAsync(targetSha, ct) ?? throw new OperationFailure(ErrorCode.InvalidInput);
        var current = await ReadAsync(targetBinary, ct);
        var originals = knownRepresentations ?? await ReadOriginalRepresentationsAsync(original, ct);
        var modifiedCandidates = library.Where(x => x.Binary.BinaryId == targetBinary.BinaryId && x.Variant.State == FirmwareState.ReadyVariant && x.ParentOriginalId == original.Variant.VariantId).ToArray();
        // With an explicit variant id, that id must be among the ready variants stored with these
        // bytes, or the result is null. Without one, a single candidate is used and several leave
        // it null.
        var modified = targetVariantId is { } identifiedVariantId ? modifiedCandidates.SingleOrDefault(x => x.Variant.VariantId == identifiedVariantId) : modifiedCandidates.Length == 1 ? modifiedCandidates[0] : null;
        // An exact match to any original representation means the target is unmodified, so it
        // serves as its own baseline; identical representations serve alike.
        var exact = originals.FirstOrDefault(x => x.Bytes.AsSpan().SequenceEqual(current));
        if (exact is not null) return new(current, exact.Bytes, modified);
        // A modified target is usable only when its ready variant is identified. Its baseline is
        // then picked only among same-length representations with reference evidence, and only
        // when one of them is unambiguous.
        var modifiedTarget = modified ?? throw new OperationFailure(ErrorCode.InvalidInput);
        var possibleRepresentations = new List<OriginalRepresentation>();
        foreach (var representation in originals.Where(x => x.Bytes.Length == current.Length))
            if (await RepresentationPatchMapper.HasReferenceEvidenceAsync(representation.Bytes, current, ct)) possibleRepresentations.Add(representation);
        var reference = ChooseUnambiguousReference(possibleRepresentations, current) ?? throw new OperationFailure(ErrorCode.InvalidInput);
        return new(current, reference.Bytes, modifiedTarget);
    }

    /// <summary>
    /// Returns null when the target is the original's main binary or matches no bundle file.
    /// Otherwise it returns the bundle component whose hash matches, ignoring hex case. The result
    /// is compared with each option's reference component, where null also stands for the main
    /// binary.
    /// </summary>
    private async Task<Guid?> TargetComponentIdAsync(LibraryEntry original, string targetSha, CancellationToken ct)
    {
        if (original.Binary.Sha256.Equals(targetSha, StringComparison.OrdinalIgnoreCase)) return null;
        var component = (await _metadata.BundleFilesAsync(original.Variant.VariantId, ct)).FirstOrDefault(x => x.Binary.Sha256.Equals(targetSha, StringComparison.OrdinalIgnoreCase));
        return component?.Component.ComponentId;
    }

    /// <summary>
    /// Keeps each option whose mapped writes are non-empty and do not clash with bytes already
    /// changed on the target. Options that come from a different build throw InvalidInput in
    /// mapping and are silently dropped.
    /// </summary>
    private async Task<TargetEvaluation> EvaluateTargetAsync(LibraryEntry original, string targetSha, Guid? targetVariantId, IReadOnlyList<SolutionComposerOption> options, IReadOnlyList<LibraryEntry> library, CancellationToken ct, IReadOnlyList<OriginalRepresentation>? knownRepresentations = null, Dictionary<Guid, byte[]>? knownVariants = null, bool deduplicate = true)
    {
        var target = await ReadTargetAsync(original, targetSha, targetVariantId, library, ct, knownRepresentations);
        var targetComponentId = await TargetComponentIdAsync(original, targetSha, ct);
        var applicable = new List<ApplicableOption>(options.Count);
        foreach (var option in options)
        {
            try
            {
                var writes = await MapSourceToTargetAsync(original, option, target.Baseline, ct, knownRepresentations, knownVariants);
                // An option is skipped when it maps to no writes, or when any write lands on a
                // byte the target already changed to some other value.
                if (writes.Count == 0 || writes.Any(write => target.Current[write.Key] != target.Baseline[write.Key] && target.Current[write.Key] != write.Value)) continue;
                var source = library.Single(x => x.Variant.VariantId == option.VariantId);
                var sourceStatus = source.Firmware.UserMetadata.ChecksumStatus;
                if (sourceStatus is ChecksumStatus.Certified or ChecksumStatus.ChecksumKnownCvnMissing or ChecksumStatus.CertificationFailed)
                {
                    // Checksum-evidenced sources are kept only when applying them alone to the
                    // current target reproduces that source's bytes exactly.
                    var prospective = (byte[])target.Current.Clone();
                    foreach (var write in writes) prospective[write.Key] = write.Value;
                    var modifiedBytes = await ReadVariantCachedAsync(source.Variant.VariantId, knownVariants, ct);
                    if (!prospective.AsSpan().SequenceEqual(modifiedBytes)) continue;
                }
                var exactReference = option.ReferenceOriginalKnown && option.ReferenceOriginalComponentId == targetComponentId;
                // The evidence rank adds 100 for a reference on the same component as the target,
                // 10 for a practically verified source, and 1 for a direct option with no
                // difference base. For example, a matching, verified, direct option scores 111,
                // and a verified chain option on another component scores 10.
                applicable.Add(new(option, writes, (exactReference ? 100 : 0) + (source.Variant.PracticallyVerified ? 10 : 0) + (option.DifferenceBaseVariantId is null ? 1 : 0)));
            }
            catch (OperationFailure failure) when (failure.Code == ErrorCode.InvalidInput)
            {
                // Different same-named build/revision → hidden. Not an error.
            }
        }
        var appliedOptions = new List<SolutionComposerOption>();
        // Options whose writes are all already present on the target count as applied. Per
        // modification name, one is chosen: the option that is the target variant itself first,
        // then the highest rank, then the lowest id.
        foreach (var duplicateGroup in applicable.GroupBy(x => Normalize(x.Option.ModificationName), StringComparer.OrdinalIgnoreCase))
        {
            var group = duplicateGroup.Where(x => x.Writes.All(write => target.Current[write.Key] == write.Value));
            var chosen = group.OrderByDescending(x => x.Option.VariantId == target.Modified?.Variant.VariantId).ThenByDescending(x => x.EvidenceRank).ThenBy(x => x.Option.VariantId).FirstOrDefault();
            if (chosen is not null) appliedOptions.Add(chosen.Option);
        }
        var deduplicated = new List<ApplicableOption>();
        // Only options that would still change at least one byte stay selectable.
        foreach (var candidate in applicable.Where(x => !x.Writes.All(write => target.Current[write.Key] == write.Value)))
        {
            // ResolveAsync turns deduplication off so that every variant id that maps validly can
            // still be selected, not only the strongest row.
            if (!deduplicate) { deduplicated.Add(candidate); continue; }
            var existingIndex = deduplicated.FindIndex(x => SameActualModification(x, candidate));
            if (existingIndex < 0) deduplicated.Add(candidate);
            // Same modification rediscovered from a different ready/base chain is one target option, not two
            // visually identical rows. Keep the strongest evidence: explicit reference, stronger status, then
            // deterministic ID ordering so UI refreshes remain stable.
            else if (CompareEvidence(candidate, deduplicated[existingIndex]) > 0) deduplicated[existingIndex] = candidate;
        }
        // Selectable options are ordered by rank, highest first, then name, version and id.
        // Applied options list base stages before functions.
        return new(deduplicated.OrderByDescending(x => x.EvidenceRank).ThenBy(x => x.Option.ModificationName, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.Option.VersionLabel, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.Option.VariantId).Select(x => x.Option).ToArray(), appliedOptions.OrderBy(x => x.IsBaseStage ? 0 : 1).ThenBy(x => x.ModificationName, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.VersionLabel, StringComparer.CurrentCultureIgnoreCase).ToArray());
    }

    /// <summary>
    /// Baseline is the original representation that Current is diffed against. Modified is null for
    /// an unmodified target or when the ready variant is not identified.
    /// </summary>
    private sealed record TargetContext(byte[] Current, byte[] Baseline, LibraryEntry? Modified);
    private sealed record TargetEvaluation(SolutionComposerOption[] Selectable, SolutionComposerOption[] Applied);
    /// <summary>
    /// Writes maps byte offsets in the target to the value each offset should receive.
    /// </summary>
    private sealed record ApplicableOption(SolutionComposerOption Option, IReadOnlyDictionary<int, byte> Writes, int EvidenceRank);
    /// <summary>
    /// A null ComponentId stands for the original's main binary. Otherwise it names a bundle
    /// component.
    /// </summary>
    private sealed record OriginalRepresentation(Guid? ComponentId, byte[] Bytes);

    /// <summary>
    /// Needs a known reference original, or it throws InvalidInput. A chain option diffs its
    /// variant against its base variant and must still pass IsProvenAdditionalFunction. A direct
    /// option diffs against the reference. A null result from the mapper also becomes InvalidInput.
    /// </summary>
    private async Task<IReadOnlyDictionary<int, byte>> MapSourceToTargetAsync(LibraryEntry original, SolutionComposerOption source, byte[] targetOriginal, CancellationToken ct, IReadOnlyList<OriginalRepresentation>? knownRepresentations = null, Dictionary<Guid, byte[]>? knownVariants = null)
    {
        if (!source.ReferenceOriginalKnown) throw new OperationFailure(ErrorCode.InvalidInput);
        var reference = knownRepresentations?.SingleOrDefault(x => x.ComponentId == source.ReferenceOriginalComponentId)?.Bytes ?? await ReadOriginalRepresentationAsync(original, source.ReferenceOriginalComponentId, ct);
        var modified = await ReadVariantCachedAsync(source.VariantId, knownVariants, ct);
        var baseline = source.DifferenceBaseVariantId is { } baseVariantId ? await ReadVariantCachedAsync(baseVariantId, knownVariants, ct) : reference;
        if (source.DifferenceBaseVariantId is not null && !IsProvenAdditionalFunction(reference, baseline, modified)) throw new OperationFailure(ErrorCode.InvalidInput);
        return await RepresentationPatchMapper.MapAsync(reference, baseline, modified, targetOriginal, ct) ?? throw new OperationFailure(ErrorCode.InvalidInput);
    }

    private async Task<IReadOnlyList<OriginalRepresentation>> ReadOriginalRepresentationsAsync(LibraryEntry original, CancellationToken ct)
    {
        // The main binary always comes first with a null component id, followed by each bundle
        // file in the order the repository lists them.
        var result = new List<OriginalRepresentation> { new(null, await ReadAsync(original.Binary, ct)) };
        foreach (var file in await _metadata.BundleFilesAsync(original.Variant.VariantId, ct)) result.Add(new(file.Component.ComponentId, await ReadAsync(file.Binary, ct)));
        return result;
    }

    private async Task<byte[]> ReadOriginalRepresentationAsync(LibraryEntry original, Guid? componentId, CancellationToken ct)
    {
        // A null component means the main binary. A bundle component with no binary throws
        // InvalidInput.
        if (componentId is null) return await ReadAsync(original.Binary, ct);
        var binary = await _metadata.GetBundleFileBinaryAsync(componentId.Value, ct) ?? throw new OperationFailure(ErrorCode.InvalidInput);
        return await ReadAsync(binary, ct);
    }

    private async Task<byte[]> ReadVariantAsync(Guid variantId, CancellationToken ct)
    {
        // A variant without a stored binary throws InvalidInput.
        var binary = await _metadata.GetVariantBinaryAsync(variantId, ct) ?? throw new OperationFailure(ErrorCode.InvalidInput);
        return await ReadAsync(binary, ct);
    }

    private async Task<byte[]> ReadVariantCachedAsync(Guid variantId, Dictionary<Guid, byte[]>? cache, CancellationToken ct)
        => cache is null ? await ReadVariantAsync(variantId, ct) : cache.TryGetValue(variantId, out var existing) ? existing : cache[variantId] = await ReadVariantAsync(variantId, ct);

    private async Task<byte[]> ReadAsync(BinaryObject binary, CancellationToken ct)
    {
        // A size beyond int.MaxValue is rejected because the stream capacity and byte arrays are
        // int-sized. The stream is presized, and ToArray returns exactly the bytes written.
        if (binary.Size > int.MaxValue) throw new OperationFailure(ErrorCode.InvalidInput);
        await using var output = new MemoryStream((int)binary.Size);
        await _vault.CopyVerifiedAsync(binary, output, ct);
        return output.ToArray();
    }
    private static string? ValidateSources(LibraryEntry original, IReadOnlyList<SolutionComposerOption> sources)
    {
        // An empty selection is the only rejected case. MatchAsync reports the reason, and
        // GenerateAsync turns any reason into InvalidInput.
        if (sources.Count == 0) return "NoSelection";
        return null;
    }
    private static bool SameActualModification(ApplicableOption left, ApplicableOption right)
    {
        // Two options are the same modification when their trimmed names match ignoring case and
        // their offset-to-value maps are identical. Because keys are unique, an equal count plus a
        // one-way containment check is enough.
        if (!Normalize(left.Option.ModificationName).Equals(Normalize(right.Option.ModificationName), StringComparison.OrdinalIgnoreCase) || left.Writes.Count != right.Writes.Count) return false;
        foreach (var write in left.Writes) if (!right.Writes.TryGetValue(write.Key, out var value) || value != write.Value) return false;
        return true;
    }
    private static int CompareEvidence(ApplicableOption left, ApplicableOption right)
    {
        var rank = left.EvidenceRank.CompareTo(right.EvidenceRank);
        // A higher rank wins. On a tie, the smaller VariantId compares greater, so deduplication
        // keeps the lowest id.
        return rank != 0 ? rank : -left.Option.VariantId.CompareTo(right.Option.VariantId);
    }

    /// <summary>
    /// Only entries carrying exactly one modification become direct options. Names starting with
    /// "Stage " or "TCU Stage " are base stages. Display text joins name and version, for example
    /// "Stage 1 · v2", unless the version is blank or equal to the name.
    /// </summary>
    private static SolutionComposerOption? ToSourceOption(LibraryEntry entry)
    {
        var modifications = NormalizeMany(entry.ModificationNames.Count > 0 ? entry.ModificationNames : new[] { entry.ModificationName });
        if (modifications.Count != 1) return null;
        var modification = modifications.Single();
        var isBase = modification.StartsWith("Stage ", StringComparison.OrdinalIgnoreCase) || modification.StartsWith("TCU Stage ", StringComparison.OrdinalIgnoreCase);
        var version = string.IsNullOrWhiteSpace(entry.AutomaticVersionLabel) ? entry.Variant.Label?.Trim() ?? "" : entry.AutomaticVersionLabel.Trim();
        var display = string.IsNullOrWhiteSpace(version) || version.Equals(modification, StringComparison.OrdinalIgnoreCase) ? modification : modification + " · " + version;
        return new(entry.Variant.VariantId, modification, version, isBase, display);
    }

    /// <summary>
    /// Builds two kinds of options. The first is one per single-modification ready variant, marked
    /// with its reference only when one can be chosen unambiguously. The second is chain options
    /// for multi-modification variants that add exactly one function over another ready variant. A
    /// direct option without a known reference fails later in MapSourceToTargetAsync.
    /// </summary>
    private async Task<IReadOnlyList<SolutionComposerOption>> BuildOptionsAsync(LibraryEntry original, IReadOnlyList<LibraryEntry> library, CancellationToken ct, IReadOnlyList<OriginalRepresentation>? knownRepresentations = null, Dictionary<Guid, byte[]>? knownVariantBytes = null)
    {
        var readyCandidates = library.Where(x => x.Variant.State == FirmwareState.ReadyVariant && x.ParentOriginalId == original.Variant.VariantId).ToArray();
        var representations = knownRepresentations ?? await ReadOriginalRepresentationsAsync(original, ct);
        var variantBytes = knownVariantBytes ?? new Dictionary<Guid, byte[]>();
        var modificationSets = readyCandidates.ToDictionary(x => x.Variant.VariantId, x => NormalizeMany(x.ModificationNames.Count > 0 ? x.ModificationNames : new[] { x.ModificationName }));
        var referenceEvidence = new Dictionary<(Guid VariantId, Guid? ComponentId), bool>();
        // Reference evidence is memoized per variant and component, because chain discovery asks
        // about the same pairs repeatedly.
        async Task<bool> HasReferenceEvidenceAsync(OriginalRepresentation reference, Guid variantId)
        {
            var key = (variantId, reference.ComponentId);
            return referenceEvidence.TryGetValue(key, out var cached) ? cached : referenceEvidence[key] = await RepresentationPatchMapper.HasReferenceEvidenceAsync(reference.Bytes, await ReadVariantCachedAsync(variantId, variantBytes, ct), ct);
        }
        var options = new List<SolutionComposerOption>();
        foreach (var candidate in readyCandidates)
        {
            if (ToSourceOption(candidate) is not { } source) continue; // multi-mod sources are not composable
            var possibleReferences = new List<OriginalRepresentation>();
            // Only representations of the same length as the candidate's binary can serve as its
            // reference.
            foreach (var representation in representations.Where(x => x.Bytes.Length == candidate.Binary.Size).ToArray())
                if (await HasReferenceEvidenceAsync(representation, candidate.Variant.VariantId)) possibleReferences.Add(representation);
            OriginalRepresentation? reference = ChooseUnambiguousReference(possibleReferences, await ReadVariantCachedAsync(candidate.Variant.VariantId, variantBytes, ct));
            options.Add(reference is null ? source : source with { ReferenceOriginalComponentId = reference.ComponentId, ReferenceOriginalKnown = true });
        }
        var chains = new List<SolutionComposerOption>();
        // Eligibility is structural (one mod-set added) + byte-level proof — never filename suffixes.
        foreach (var target in readyCandidates.Where(x => modificationSets[x.Variant.VariantId].Count > 1))
        {
            var evidence = new List<(SolutionComposerOption Option, byte[] Base)>();
            foreach (var source in readyCandidates)
            {
                if (source.Variant.VariantId == target.Variant.VariantId) continue;
                var from = modificationSets[source.Variant.VariantId];
                var to = modificationSets[target.Variant.VariantId];
                // A chain needs a non-empty base set that is a subset of a set exactly one larger.
                // For example, {Stage 1} to {Stage 1, Pops} adds "Pops".
                if (from.Count == 0 || to.Count != from.Count + 1 || !from.IsSubsetOf(to)) continue;
                var added = to.Except(from, StringComparer.OrdinalIgnoreCase).Single();
                var baselineBytes = await ReadVariantCachedAsync(source.Variant.VariantId, variantBytes, ct);
                var supersetBytes = await ReadVariantCachedAsync(target.Variant.VariantId, variantBytes, ct);
                if (baselineBytes.Length != supersetBytes.Length) continue;
                var possibleReferences = new List<OriginalRepresentation>();
                foreach (var representation in representations.Where(x => x.Bytes.Length == baselineBytes.Length))
                    if (IsProvenAdditionalFunction(representation.Bytes, baselineBytes, supersetBytes) && await HasReferenceEvidenceAsync(representation, source.Variant.VariantId) && await HasReferenceEvidenceAsync(representation, target.Variant.VariantId)) possibleReferences.Add(representation);
                var candidateReference = ChooseUnambiguousReference(possibleReferences, baselineBytes);
                if (candidateReference is null) continue;
                var version = string.IsNullOrWhiteSpace(target.AutomaticVersionLabel) ? target.Variant.Label?.Trim() ?? "" : target.AutomaticVersionLabel.Trim();
                var display = string.IsNullOrWhiteSpace(version) ? added : added + " · " + version;
                // A chain option uses the superset variant's id, carries the base variant as its
                // difference base, and is never a base stage.
                evidence.Add((new SolutionComposerOption(target.Variant.VariantId, added, version, false, display, source.Variant.VariantId, candidateReference.ComponentId, true), baselineBytes));
            }
            // One actual addition can be reachable from multiple byte-identical base chains. Present it once,
            // and only when every chain agrees on the reference and the base bytes.
            var groups = evidence.GroupBy(x => x.Option.ModificationName, StringComparer.OrdinalIgnoreCase).ToArray();
            // Different bases can imply different added names. For example, {A,B,C} over {A,B}
            // adds C, while over {A,C} it adds B. Such an ambiguous superset, or one with no
            // evidence, gets no chain option.
            if (groups.Length != 1) continue;
            var items = groups[0].ToArray();
            if (items.Any(x => x.Option.ReferenceOriginalComponentId != items[0].Option.ReferenceOriginalComponentId || !x.Base.AsSpan().SequenceEqual(items[0].Base))) continue;
            // When several bases agree, the lowest base id is used so the choice is stable.
            chains.Add(items.OrderBy(x => x.Option.DifferenceBaseVariantId).First().Option);
        }
        options.AddRange(chains);
        return options;
    }

    /// <summary>
    /// True only when the superset changes at least one byte and every byte it changes is still at
    /// its original value in the baseline. The baseline's own changes must also be kept. For
    /// example, with original 00 00 and base 11 00, superset 11 22 passes, 22 00 fails, and 11 00
    /// fails because nothing was added.
    /// </summary>
    private static bool IsProvenAdditionalFunction(byte[] original, byte[] baseline, byte[] superset)
    {
        if (original.Length != baseline.Length || original.Length != superset.Length) return false;
        var changed = false;
        for (var index = 0; index < original.Length; index++)
        {
            if (baseline[index] != original[index] && superset[index] != baseline[index]) return false;
            if (superset[index] != baseline[index])
            {
                if (baseline[index] != original[index]) return false;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Byte-identical representations collapse to the first one seen. When several distinct ones
    /// remain, the closest must be within max(64, length/1000) differences of the source, the
    /// runner-up must be beyond that, and the runner-up must differ at least four times as much.
    /// For a 1,000,000-byte file the threshold is 1000: 200 against 5000 picks the first, while 200
    /// against 900 returns null.
    /// </summary>
    private static OriginalRepresentation? ChooseUnambiguousReference(IReadOnlyList<OriginalRepresentation> references, byte[] source)
    {
        if (references.Count == 0) return null;
        var distinct = new List<OriginalRepresentation>();
        foreach (var reference in references)
            if (!distinct.Any(x => x.Bytes.AsSpan().SequenceEqual(reference.Bytes))) distinct.Add(reference);
        if (distinct.Count == 1) return distinct[0];
        var ranked = distinct.Select(reference => (Reference: reference, Differences: CountDifferences(reference.Bytes, source))).OrderBy(x => x.Differences).ToArray();
        var threshold = Math.Max(64, source.Length / 1000);
        if (ranked[0].Differences > threshold || ranked[1].Differences <= threshold || ranked[1].Differences < Math.Max(4L * ranked[0].Differences, 1L)) return null;
        return ranked[0].Reference;
    }

    private static long CountDifferences(byte[] left, byte[] right)
    {
        // Lengths that differ count as maximally different, so such a representation can never
        // rank first.
        if (left.Length != right.Length) return long.MaxValue;
        var count = 0L;
        for (var index = 0; index < left.Length; index++)
            if (left[index] != right[index]) count++;
        return count;
    }

    /// <summary>
    /// With a target, options are replaced by the target's selectable options without
    /// deduplication. The stage id must match exactly one base-stage option. Each function id must
    /// be unique, must differ from the stage id, and must match exactly one non-stage option. Any
    /// breach throws InvalidInput.
    /// </summary>
    private async Task<(LibraryEntry Original, IReadOnlyList<SolutionComposerOption> Sources, IReadOnlyList<LibraryEntry> Library)> ResolveAsync(SolutionComposerSelection selection, CancellationToken ct)
    {
        var library = await _metadata.ListAsync(ct: ct);
        var original = library.SingleOrDefault(x => x.Variant.VariantId == selection.OriginalVariantId && x.Variant.State == FirmwareState.OriginalReference) ?? throw new OperationFailure(ErrorCode.InvalidInput);
        var options = (await BuildOptionsAsync(original, library, ct)).ToArray();
        if (selection.TargetOriginalSha256.Length > 0) options = (await EvaluateTargetAsync(original, selection.TargetOriginalSha256, selection.TargetVariantId, options, library, ct, deduplicate: false)).Selectable;
        var sources = new List<SolutionComposerOption>();
        if (selection.BaseStageVariantId is { } stageId)
        {
            var stage = options.Where(x => x.IsBaseStage && x.VariantId == stageId).ToArray();
            if (stage.Length != 1) throw new OperationFailure(ErrorCode.InvalidInput);
            sources.Add(stage[0]);
        }
        var seenFunctions = new HashSet<Guid>();
        foreach (var functionId in selection.AdditionalFunctionVariantIds)
        {
            if (!seenFunctions.Add(functionId) || functionId == selection.BaseStageVariantId) throw new OperationFailure(ErrorCode.InvalidInput);
            var function = options.Where(x => !x.IsBaseStage && x.VariantId == functionId).ToArray();
            if (function.Length != 1) throw new OperationFailure(ErrorCode.InvalidInput);
            sources.Add(function[0]);
        }
        return (original, sources, library);
    }

    /// <summary>
    /// Splits " + "-joined labels, trims the parts, drops empties and treats null as empty. The set
    /// ignores case, so "Stage 1 + Pops" and "pops" give two entries, and the first spelling is
    /// kept.
    /// </summary>
    private static HashSet<string> NormalizeMany(IEnumerable<string> values) => values.SelectMany(value => (value ?? "").Split(" + ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).Select(Normalize).Where(x => x.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
    private static string Normalize(string value) => value.Trim();
    /// <summary>
    /// A recorded DerivedFrom link in either direction counts as a match. Otherwise a stage with a
    /// blank version matches any ready variant, and a non-blank one must equal the ready variant's
    /// version label, ignoring case.
    /// </summary>
    private static bool MatchesSelectedStageVersion(LibraryEntry ready, SolutionComposerOption stage, IReadOnlyList<FirmwareRelationship> relationships)
    {
        // A recorded configuration relationship is stronger than display text; automatic evidence is the
        // compatibility label already discovered from the original binary/stage versions.
        if (relationships.Any(x => x.Kind == RelationshipKind.DerivedFrom && ((x.FromVariantId == ready.Variant.VariantId && x.ToVariantId == stage.VariantId) || (x.ToVariantId == ready.Variant.VariantId && x.FromVariantId == stage.VariantId)))) return true;
        var expected = stage.VersionLabel.Trim();
        var actual = !string.IsNullOrWhiteSpace(ready.AutomaticVersionLabel) ? ready.AutomaticVersionLabel.Trim() : ready.Variant.Label.Trim();
        return expected.Length == 0 || actual.Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Feature access is checked before the action. Cancellation propagates unchanged, an
    /// OperationFailure becomes its own code, and any other exception becomes PersistenceFailure.
    /// Each path writes one log entry under the event name.
    /// </summary>
    private async Task<Outcome<T>> Guard<T>(Func<Task<T>> action, string eventName)
    {
        try {
            if (_featureAccess is not null) { var decision = await _featureAccess.CheckAsync(DorsanorFeature.LocalUse); if (!decision.Allowed) throw new OperationFailure(decision.Error); }
            var value = await action(); _log.Write(eventName, "Succeeded"); return new(value); }
        catch (OperationCanceledException) { throw; }
        catch (OperationFailure failure) { _log.Write(eventName, failure.Code.ToString()); return Outcome<T>.Failure(failure.Code); }
        catch (Exception) { _log.Write(eventName, "Failed"); return Outcome<T>.Failure(ErrorCode.PersistenceFailure); }
    }
}
