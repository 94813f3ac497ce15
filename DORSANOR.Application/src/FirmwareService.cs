/*
 * Analyzes, imports, exports, edits and deletes firmware binaries whose bytes live in a vault
 * store and whose records live in a metadata repository. Every public operation runs through
 * Guard, which checks the LocalUse feature (except for "Statistics"), turns exceptions into
 * Outcome failures and writes an audit entry. Analysis hashes the file first. A known hash yields
 * the stored library context built by ContextAsync; an unknown hash yields deletion history,
 * external database variants, inspection findings, near matches against stored originals and
 * project source candidates. Import writes payloads to the vault before the repository session
 * commits, and deletes the payloads written in that attempt if the commit is not reached.
 * Near-match fingerprints of stored binaries are cached per instance under a lock shared by
 * parallel comparisons.
 */
using System.Buffers;
using DORSANOR.Domain;

namespace DORSANOR.Application;
public sealed class FirmwareService : IFirmwareService
{
    ISafeFileSource fileSource;
    IFileAnalyzer fileAnalyzer;
    IVaultStore vaultStore;
    IMetadataRepository repository;
    IExternalExportWriter exportWriter;
    IAuditLog auditLog;
    /// <summary>
    /// The four optional collaborators may be null, and each use checks for that: no change
    /// notification, no database lookup, no feature gate in RequireAsync, and no source candidates
    /// or source refresh.
    /// </summary>
    IPersistentChangeNotifier? changeNotifier;
    IFirmwareDatabaseService? firmwareDatabaseService;
    IDorsanorFeatureAccess? featureAccessService;
    IProjectSourceService? projectSourceService;
    /// <summary>
    /// The gate guards every read and write of the fingerprint cache. The cache is keyed by
    /// SHA-256, ignoring case. Within this class entries are only added, never removed, so they
    /// live as long as the service instance.
    /// </summary>
    readonly object representationFingerprintGate = new();
    readonly Dictionary<string, RepresentationFingerprint> representationFingerprintCache = new(StringComparer.OrdinalIgnoreCase);
    public FirmwareService(ISafeFileSource files, IFileAnalyzer analyzer, IVaultStore vault, IMetadataRepository metadata,
        IExternalExportWriter exports, IAuditLog log, IPersistentChangeNotifier? changes = null,
        IFirmwareDatabaseService? firmwareDatabase = null, IDorsanorFeatureAccess? featureAccess = null,
        IProjectSourceService? projectSources = null)
    {
        fileSource = files; fileAnalyzer = analyzer; vaultStore = vault; repository = metadata; exportWriter = exports; auditLog = log; changeNotifier = changes; firmwareDatabaseService = firmwareDatabase;
        featureAccessService = featureAccess; projectSourceService = projectSources;
    }
    /// <summary>
    /// The category is AlreadyStored when the repository knows the hash and New otherwise. Only the
    /// New branch inspects the file or looks for near matches.
    /// </summary>
    public Task<Outcome<AnalysisResult>> AnalyzeAsync(string path, CancellationToken ct = default) => Guard(async () =>
    {
        // The stream stays open for the whole lambda so the New branch can rewind it for
        // inspection and fingerprinting after hashing has consumed it.
        using var input = fileSource.OpenRead(path);
        var analysis = await fileAnalyzer.AnalyzeAsync(input, ct);
        var known = await repository.FindBinaryAsync(analysis.Sha256, ct);
        if (known is not null)
        {
            // A stored record with the same hash but a different size is treated as a persistence
            // inconsistency rather than as a new file.
            if (known.Size != analysis.Size) throw new OperationFailure(ErrorCode.PersistenceFailure);
            var bundleMatches = await repository.BundleMatchesAsync(known.BinaryId, ct);
            // These are the owner variants of the bundles that contain this binary. Distinct means
            // an owner holding the binary in several bundle slots is queried once below.
            Guid[] ownerIds = bundleMatches.Select(x => x.Component.OwnerVariantId).Distinct().ToArray();
            var library = await repository.FirmwareContextCandidatesAsync(known.Sha256, ownerIds, ct);
            var variants = await ContextAsync(library, known.BinaryId, ownerIds, ct);
            var bundleFiles = new List<FirmwareBundleFileDetail>();
            // Bundle files of every owner are gathered and then deduplicated by ComponentId in the
            // result.
            foreach (var ownerId in ownerIds) bundleFiles.AddRange(await repository.BundleFilesAsync(ownerId, ct));
            return new AnalysisResult(Path.GetFileName(path), analysis, MatchCategory.AlreadyStored, variants, null,
                known, null, null, bundleMatches,
                bundleFiles.DistinctBy(x => x.Component.ComponentId).ToArray());
        }
        // Deleted records with the same hash are returned as history so the caller can see the
        // file was stored before.
        var history = await repository.DeletedByShaAsync(analysis.Sha256, ct);
        var databaseVariants = firmwareDatabaseService is null ? Array.Empty<FirmwareDatabaseVariant>() :
            await firmwareDatabaseService.FindAsync(analysis.Sha256, ct);
        BinaryInspection? inspection = null;
        // Inspection needs a rewindable stream. A non-seekable input leaves inspection null and,
        // below, the list of representation matches empty.
        if (input.CanSeek)
        {
            // Cancellation propagates. Any other inspection error is audited with only the
            // exception type name and replaced by an Unavailable inspection, so analysis still
            // succeeds.
            try
            {
                // AnalyzeAsync read the stream to its end, so it is rewound before inspection.
                input.Position = 0;
                inspection = await fileAnalyzer.InspectAsync(new ReadOnlyStreamSource(input, analysis.Size), ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { auditLog.Write("FirmwareInspection", "Unavailable", ex.GetType().Name); inspection = BinaryInspection.Unavailable("InspectionFailed"); }
        }
        // The inspection is passed along so its calibration identifiers can rank the candidates.
        // The helper rewinds the stream itself.
        IReadOnlyList<FirmwareRepresentationMatch> representationMatches = input.CanSeek
            ? await FindRepresentationMatchesAsync(input, analysis.Size, inspection, ct)
            : Array.Empty<FirmwareRepresentationMatch>();
        ExternalSourceKnowledge? sourceKnowledge = null;
        if (projectSourceService is not null)
        {
            // A failed candidate lookup is audited and leaves SourceKnowledge null instead of
            // failing the analysis.
            var knowledge = await projectSourceService.CandidatesAsync(path, analysis, ct);
            if (knowledge.Succeeded) sourceKnowledge = knowledge.Value;
            else auditLog.Write("ExternalSourceCandidates", "Unavailable", knowledge.Error.ToString());
        }
        return new AnalysisResult(Path.GetFileName(path), analysis, MatchCategory.New, Array.Empty<LibraryEntry>(), inspection, null, history, databaseVariants,
            RepresentationMatches: representationMatches,
            SourceKnowledge: sourceKnowledge);
    }, "Analyze");
    /// <summary>
    /// Fingerprints the opened file and compares it with the main binary and every bundle file of
    /// each Original variant. It keeps the best candidate per original and returns at most five,
    /// ranked.
    /// </summary>
    async Task<IReadOnlyList<FirmwareRepresentationMatch>> FindRepresentationMatchesAsync(
        Stream input, long size, BinaryInspection? inspection, CancellationToken ct)
    {
        input.Position = 0;
        var openedFingerprint = await RepresentationFingerprint.CreateAsync(input, size, ct);
        // When the opened fingerprint cannot be compared, the method returns before the library is
        // loaded.
        if (!openedFingerprint.CanCompare) return Array.Empty<FirmwareRepresentationMatch>();
        // Only calibration identifier findings with Definite, High or Probable confidence count.
        // They are normalized and blanks are dropped, e.g. " ab12 " becomes "AB12" and "  "
        // disappears.
        var calibrationIds = (inspection?.Findings ?? Array.Empty<BinaryFinding>())
            .Where(x => x.Type == FindingType.CalibrationIdentifier &&
                        x.Confidence is ConfidenceLevel.Definite or ConfidenceLevel.High or ConfidenceLevel.Probable)
            .Select(x => NormalizeCalibrationId(x.NormalizedValue))
            .Where(x => x.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The listing is requested with an empty search and no state filter; the loop below keeps
        // only Original variants.
        var library = await repository.ListAsync("", null, ct);
        var candidates = new List<(LibraryEntry Original, BinaryObject Binary)>();
        foreach (var original in library.Where(x => x.Variant.State == FirmwareState.Original))
        {
            ct.ThrowIfCancellationRequested();
            // Each original contributes its main binary and its bundle files, deduplicated by
            // BinaryId so a binary that is both is compared once for that original.
            var representations = new List<BinaryObject> { original.Binary };
            representations.AddRange((await repository.BundleFilesAsync(original.Variant.VariantId, ct)).Select(x => x.Binary));
            foreach (var binary in representations.DistinctBy(x => x.BinaryId)) candidates.Add((original, binary));
        }
        // Keyed by the original's variant ID, so each original keeps a single best candidate
        // however many of its binaries compare as possible.
        var bestByOriginal = new System.Collections.Concurrent.ConcurrentDictionary<Guid, (LibraryEntry Original, BinaryObject Binary, RepresentationComparison Comparison, bool CalibrationIdMatched)>();
        // At most four comparisons run at once, and fewer on machines with fewer processors: two
        // processors give two.
        await Parallel.ForEachAsync(
            candidates,
            new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Math.Min(4, Environment.ProcessorCount) },
            async (candidate, token) =>
            {
                var (original, binary) = candidate;
                // Comes from the cache, or is computed by streaming the stored payload.
                var stored = await StoredFingerprintAsync(binary, token);
                var comparison = RepresentationFingerprint.Compare(openedFingerprint, stored);
                // Candidates whose comparison reports IsPossible false are dropped entirely.
                if (!comparison.IsPossible) return;
                // The flag is true only when the inspection produced identifiers and the
                // original's normalized calibration ID is one of them. With no identifiers it is
                // always false.
                var calibrationIdMatched = calibrationIds.Count > 0 &&
                    calibrationIds.Contains(NormalizeCalibrationId(original.Firmware.UserMetadata.CalibrationId));
                // A calibration match beats a non-match whatever the coverage. With equal flags,
                // strictly higher coverage replaces the current entry. Examples: current (false,
                // 0.9) and new (true, 0.4) gives new; current (true, 0.6) and new (true, 0.6)
                // keeps current. Under parallel scheduling, ties therefore go to whichever
                // candidate arrived first.
                bestByOriginal.AddOrUpdate(
                    original.Variant.VariantId,
                    (original, binary, comparison, calibrationIdMatched),
                    (_, current) => calibrationIdMatched != current.CalibrationIdMatched
                        ? calibrationIdMatched ? (original, binary, comparison, true) : current
                        : comparison.Coverage > current.Comparison.Coverage
                        ? (original, binary, comparison, calibrationIdMatched)
                        : current);
            });
        // Every match is reported as Possible confidence. Ordering is by calibration match, then
        // coverage, then matched bytes, and only the first five are kept.
        return bestByOriginal.Values.Select(x => new FirmwareRepresentationMatch(
            Original: x.Original,
            ReferenceBinary: x.Binary,
            Confidence: ConfidenceLevel.Possible,
            MatchedBytes: x.Comparison.MatchedBytes,
            Coverage: x.Comparison.Coverage,
            CalibrationIdMatched: x.CalibrationIdMatched))
            .OrderByDescending(x => x.CalibrationIdMatched).ThenByDescending(x => x.Coverage)
            .ThenByDescending(x => x.MatchedBytes).Take(5).ToArray();
    }
    /// <summary>
    /// Null becomes "", then the value is trimmed and upper-cased invariantly, e.g. " x9 " becomes
    /// "X9".
    /// </summary>
    static string NormalizeCalibrationId(string? value) => (value ?? "").Trim().ToUpperInvariant();
    /// <summary>
    /// The lock covers only the dictionary lookup and store, not the vault read. Two concurrent
    /// calls for the same hash can each compute a fingerprint; the later store replaces the
    /// earlier, and each call returns its own.
    /// </summary>
    async Task<RepresentationFingerprint> StoredFingerprintAsync(BinaryObject binary, CancellationToken ct)
    {
        lock (representationFingerprintGate)
        {
            if (representationFingerprintCache.TryGetValue(binary.Sha256, out var cached))
                return cached;
        }
        // The sink is sized from the stored binary. CopyVerifiedAsync streams the payload into it,
        // and Complete then builds the fingerprint.
        var sink = new RepresentationFingerprintSink(binary.Size);
        await vaultStore.CopyVerifiedAsync(binary, sink, ct); var fingerprint = sink.Complete();
        lock (representationFingerprintGate) representationFingerprintCache[binary.Sha256] = fingerprint;
        return fingerprint;
    }
    /// <summary>
    /// Re-hashes the file and fails with ChangedInput when size or hash differ from the caller's
    /// earlier analysis, so inspection runs only on the bytes the caller saw.
    /// </summary>
    public Task<Outcome<BinaryInspection>> InspectAsync(string path, FileAnalysis expected, CancellationToken ct = default) =>
        Guard(async () => {
            using var input = fileSource.OpenRead(path);
            var actual = await fileAnalyzer.AnalyzeAsync(input, ct);
            if (actual.Size != expected.Size || actual.Sha256 != expected.Sha256) throw new OperationFailure(ErrorCode.ChangedInput);
            // Cancellation propagates. Other failures are audited as "Failed" and returned as an
            // Unavailable inspection, not as a failed Outcome.
            try
            {
                // A non-seekable input is reported as Unavailable("SeekNotSupported") rather than
                // as an error.
                var result = input.CanSeek
                    ? await fileAnalyzer.InspectAsync(new ReadOnlyStreamSource(input, actual.Size), ct)
                    : BinaryInspection.Unavailable("SeekNotSupported");
                // Only diagnostic codes reach the audit log, one entry per diagnostic.
                foreach (var diagnostic in result.Diagnostics) auditLog.Write("FirmwareInspection", diagnostic.Code, null);
                return result;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception)
            {
                auditLog.Write("FirmwareInspection", "Failed", null);
                return BinaryInspection.Unavailable("InspectionFailed");
            }
        }, "Inspect");
    /// <summary>
    /// Builds the display context for a binary. The walk starts from the variants holding that
    /// binary plus any bundle owners, then widens breadth-first through sibling variants of the
    /// same firmware record and through stored relationships. Each included entry is labelled with
    /// its strongest relationship, and the result is ordered for display.
    /// </summary>
    async Task<LibraryEntry[]> ContextAsync(IReadOnlyList<LibraryEntry> library, Guid binaryId, IReadOnlyCollection<Guid>? bundleOwnerIds, CancellationToken ct)
    {
        var ids = library.Where(x => x.Binary.BinaryId == binaryId).Select(x => x.Variant.VariantId).ToHashSet();
        if (bundleOwnerIds is not null) foreach (var id in bundleOwnerIds) ids.Add(id);
        // Relationships for every library variant are fetched in one call, so the walk below runs
        // in memory.
        var relationships = await repository.FirmwareContextRelationshipsAsync(
            library.Select(entry => entry.Variant.VariantId).ToArray(),
            ct);
        var entriesByVariant = library.ToDictionary(entry => entry.Variant.VariantId);
        var entriesByFirmware = library.ToLookup(entry => entry.Firmware.FirmwareId);
        var relationsByFrom = relationships.ToLookup(relation => relation.FromVariantId);
        var relationsByTo = relationships.ToLookup(relation => relation.ToVariantId);
        // Add enqueues only IDs not yet in the set, so each variant is processed at most once and
        // the walk ends.
        var pending = new Queue<Guid>(ids);
        var expandedFirmwares = new HashSet<Guid>();
        while (pending.TryDequeue(out var variantId))
        {
            ct.ThrowIfCancellationRequested();
            // Siblings of a firmware record are added once per firmware. When the ID is not in the
            // library, seed is null: no siblings are added and only ParentOriginal relations are
            // followed from it.
            if (entriesByVariant.TryGetValue(variantId, out var seed) &&
                expandedFirmwares.Add(seed.Firmware.FirmwareId))
                foreach (var sibling in entriesByFirmware[seed.Firmware.FirmwareId])
                    Add(sibling.Variant.VariantId);
            // Relationships are followed in both directions; the other end is whichever side is
            // not the current variant.
            foreach (var relation in relationsByFrom[variantId].Concat(relationsByTo[variantId]))
            {
                var otherId = relation.FromVariantId == variantId ? relation.ToVariantId : relation.FromVariantId;
                if (ids.Contains(otherId)) continue;
                // ParentOriginal is always followed. SameSoftware and RelatedFirmware are followed
                // only when both ends have equal Hw, Sw, SoftwareVersion and CalibrationId. For
                // example, a related variant differing only in calibration ID is left out.
                bool include = relation.DisplayKind == FirmwareRelationshipDisplayKind.ParentOriginal ||
                    (relation.DisplayKind is FirmwareRelationshipDisplayKind.SameSoftware or FirmwareRelationshipDisplayKind.RelatedFirmware &&
                    seed is not null && entriesByVariant.TryGetValue(otherId, out var other) &&
                    SameFirmwareIdentity(seed.Firmware.UserMetadata, other.Firmware.UserMetadata));
                if (include) Add(otherId);
            }
        }
        // Labelling considers only relationships whose two ends are both in the result.
        // Non-ParentOriginal kinds also need matching identity. Where several apply, the higher
        // priority wins.
        var contextRelationships = new Dictionary<Guid, FirmwareRelationshipDisplayKind>();
        var visibleEntries = library.Where(x => ids.Contains(x.Variant.VariantId)).ToDictionary(x => x.Variant.VariantId);
        foreach (var relationship in relationships)
        {
            if (!ids.Contains(relationship.FromVariantId) ||
                !ids.Contains(relationship.ToVariantId) ||
                !visibleEntries.TryGetValue(relationship.FromVariantId, out var from) ||
                !visibleEntries.TryGetValue(relationship.ToVariantId, out var to))
                continue;

            if (relationship.DisplayKind != FirmwareRelationshipDisplayKind.ParentOriginal &&
                !SameFirmwareIdentity(from.Firmware.UserMetadata, to.Firmware.UserMetadata))
                continue;

            // The To side always receives the label. ParentOriginal stops there, so for X→Y
            // ParentOriginal only Y is labelled. Other kinds also label the From side.
            var ownerId = relationship.ToVariantId;
            if (!contextRelationships.TryGetValue(ownerId, out var current) ||
                RelationshipPriority(relationship.DisplayKind) > RelationshipPriority(current))
                contextRelationships[ownerId] = relationship.DisplayKind;

            if (relationship.DisplayKind == FirmwareRelationshipDisplayKind.ParentOriginal) continue;
            if (!contextRelationships.TryGetValue(relationship.FromVariantId, out current) ||
                RelationshipPriority(relationship.DisplayKind) > RelationshipPriority(current))
                contextRelationships[relationship.FromVariantId] = relationship.DisplayKind;
        }
        // Entries holding the analysed binary itself are shown without a context label.
        foreach (var displayedId in library.Where(x => x.Binary.BinaryId == binaryId).Select(x => x.Variant.VariantId))
            contextRelationships.Remove(displayedId);
        // Bundle owners come first, then entries holding the binary, then the rest. OrderBy is
        // stable, so library order holds within each group.
        return library.Where(x => ids.Contains(x.Variant.VariantId))
            .Select(x => contextRelationships.TryGetValue(x.Variant.VariantId, out var relationship)
                ? x with { ContextRelationship = relationship }
                : x)
            .OrderByDescending(x => bundleOwnerIds is not null && bundleOwnerIds.Contains(x.Variant.VariantId))
            .ThenByDescending(x => x.Binary.BinaryId == binaryId).ToArray();
        // Records the ID and queues it for expansion only on first sight.
        void Add(Guid id)
        {
            if (!ids.Add(id)) return;
            pending.Enqueue(id);
        }
    }

    /// <summary>
    /// ParentOriginal 3, SameSoftware 2, any other kind 1.
    /// </summary>
    static int RelationshipPriority(FirmwareRelationshipDisplayKind value) => value switch
    {
        FirmwareRelationshipDisplayKind.ParentOriginal => 3,
        FirmwareRelationshipDisplayKind.SameSoftware => 2,
        _ => 1
    };

    /// <summary>
    /// Two metadata records have the same identity when all four fields match after trimming,
    /// ignoring case.
    /// </summary>
    static bool SameFirmwareIdentity(UserMetadata left, UserMetadata right) =>
        Equal(left.Hw, right.Hw) && Equal(left.Sw, right.Sw) &&
        Equal(left.SoftwareVersion, right.SoftwareVersion) && Equal(left.CalibrationId, right.CalibrationId);

    /// <summary>
    /// Null equals null and "  " equals "", but null does not equal "" because null is not trimmed
    /// to an empty string.
    /// </summary>
    static bool Equal(string? left, string? right) =>
        string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds an AnalysisResult for an already stored variant without reading any file. The
    /// FileAnalysis is synthesized from the stored size and hash, with an "Unknown" format, Unknown
    /// confidence and Unchecked checksum.
    /// </summary>
    public Task<Outcome<AnalysisResult>> StoredAsync(Guid variantId, CancellationToken ct = default) =>
        Guard(async () =>
        {
            var binary = await repository.GetVariantBinaryAsync(variantId, ct);
            // With a binary, only context candidates for its hash are loaded. Without one, the
            // whole list is used.
            var all = binary is null ? await repository.ListAsync(ct: ct) :
                await repository.FirmwareContextCandidatesAsync(binary.Sha256, [], ct);
            // A missing variant gives InvalidInput. More than one entry with the ID makes
            // SingleOrDefault throw, which Guard reports as PersistenceFailure.
            var selected = all.SingleOrDefault(x => x.Variant.VariantId == variantId) ??
                throw new OperationFailure(ErrorCode.InvalidInput);
            // No bundle owners are passed. The stable descending sort then moves the requested
            // variant to the front.
            var ordered = (await ContextAsync(all, selected.Binary.BinaryId, null, ct))
                .OrderByDescending(x => x.Variant.VariantId == variantId).ToArray();
            return new AnalysisResult(selected.Provenance.OriginalFilename, new FileAnalysis(selected.Binary.Size,
                selected.Binary.Sha256, "Unknown", ConfidenceLevel.Unknown, ChecksumStatus.Unchecked),
                MatchCategory.AlreadyStored, ordered, null, selected.Binary, null);
        }, "StoredFirmware");
    /// <summary>
    /// Steps run in order: feature check, validation, re-hash against the expected values,
    /// seekability, capacity check and rewind. Only then does a session begin, so rejected requests
    /// never touch the vault or the repository.
    /// </summary>
    public Task<Outcome<ImportResult>> ImportAsync(ImportRequest request, CancellationToken ct = default) => Guard(async () =>
    {
        await RequireAsync(DorsanorFeature.LibraryWrite, ct);
        Validate(request);
        using var input = fileSource.OpenRead(request.ExternalPath);
        var actual = await fileAnalyzer.AnalyzeAsync(input, ct);
        if (actual.Sha256 != request.Expected.Sha256 || actual.Size != request.Expected.Size) throw new OperationFailure(ErrorCode.ChangedInput);
        if (!input.CanSeek) throw new OperationFailure(ErrorCode.InvalidInput);
        // Capacity is checked against the main hash and the expected hashes of all additional
        // files before anything is stored.
        await EnsureFirmwareCapacityAsync(
            [actual.Sha256, .. request.AdditionalFiles.Select(x => x.Expected.Sha256)], ct);
        // Hashing consumed the stream; the vault must read it from the start.
        input.Position = 0;
        var session = await repository.BeginImportAsync(ct);
        try
        {
            var binary = await session.FindAsync(actual.Sha256, ct);
            await session.ValidateRequestAsync(request, ct);
            // isNew selects Created or Reused in the audit log. restored also clears the reuse
            // flag in the result.
            bool isNew = binary is null, restored = false;
            bool committed = false;
            // These lists record payloads written during this attempt, so the catch block can
            // remove them if the commit is not reached.
            var newPayloads = new List<BinaryObject>();
            var restoredPayloads = new List<BinaryObject>();
            try
            {
                // An existing record with the same hash but a different size is treated as an
                // inconsistency, not as a new binary.
                if (binary is not null && binary.Size != actual.Size) throw new OperationFailure(ErrorCode.PersistenceFailure);
                if (binary is null)
                {
                    var storagePath = await vaultStore.StoreAsync(input, actual, ct);
                    binary = new BinaryObject(Guid.NewGuid(), actual.Sha256, actual.Size, storagePath, DateTimeOffset.UtcNow);
                    newPayloads.Add(binary);
                }
                else if (await vaultStore.PayloadExistsAsync(binary, ct)) await vaultStore.CopyVerifiedAsync(binary, Stream.Null, ct);
                else { input.Position = 0; await vaultStore.RestoreAsync(input, binary, actual, ct); restored = true; restoredPayloads.Add(binary); }
                var now = DateTimeOffset.UtcNow;
                // Only the file name is kept. Source and note are trimmed, and the observed time
                // is converted to UTC.
                var provenance = new ProvenanceRecord(Guid.NewGuid(), binary.BinaryId, Path.GetFileName(request.ExternalPath),
                    request.Source.Trim(), request.ObservedAt.ToUniversalTime(), now, request.Note.Trim());
                // Reactivation reuses an existing variant instead of creating records. A null ID
                // from the session becomes InvalidInput, and the result always reports the binary
                // as not reused.
                if (request.ReactivateVariantId.HasValue)
                {
                    var versionLabel = await session.ResolveAutomaticVersionLabelAsync(
                        binary, request, ct);
                    var reactivationRequest = request with { VariantLabel = versionLabel };
                    var reactivateId = (await session.ReactivateAsync(
                        binary, provenance, reactivationRequest, ct))
                        ?? throw new OperationFailure(ErrorCode.InvalidInput);
                    await SaveBundleFilesAsync(session, reactivateId,
                        reactivationRequest.AdditionalFiles, newPayloads, restoredPayloads, ct);
                    await session.CommitAsync(ct);
                    committed = true;
                    // Notification, audit and source refresh happen only after commit. The refresh
                    // uses CancellationToken.None so caller cancellation cannot interrupt work
                    // that follows a committed import.
                    changeNotifier?.Committed("FirmwareReimported");
                    auditLog.Write("Import", "Reactivated", binary.BinaryId.ToString());
                    if (reactivationRequest.State == FirmwareState.Original)
                        await RefreshSourceRelationsAsync([reactivateId], CancellationToken.None);
                    return new ImportResult(binary.BinaryId, false, reactivateId);
                }
                var automaticVersionLabel = await session.ResolveAutomaticVersionLabelAsync(
                    binary, request, ct);
                var firmware = new FirmwareRecord(Guid.NewGuid(), request.Metadata);
                var variant = new FirmwareVariant(Guid.NewGuid(), firmware.FirmwareId, binary.BinaryId, request.State,
                    automaticVersionLabel, request.PracticallyVerified)
                {
                    SyncEnabled = request.SyncEnabled,
                    SyncRecipientDeviceIds = request.SyncRecipientDeviceIds,
                    SyncOwnerDeviceId = request.SyncOwnerDeviceId
                };
                // Only Solution imports get modification entries. Names are trimmed, blanks
                // dropped and duplicates removed ignoring case, keeping the first: [" Stage1",
                // "stage1 ", ""] gives one "Stage1".
                var solutions = request.State == FirmwareState.Solution
                    ? request.EffectiveModificationNames.Select(name => name.Trim())
                        .Where(name => name.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                        .Select(name => new SolutionVariant(Guid.NewGuid(), variant.VariantId, name)).ToArray()
                    : [];
                // The binary, provenance, firmware, variant and solutions are saved, then links
                // and bundle files, all in one session committed together.
                await session.SaveAsync(binary, isNew, provenance, firmware, variant, solutions, ct);
                await session.SaveLinksAsync(variant.VariantId, provenance.ProvenanceId, request, ct);
                await SaveBundleFilesAsync(session, variant.VariantId, request.AdditionalFiles,
                    newPayloads, restoredPayloads, ct);
                await session.CommitAsync(ct);
                committed = true;
                changeNotifier?.Committed("FirmwareImported");
                auditLog.Write("Import", isNew ? "Created" : "Reused", binary.BinaryId.ToString());
                if (request.State == FirmwareState.Original)
                    await RefreshSourceRelationsAsync([variant.VariantId], CancellationToken.None);
                // The reuse flag is true only when an existing binary's payload was already
                // present, not when it was created or restored.
                return new ImportResult(binary.BinaryId, !isNew && !restored, variant.VariantId);
            }
            catch
            {
                // Once committed, nothing is removed. Before that, each new or restored payload is
                // deleted with CancellationToken.None so cleanup also runs on cancellation. A
                // failed deletion is audited with the storage key and the original exception is
                // rethrown for Guard.
                if (!committed)
                    foreach (var payload in newPayloads.Concat(restoredPayloads).DistinctBy(x => x.BinaryId))
                    {
                        try { await vaultStore.DeletePayloadAsync(payload, CancellationToken.None); }
                        catch { auditLog.Write("ImportCleanup", "EncryptedObjectRequiresRemoval", payload.StorageKey); }
                    }
                throw;
            }
        }
        finally { await session.DisposeAsync(); }
    }, "Import");
    /// <summary>
    /// Does nothing without a project source service. Each distinct variant is refreshed, and a
    /// failed refresh is audited as "Deferred" instead of throwing.
    /// </summary>
    async Task RefreshSourceRelationsAsync(IEnumerable<Guid> originalVariantIds, CancellationToken ct)
    {
        if (projectSourceService is null) return;
        foreach (var variantId in originalVariantIds.Distinct())
        {
            var refresh = await projectSourceService.RefreshForFirmwareAsync(variantId, ct);
            if (!refresh.Succeeded)
                auditLog.Write("SourceRelationRefresh", "Deferred", refresh.Error.ToString());
        }
    }
    /// <summary>
    /// Requires the Export feature. An unknown variant gives InvalidInput. The writer receives a
    /// callback that streams the verified payload into its output.
    /// </summary>
    public Task<Outcome<bool>> ExportAsync(Guid variantId, string destination, CancellationToken ct = default) => Guard(async () =>
    {
        await RequireAsync(DorsanorFeature.Export, ct);
        var binary = await repository.GetVariantBinaryAsync(variantId, ct) ?? throw new OperationFailure(ErrorCode.InvalidInput);
        await exportWriter.WriteAsync(destination, output => vaultStore.CopyVerifiedAsync(binary, output, ct), ct);
        auditLog.Write("Export", "Succeeded", binary.BinaryId.ToString()); return true;
    }, "Export");
    /// <summary>
    /// New bundle files are committed in their own session before the metadata update, which runs
    /// outside that session. If the update then fails, those bundle files remain stored.
    /// </summary>
    public Task<Outcome<bool>> UpdateAsync(LibraryEdit edit, CancellationToken ct = default) => Guard(async () =>
    {
        await RequireAsync(DorsanorFeature.LibraryWrite, ct);
        Validate(edit);
        if (edit.AdditionalFiles.Count > 0)
        {
            await EnsureFirmwareCapacityAsync(
                edit.AdditionalFiles.Select(x => x.Expected.Sha256), ct);
            var session = await repository.BeginImportAsync(ct);
            try
            {
                var created = new List<BinaryObject>();
                var restored = new List<BinaryObject>();
                try
                {
                    await SaveBundleFilesAsync(session, edit.VariantId, edit.AdditionalFiles, created, restored, ct);
                    await session.CommitAsync(ct);
                }
                catch
                {
                    // Cleanup mirrors the import, but deletion failures here are swallowed without
                    // an audit entry.
                    foreach (var payload in created.Concat(restored).DistinctBy(x => x.BinaryId))
                    {
                        try { await vaultStore.DeletePayloadAsync(payload, CancellationToken.None); } catch { }
                    }
                    throw;
                }
            }
            finally { await session.DisposeAsync(); }
        }
        await repository.UpdateLibraryEntryAsync(edit, ct);
        if (edit.RemovedBundleFileIds.Count > 0)
        {
            // The repository returns the payloads to delete after removing the bundle records.
            // Deletion then runs one by one, so a failure stops the remaining deletions.
            var removed = await repository.RemoveBundleFilesAsync(edit.VariantId, edit.RemovedBundleFileIds, ct);
            foreach (var payload in removed) await vaultStore.DeletePayloadAsync(payload, ct);
        }
        changeNotifier?.Committed("FirmwareMetadataUpdated");
        auditLog.Write("LibraryMetadataUpdate", "Succeeded", edit.VariantId.ToString()); return true;
    }, "LibraryMetadataUpdate");
    /// <summary>
    /// Requires LibraryWrite and a non-empty ID. The repository decides whether the main payload is
    /// deleted, via DeletePayload, and which additional payloads go with it.
    /// </summary>
    public Task<Outcome<bool>> DeleteAsync(Guid variantId, CancellationToken ct = default) => Guard(async () =>
    {
        await RequireAsync(DorsanorFeature.LibraryWrite, ct);
        if (variantId == Guid.Empty) throw new OperationFailure(ErrorCode.InvalidInput);
        var deletion = await repository.DeleteVariantAsync(variantId, ct);
        if (deletion.DeletePayload) await vaultStore.DeletePayloadAsync(deletion.Binary, ct);
        foreach (var payload in deletion.AdditionalPayloadsToDelete)
            await vaultStore.DeletePayloadAsync(payload, ct);
        changeNotifier?.Committed("FirmwareDeleted");
        auditLog.Write("LibraryDelete", "Succeeded", variantId.ToString()); return true;
    }, "LibraryDelete");
    /// <summary>
    /// Read-only pass-through; Guard supplies the LocalUse check and error mapping.
    /// </summary>
    public Task<Outcome<IReadOnlyList<FirmwareRelationshipDetail>>> RelationshipDetailsAsync(
        Guid variantId, CancellationToken ct = default) =>
        Guard(() =>
            repository.RelationshipDetailsAsync(variantId, ct), "FirmwareRelationshipDetails");
    public Task<Outcome<bool>> LinkRelatedFirmwareAsync(
        Guid variantId, Guid relatedVariantId, string note, CancellationToken ct = default) =>
        Guard(async () =>
        {
            await RequireAsync(DorsanorFeature.LibraryWrite, ct);
            // Both IDs must be non-empty and different. The note must be non-null and within the
            // metadata limit; the length is measured before trimming.
            if (variantId == Guid.Empty || relatedVariantId == Guid.Empty ||
                variantId == relatedVariantId || note is null || note.Length > InputLimits.MaximumMetadataLength)
                throw new OperationFailure(ErrorCode.InvalidInput);
            await repository.LinkRelatedFirmwareAsync(variantId, relatedVariantId, note.Trim(), ct);
            changeNotifier?.Committed("FirmwareRelationshipLinked");
            auditLog.Write("FirmwareRelationshipLink", "Succeeded", variantId.ToString());
            return true;
        }, "FirmwareRelationshipLink");
    public Task<Outcome<IReadOnlyList<FirmwareBundleFileDetail>>> BundleFilesAsync(Guid variantId, CancellationToken ct = default) =>
        Guard(() => repository.BundleFilesAsync(variantId, ct), "FirmwareBundleFiles");
    public Task<Outcome<bool>> ExportBundleFileAsync(Guid componentId, string destination, CancellationToken ct = default) =>
        Guard(async () =>
        {
            await RequireAsync(DorsanorFeature.Export, ct);
            var binary = await repository.GetBundleFileBinaryAsync(componentId, ct) ?? throw new OperationFailure(ErrorCode.InvalidInput);
            await exportWriter.WriteAsync(destination, output => vaultStore.CopyVerifiedAsync(binary, output, ct), ct);
            auditLog.Write("BundleFileExport", "Succeeded", componentId.ToString()); return true;
        }, "BundleFileExport");
    /// <summary>
    /// These queries pass their token to Guard, so the LocalUse check can also be cancelled.
    /// </summary>
    public Task<Outcome<LibraryOverview>> LibraryOverviewAsync(CancellationToken ct) => Guard(() => repository.LibraryOverviewAsync(ct), "LibraryOverview", ct);
    public Task<Outcome<IReadOnlyList<LibraryEntry>>> BrowseLibraryAsync(LibraryFolderPath path, string? search, FirmwareState? state, CancellationToken ct) => Guard(() => repository.BrowseLibraryAsync(path, search, state, ct), "Library", ct);
    /// <summary>
    /// The overload without a token uses CancellationToken.None.
    /// </summary>
    public Task<Outcome<IReadOnlyList<LibraryEntry>>> LibraryAsync(string search = "", FirmwareState? state = null) => LibraryAsync(search, state, CancellationToken.None);
    public Task<Outcome<IReadOnlyList<LibraryEntry>>> LibraryAsync(string? search, FirmwareState? state, CancellationToken ct) => Guard(() => repository.ListAsync(search, state, ct), "Library", ct);
    public Task<Outcome<IReadOnlyList<string>>> SourceValuesAsync() => Guard(() => repository.SourceValuesAsync(), "SourceValues");
    public Task<Outcome<LibraryStatistics>> StatisticsAsync() => Guard(() => repository.StatisticsAsync(), "Statistics");
    public Task<Outcome<LibraryEntry>> LibraryEntryAsync(Guid id, CancellationToken ct = default) => Guard(() => repository.LibraryEntryAsync(id, ct), "LibraryEntry", ct);
    public Task<Outcome<IReadOnlyList<LibraryEntry>>> HardwareSoftwareMatchesAsync(string hw, string sw, Guid? excluded, string search, FirmwareState? state, CancellationToken ct) => Guard(() => repository.HardwareSoftwareMatchesAsync(hw, sw, excluded, search, state, ct), "LibraryHwSw", ct);
    /// <summary>
    /// Without a feature access service every feature is allowed. A denial throws OperationFailure
    /// with the decision's error code, which Guard turns into a failed Outcome.
    /// </summary>
    async Task RequireAsync(DorsanorFeature feature, CancellationToken ct)
    {
        if (featureAccessService is null) return;
        var decision = await featureAccessService.CheckAsync(feature, ct);
        if (!decision.Allowed) throw new OperationFailure(decision.Error);
    }
    /// <summary>
    /// The optional feature access service is passed through as given, possibly null.
    /// </summary>
    Task EnsureFirmwareCapacityAsync(IEnumerable<string> hashes, CancellationToken ct) =>
        FirmwareCapacity.EnsureAsync(repository, featureAccessService, hashes, ct);
    /// <summary>
    /// Every operation except "Statistics" first checks LocalUse. Cancellation is audited and
    /// rethrown. OperationFailure keeps its code; IO, access and argument errors become
    /// AccessFailed; anything else becomes PersistenceFailure. Audit entries never include
    /// exception details.
    /// </summary>
    async Task<Outcome<T>> Guard<T>(Func<Task<T>> action,
        string operation, CancellationToken ct = default)
    {
        try { if (operation != "Statistics") await RequireAsync(DorsanorFeature.LocalUse, ct); return new(await action(), ErrorCode.None); }
        catch (OperationCanceledException) { auditLog.Write(operation, "Cancelled", null); throw; }
        catch (OperationFailure error) { auditLog.Write(operation, error.Code.ToString(), null); return Outcome<T>.Failure(error.Code); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { auditLog.Write(operation, "AccessFailed", null); return Outcome<T>.Failure(ErrorCode.AccessFailed); }
        catch (Exception) { auditLog.Write(operation, "UnexpectedFailure", null); return Outcome<T>.Failure(ErrorCode.PersistenceFailure); }
    }
    /// <summary>
    /// Rejects a request with InvalidInput when the path is blank, the expected size is not
    /// positive or the hash is not 64 characters. It also rejects an undefined state or any text
    /// field that is null or over the limit. A parent original is allowed only for Solution, linked
    /// variant IDs must not be Guid.Empty, and a Solution needs at least one modification name.
    /// Each additional file needs a path, a positive size, a 64-character hash and a role within
    /// the limit.
    /// </summary>
    static void Validate(ImportRequest request)
    {
        var text = new[] { request.Metadata.Make, request.Metadata.Model, request.Metadata.Engine, request.Metadata.EcuManufacturer, request.Metadata.EcuFamily,
            request.Metadata.Hw, request.Metadata.Sw, request.Metadata.MemoryReadType, request.Metadata.SoftwareVersion, request.Metadata.VehicleGroup,
            request.Metadata.CalibrationId, request.VariantLabel, request.ModificationName, request.Source, request.Note }
            .Concat(request.EffectiveModificationNames).ToArray();
        if (string.IsNullOrWhiteSpace(request.ExternalPath) || request.Expected.Size <= 0 || string.IsNullOrWhiteSpace(request.Expected.Sha256) ||
            request.Expected.Sha256.Length != 64 || !Enum.IsDefined(typeof(FirmwareState), request.State) || text.Any(x => x is null || x.Length > InputLimits.MaximumMetadataLength) ||
            ((request.ParentOriginalId is not null && request.State != FirmwareState.Solution) ||
             request.SameSoftwareVariantId == Guid.Empty || request.RelatedFirmwareVariantId == Guid.Empty ||
             (request.State == FirmwareState.Solution && request.EffectiveModificationNames.Count == 0)) ||
            request.AdditionalFiles.Any(x => string.IsNullOrWhiteSpace(x.ExternalPath) || x.Expected.Size <= 0 ||
                x.Expected.Sha256.Length != 64 || x.Role.Length > InputLimits.MaximumMetadataLength))
            throw new OperationFailure(ErrorCode.InvalidInput);
    }
    /// <summary>
    /// Applies the same metadata, state, link and additional-file rules as import. It also requires
    /// a non-empty variant ID and removed bundle IDs that are non-empty and have no duplicates.
    /// There is no main file to check.
    /// </summary>
    static void Validate(LibraryEdit edit)
    {
        var text = new[] { edit.Metadata.Make, edit.Metadata.Model, edit.Metadata.Engine,
            edit.Metadata.EcuManufacturer, edit.Metadata.EcuFamily, edit.Metadata.Hw, edit.Metadata.Sw,
            edit.Metadata.MemoryReadType, edit.Metadata.SoftwareVersion, edit.Metadata.VehicleGroup,
            edit.Metadata.CalibrationId, edit.VariantLabel, edit.ModificationName, edit.Source, edit.Note }
            .Concat(edit.EffectiveModificationNames).ToArray();
        if (edit.VariantId == Guid.Empty || !Enum.IsDefined(typeof(FirmwareState), edit.State) ||
            text.Any(x => x is null || x.Length > InputLimits.MaximumMetadataLength) ||
            ((edit.ParentOriginalId is not null && edit.State != FirmwareState.Solution) ||
             edit.SameSoftwareVariantId == Guid.Empty || edit.RelatedFirmwareVariantId == Guid.Empty ||
             (edit.State == FirmwareState.Solution && edit.EffectiveModificationNames.Count == 0)) ||
            edit.AdditionalFiles.Any(x => string.IsNullOrWhiteSpace(x.ExternalPath) || x.Expected.Size <= 0 ||
            x.Expected.Sha256.Length != 64 || x.Role.Length > InputLimits.MaximumMetadataLength) ||
            edit.RemovedBundleFileIds.Any(x => x == Guid.Empty) ||
            edit.RemovedBundleFileIds.Distinct().Count() != edit.RemovedBundleFileIds.Count)
            throw new OperationFailure(ErrorCode.InvalidInput);
    }
    /// <summary>
    /// Stores each additional file and records it as a bundle file of the owner variant inside the
    /// caller's session. New and restored payloads go into the caller's lists, so the caller's
    /// cleanup covers them too.
    /// </summary>
    async Task SaveBundleFilesAsync(IImportSession session, Guid ownerVariantId,
        IReadOnlyList<FirmwareFileImport> filesToAdd, List<BinaryObject> created,
        List<BinaryObject> restored, CancellationToken ct)
    {
        // Positions follow the given order from zero: the first file gets 0 and the second gets 1.
        var position = 0;
        foreach (var file in filesToAdd)
        {
            using var input = fileSource.OpenRead(file.ExternalPath);
            var actual = await fileAnalyzer.AnalyzeAsync(input, ct);
            // A changed file and a non-seekable stream are both reported as ChangedInput.
            if (actual.Sha256 != file.Expected.Sha256 || actual.Size != file.Expected.Size || !input.CanSeek)
                throw new OperationFailure(ErrorCode.ChangedInput);
            input.Position = 0;
            var binary = await session.FindAsync(actual.Sha256, ct);
            bool isNew = binary is null;
            if (binary is null)
            {
                var storagePath = await vaultStore.StoreAsync(input, actual, ct);
                binary = new BinaryObject(Guid.NewGuid(), actual.Sha256, actual.Size,
                    storagePath, DateTimeOffset.UtcNow);
                created.Add(binary);
            }
            else
            {
                // The same reuse rules as the main import apply: size mismatch fails, an existing
                // payload is read through, and a missing one is restored.
                if (binary.Size != actual.Size) throw new OperationFailure(ErrorCode.PersistenceFailure);
                if (await vaultStore.PayloadExistsAsync(binary, ct)) await vaultStore.CopyVerifiedAsync(binary, Stream.Null, ct);
                else
                {
                    await vaultStore.RestoreAsync(input, binary, actual, ct);
                    restored.Add(binary);
                }
            }
            // Bundle provenance has an empty source and note, and both timestamps are the current
            // time.
            var provenance = new ProvenanceRecord(Guid.NewGuid(), binary.BinaryId,
                Path.GetFileName(file.ExternalPath), "", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, "");
            var bundleFile = new FirmwareBundleFile(Guid.NewGuid(), ownerVariantId,
                binary.BinaryId, provenance.ProvenanceId, file.Role.Trim(), position++);
            await session.SaveBundleFileAsync(bundleFile, binary, isNew, provenance, ct);
        }
    }
}
