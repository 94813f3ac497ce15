/*
 * Keeps a library of project and calibration source files and derives firmware outputs from them.
 * An external file is first classified and decoded by the analyzer registered for its format. Its
 * bytes then go to the vault and its records to the source store. RefreshRelationsAsync relates
 * each source's single "Original" payload to stored Original firmware variants, by exact hash or
 * by structural fingerprint. The candidate and generation methods use RepresentationPatchMapper to
 * map a chosen solution's changes onto a target representation, and PersistGeneratedAsync saves
 * the result through an import session. Every public method runs inside Guard, which turns
 * failures into Outcome error codes. Byte buffers read from the vault or an external file are
 * zeroed in finally blocks once used.
 */
using System.Buffers;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DORSANOR.Domain;

namespace DORSANOR.Application;

public sealed class ProjectSourceService : IProjectSourceService
{
    private readonly ISafeFileSource _files;
    private readonly IFileAnalyzer _fileAnalyzer;
    private readonly IArtifactClassifier _classifier;
    /// <summary>
    /// All registered format analyzers. Each lookup picks one by exact ordinal Format match with
    /// SingleOrDefault, so two analyzers with the same Format make the lookup throw, and Guard
    /// reports that as PersistenceFailure.
    /// </summary>
    private readonly IEnumerable<ISourceArtifactAnalyzer> _analyzers;
    private readonly ISourceArtifactStore _store;
    private readonly IMetadataRepository _metadata;
    private readonly IVaultStore _vault;
    private readonly IAuditLog _log;
    private readonly IExternalExportWriter _exports;
    /// <summary>
    /// Optional; when present it receives a named Committed notice after each successful write, and
    /// when null no notice is sent.
    /// </summary>
    private readonly IPersistentChangeNotifier? _changes;
    /// <summary>
    /// Optional; when null, the LocalUse, LibraryWrite, Export and configuration checks in this
    /// class are skipped; it is also passed on to FirmwareCapacity.EnsureAsync.
    /// </summary>
    private readonly IDorsanorFeatureAccess? _featureAccess;

    /// <summary>
    /// Stores the dependencies as given; no argument is checked for null here.
    /// </summary>
    public ProjectSourceService(
        ISafeFileSource files, IFileAnalyzer fileAnalyzer, IArtifactClassifier classifier,
        IEnumerable<ISourceArtifactAnalyzer> analyzers, ISourceArtifactStore store, IMetadataRepository metadata, IVaultStore vault, IAuditLog log,
        IExternalExportWriter exports, IPersistentChangeNotifier? changes = null, IDorsanorFeatureAccess? featureAccess = null)
    {
        _files = files;
        _fileAnalyzer = fileAnalyzer;
        _classifier = classifier;
        _analyzers = analyzers;
        _store = store;
        _metadata = metadata;
        _vault = vault;
        _log = log;
        _exports = exports;
        _changes = changes;
        _featureAccess = featureAccess;
    }

    /// <summary>
    /// Classifies and decodes one external file without storing anything. Unsupported content
    /// yields a successful Outcome whose value is null, because Guard wraps whatever the action
    /// returns with ErrorCode.None. Unknown or undecodable content yields an analysis with empty
    /// metadata and no solutions.
    /// </summary>
    public Task<Outcome<SourceArtifactAnalysis>> AnalyzeAsync(string path, CancellationToken ct = default)
    {
        Task<Outcome<SourceArtifactAnalysis>> Analyze() => Guard<SourceArtifactAnalysis>(async () =>
        {
            // The same stream is read up to three times: by the classifier, the hasher and the
            // format analyzer. It is disposed when the lambda finishes.
            await using Stream input = _files.OpenRead(path);
            // Seeking is required because Position is reset to 0 before the hashing pass and again
            // before the analyzer pass.
            if (!input.CanSeek)
            {
                throw new OperationFailure(ErrorCode.InvalidInput);
            }
            ArtifactClassification classification = await _classifier.ClassifyAsync(input, Path.GetFileName(path), ct);
            if (classification.ContentClass == ArtifactContentClass.Unsupported)
            {
                return null;
            }
            // Rewinds after classification so the file analyzer hashes the whole file from its
            // first byte.
            input.Position = 0;
            FileAnalysis file = await _fileAnalyzer.AnalyzeAsync(input, ct);
            SourceArtifactDetail? existing = await _store.FindByHashAsync(file.Sha256, ct);
            // A stored record found by hash is attached as Existing only when its binary size also
            // matches the measured size; otherwise Existing is null.
            SourceArtifactDetail? current = existing?.Binary.Size == file.Size ? existing : null;
            // An unrecognised artifact keeps the classifier's own diagnostic and carries the
            // measured FileAnalysis, so callers can still show hash and size.
            if (classification.ContentClass == ArtifactContentClass.UnknownArtifact)
            {
                return new SourceArtifactAnalysis(Path.GetFileName(path), file, classification, "",
                    new SourceArtifactMetadata("", "", "", "", "", "", "", ""),
                    Array.Empty<SourceAnalysisSolution>(), Array.Empty<SourceAnalysisEvidence>(), classification.Diagnostic, current);
            }
            ISourceArtifactAnalyzer? analyzer = _analyzers.SingleOrDefault(x => x.Format.Equals(classification.Format, StringComparison.Ordinal));
            if (analyzer is null)
            {
                // No analyzer for the classified format: the classification is downgraded to
                // UnknownArtifact with an empty analyzer version, which makes SaveAsync reject it.
                return new SourceArtifactAnalysis(Path.GetFileName(path), file,
                    classification with { ContentClass = ArtifactContentClass.UnknownArtifact }, "",
                    new SourceArtifactMetadata("", "", "", "", "", "", "", ""),
                    Array.Empty<SourceAnalysisSolution>(), Array.Empty<SourceAnalysisEvidence>(), "UnsupportedSourceFormat", current);
            }
            // Rewinds again because the file analyzer consumed the stream.
            input.Position = 0;
            try
            {
                // The analyzer's result keeps everything it decoded except Existing, which is
                // replaced by the size-checked record found above.
                return await analyzer.AnalyzeAsync(input, Path.GetFileName(path), file, ct) with { Existing = current };
            }
            catch (InvalidDataException ex)
            {
                // Only the format and the exception type name are logged, not the exception
                // message or the path.
                _log.Write("SourceAnalyze", "Malformed", classification.Format + ":" + ex.GetType().Name);
                // A malformed file is reported as UnknownArtifact but keeps the analyzer version,
                // so the caller can see which decoder rejected it.
                return new SourceArtifactAnalysis(Path.GetFileName(path), file,
                    classification with { ContentClass = ArtifactContentClass.UnknownArtifact }, analyzer.AnalyzerVersion,
                    new SourceArtifactMetadata("", "", "", "", "", "", "", ""), Array.Empty<SourceAnalysisSolution>(), Array.Empty<SourceAnalysisEvidence>(),
                    "UnsupportedOrMalformedSource", current);
            }
        }, "SourceAnalyze");
        return Analyze();
    }

    /// <summary>
    /// Stores an external source file. The order is access check, request validation, re-analysis
    /// of the file, hash comparison, payload storage, record save, relation refresh and reload. An
    /// unchanged file analyzed by the same analyzer version returns the existing record with no
    /// write.
    /// </summary>
    public Task<Outcome<SourceArtifactDetail>> SaveAsync(SourceArtifactSaveRequest request, CancellationToken ct = default)
    {
        Task<Outcome<SourceArtifactDetail>> Save() => Guard<SourceArtifactDetail>(async () =>
        {
            // LibraryWrite is checked before anything else; Guard has already checked LocalUse.
            if (_featureAccess is not null)
            {
                DorsanorFeatureDecision user = await _featureAccess.CheckAsync(DorsanorFeature.LibraryWrite, ct);
                if (!user.Allowed)
                {
                    throw new OperationFailure(user.Error);
                }
            }
            Validate(request);
            // The file is analyzed again here rather than trusting the caller's earlier analysis,
            // so the saved records always reflect the bytes on disk now.
            Outcome<SourceArtifactAnalysis> outcome = await AnalyzeAsync(request.ExternalPath, ct);
            // Only ProjectSource and CalibrationSource proceed. A failed analysis keeps its own
            // error code, while a successful one with a null or other value becomes InvalidInput.
            if (!outcome.Succeeded || outcome.Value is not { Classification.ContentClass: ArtifactContentClass.ProjectSource or ArtifactContentClass.CalibrationSource })
            {
                throw new OperationFailure(outcome.Error == ErrorCode.None ? ErrorCode.InvalidInput : outcome.Error);
            }
            SourceArtifactAnalysis analysis = outcome.Value;
            // The file must still have the size and SHA-256 the user confirmed; any difference
            // throws ChangedInput before anything is stored.
            if (analysis.File.Sha256 != request.Expected.Sha256 || analysis.File.Size != request.Expected.Size)
            {
                throw new OperationFailure(ErrorCode.ChangedInput);
            }
            // Same content and same analyzer version means there is nothing new to save. A newer
            // analyzer version falls through and rewrites solutions and evidence for the existing
            // record.
            if (analysis.Existing is not null && analysis.Existing.Artifact.AnalyzerVersion.Equals(analysis.AnalyzerVersion, StringComparison.Ordinal))
            {
                return analysis.Existing;
            }
            // Capacity is checked against the file's hash before any vault or store write.
            await FirmwareCapacity.EnsureAsync(_metadata, _featureAccess, [analysis.File.Sha256], ct);
            // Opens the file a second time for the vault; the analysis stream was already disposed
            // when AnalyzeAsync returned.
            await using Stream input = _files.OpenRead(request.ExternalPath);
            BinaryObject? binary = await _store.FindBinaryAsync(analysis.File.Sha256, ct);
            // isNew tells the store whether to insert the binary row, and it limits the cleanup in
            // the catch block to brand-new binaries.
            bool isNew = binary is null;
            bool createdPayload = false;
            if (binary is null)
            {
                // A new binary gets a fresh vault key and a new BinaryObject carrying the analyzed
                // hash and size.
                string key = await _vault.StoreAsync(input, analysis.File, ct);
                binary = new BinaryObject(Guid.NewGuid(), analysis.File.Sha256, analysis.File.Size, key, DateTimeOffset.UtcNow);
                createdPayload = true;
            }
            else if (!await _vault.PayloadExistsAsync(binary, ct))
            {
                // An existing binary record whose encrypted payload is absent is refilled from the
                // same file, under the existing record.
                input.Position = 0;
                await _vault.RestoreAsync(input, binary, analysis.File, ct);
                createdPayload = true;
            }
            // Looked up again after the vault step. An existing record supplies the artifact id,
            // creation time and sync settings.
            SourceArtifactDetail? existing = await _store.FindByHashAsync(analysis.File.Sha256, ct);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Without an existing record the id is derived from the hash, so saving the same
            // content always yields the same artifact id.
            Guid artifactId = existing?.Artifact.SourceArtifactId ?? StableGuid("source:" + analysis.File.Sha256);
            // Provenance keeps only the file name, not the directory. The source and note are
            // trimmed, and the observation time is converted to UTC.
            ProvenanceRecord provenance = new(Guid.NewGuid(), binary.BinaryId,
                Path.GetFileName(request.ExternalPath), request.Source.Trim(), request.ObservedAt.ToUniversalTime(), now, request.Note?.Trim() ?? "");
            SourceArtifactKind kind = analysis.Classification.ContentClass == ArtifactContentClass.ProjectSource
                ? SourceArtifactKind.ProjectSource : SourceArtifactKind.Calibration;
            // The new artifact is never archived. For an existing record its sync settings win
            // over those in the request, so re-saving cannot change who receives it.
            SourceArtifact artifact = new(artifactId, binary.BinaryId, provenance.ProvenanceId, kind,
                analysis.Classification.Format, analysis.AnalyzerVersion, request.Metadata,
                existing?.Artifact.CreatedAt ?? now, now, false)
            {
                SyncEnabled = existing?.Artifact.SyncEnabled ?? request.SyncEnabled,
                SyncRecipientDeviceIds = existing?.Artifact.SyncRecipientDeviceIds ?? request.SyncRecipientDeviceIds,
                SyncOwnerDeviceId = existing?.Artifact.SyncOwnerDeviceId ?? request.SyncOwnerDeviceId
            };
            // Solution ids are derived from the content hash and ordinal, so a re-save replaces
            // the same rows instead of adding new ones.
            SourceArtifactSolution[] solutions = analysis.Solutions.Select(x => new SourceArtifactSolution(
                StableGuid($"source-solution:{analysis.File.Sha256}:{x.Ordinal}"), artifactId, x.Ordinal,
                x.RawLabel, x.SemanticLabel, x.PayloadOffset, x.PayloadLength, x.PayloadSha256)).ToArray();
            // ToDictionary throws on a duplicate ordinal, which Guard reports as
            // PersistenceFailure.
            Dictionary<int, SourceArtifactSolution> solutionsByOrdinal = solutions.ToDictionary(x => x.Ordinal);
            List<SourceArtifactEvidence> evidence = new();
            foreach (SourceAnalysisEvidence item in analysis.Evidence)
            {
                Guid? solutionId = null;
                // Version sub-field evidence attaches to an already-defined Solution; a missing/out-of-range Solution stays source-wide.
                if (item.Field == "ProjectVersion" && TryVersionOrdinal(item.Detail, out int ordinal)
                    && solutionsByOrdinal.TryGetValue(ordinal, out var solution))
                {
                    solutionId = solution.SolutionId;
                }
                // Each analyzer finding becomes one evidence row stamped with the current analyzer
                // version.
                evidence.Add(Evidence(artifactId, solutionId, item.Field, item.Value, item.Origin, item.Status, item.Detail, analysis.AnalyzerVersion));
            }
            // Metadata fields the user typed differently from the analyzer's prefill are added as
            // UserAssertion evidence.
            AddEditedEvidence(evidence, artifactId, analysis.Metadata, request.Metadata, analysis.AnalyzerVersion);
            // Set only after the store accepted the records, so the catch block can tell whether
            // the payload is still unreferenced.
            bool stored = false;
            try
            {
                await _store.SaveAsync(artifact, binary, isNew, provenance, solutions, evidence, ct);
                stored = true;
                // Reloads the full detail, because RefreshRelationsAsync needs the persisted
                // solutions; a missing record counts as PersistenceFailure.
                SourceArtifactDetail? saved = await _store.GetAsync(artifactId, ct) ?? throw new OperationFailure(ErrorCode.PersistenceFailure);
                // A null variant id compares the source against every stored Original variant.
                await RefreshRelationsAsync(saved, null, ct);
                _changes?.Committed("SourceArtifactSaved");
                _log.Write("SourceArtifact", existing is null ? "Created" : "Updated", artifactId.ToString("N"));
                // Reloaded once more so the returned detail includes the relations just written;
                // if that read returns null, the pre-refresh detail is returned.
                return await _store.GetAsync(artifactId, ct) ?? saved;
            }
            catch
            {
                // Only a payload for a brand-new binary whose records were not stored is removed.
                // A payload restored for an existing binary record is kept even when the save
                // fails. When deletion fails, the storage key is logged so the object can be
                // removed later.
                if (createdPayload && isNew && !stored)
                    {
                        // CancellationToken.None lets the cleanup run even when the failure was a
                        // cancellation.
                        try { await _vault.DeletePayloadAsync(binary, CancellationToken.None); }
                        catch { _log.Write("SourceArtifactCleanup", "EncryptedObjectRequiresRemoval", binary.StorageKey); }
                    }
                // Rethrows so Guard maps the original failure to its error code.
                throw;
            }
        }, "SourceSave");
        return Save();
    }

    /// <summary>
    /// Returns every stored source detail exactly as the store lists it, with no re-analysis.
    /// </summary>
    public Task<Outcome<IReadOnlyList<SourceArtifactDetail>>> ListAsync(CancellationToken ct = default)
        => Guard(() => _store.ListAsync(ct), "SourceList");

    /// <summary>
    /// Copies a stored source's verified payload to a destination through the export writer.
    /// </summary>
    public Task<Outcome<bool>> ExportAsync(Guid sourceArtifactId, string destination, CancellationToken ct = default)
    {
        Task<Outcome<bool>> Export() => Guard<bool>(async () =>
        {
            // Argument checks come before the Export check, so bad input fails with InvalidInput
            // even when export is not allowed.
            if (sourceArtifactId == Guid.Empty || string.IsNullOrWhiteSpace(destination))
            {
                throw new OperationFailure(ErrorCode.InvalidInput);
            }
            if (_featureAccess is not null)
            {
                DorsanorFeatureDecision user = await _featureAccess.CheckAsync(DorsanorFeature.Export, ct);
                if (!user.Allowed)
                {
                    throw new OperationFailure(user.Error);
                }
            }
            SourceArtifactDetail source = await _store.GetAsync(sourceArtifactId, ct) ?? throw new OperationFailure(ErrorCode.InvalidInput);
            // The export writer supplies the output stream, and the vault writes the stored binary
            // into it through CopyVerifiedAsync.
            await _exports.WriteAsync(destination, output => _vault.CopyVerifiedAsync(source.Binary, output, ct), ct);
            _log.Write("SourceArtifactExport", "Succeeded", sourceArtifactId.ToString("N"));
            return true;
        }, "SourceExport");
        return Export();
    }

    /// <summary>
    /// Edits the eight metadata fields with an optimistic check: expected must equal the stored
    /// metadata, otherwise ChangedInput is returned.
    /// </summary>
    public Task<Outcome<SourceArtifactDetail>> UpdateMetadataAsync(Guid sourceArtifactId, SourceArtifactMetadata expected, SourceArtifactMetadata updated, CancellationToken ct = default)
    {
        Task<Outcome<SourceArtifactDetail>> Update() => Guard<SourceArtifactDetail>(async () =>
        {
            if (_featureAccess is not null)
            {
                DorsanorFeatureDecision allowed = await _featureAccess.CheckAsync(DorsanorFeature.LibraryWrite, ct);
                if (!allowed.Allowed)
                {
                    throw new OperationFailure(allowed.Error);
                }
            }
            // Lengths are measured after trimming, because Fields trims each value.
            if (sourceArtifactId == Guid.Empty || Fields(updated).Any(field => field.Value.Length > InputLimits.MaximumMetadataLength))
            {
                throw new OperationFailure(ErrorCode.InvalidInput);
            }
            SourceArtifactDetail current = await _store.GetAsync(sourceArtifactId, ct) ?? throw new OperationFailure(ErrorCode.InvalidInput);
            // Archived artifacts cannot be edited and report ChangedInput, like a concurrent edit.
            if (current.Artifact.Archived || current.Artifact.Metadata != expected)
            {
                throw new OperationFailure(ErrorCode.ChangedInput);
            }
            IReadOnlyList<(string Field, string Value)> fields = Fields(updated);
            // Fields returns its values in the constructor's parameter order, so indexes 0 to 7
            // rebuild the metadata with every value trimmed.
            SourceArtifactMetadata normalized = new(
                fields[0].Value, fields[1].Value, fields[2].Value, fields[3].Value,
                fields[4].Value, fields[5].Value, fields[6].Value, fields[7].Value);
            // An edit that only added surrounding spaces trims back to the expected values and
            // returns the current record without a write.
            if (normalized == expected)
            {
                return current;
            }
            List<SourceArtifactEvidence> evidence = new();
            // Evidence compares the new values with the previous saved metadata. A field cleared
            // to empty produces no evidence row.
            AddEditedEvidence(evidence, sourceArtifactId, expected, normalized, current.Artifact.AnalyzerVersion);
            // The store receives expected as well, so it can repeat the concurrency check at write
            // time.
            await _store.UpdateMetadataAsync(sourceArtifactId, expected, normalized, evidence, ct);
            _changes?.Committed("SourceArtifactMetadataEdited");
            _log.Write("SourceArtifact", "MetadataEdited", sourceArtifactId.ToString("N"));
            // Reloaded so the caller sees the stored edit; a vanished record counts as
            // PersistenceFailure.
            return await _store.GetAsync(sourceArtifactId, ct) ?? throw new OperationFailure(ErrorCode.PersistenceFailure);
        }, "SourceMetadataEdit");
        return Update();
    }

    /// <summary>
    /// Archives the artifact and deletes its vault payload unless another record still uses it.
    /// </summary>
    public Task<Outcome<bool>> DeleteAsync(Guid sourceArtifactId, CancellationToken ct = default)
    {
        Task<Outcome<bool>> Delete() => Guard<bool>(async () =>
        {
            if (_featureAccess is not null)
            {
                DorsanorFeatureDecision allowed = await _featureAccess.CheckAsync(DorsanorFeature.LibraryWrite, ct);
                if (!allowed.Allowed)
                {
                    throw new OperationFailure(allowed.Error);
                }
            }
            if (sourceArtifactId == Guid.Empty)
            {
                throw new OperationFailure(ErrorCode.InvalidInput);
            }
            (BinaryObject Binary, bool SharedPayload)? archived = await _store.ArchiveAsync(sourceArtifactId, ct);
            // A null result from ArchiveAsync yields false, with no notification and no log entry.
            if (archived is null)
            {
                return false;
            }
            // SharedPayload keeps the encrypted object when another record still points to the
            // same binary.
            if (!archived.Value.SharedPayload)
            {
                await _vault.DeletePayloadAsync(archived.Value.Binary, ct);
            }
            _changes?.Committed("SourceArtifactDeleted");
            _log.Write("SourceArtifact", "Deleted", sourceArtifactId.ToString("N"));
            return true;
        }, "SourceDelete");
        return Delete();
    }

    /// <summary>
    /// Turns syncing of one artifact on or off; only the Guard check applies before the store call.
    /// </summary>
    public Task<Outcome<bool>> SetSyncEnabledAsync(Guid sourceArtifactId, bool enabled, CancellationToken ct = default)
    {
        Task<Outcome<bool>> Set() => Guard<bool>(async () =>
        {
            if (sourceArtifactId == Guid.Empty)
            {
                throw new OperationFailure(ErrorCode.InvalidInput);
            }
            await _store.SetSyncEnabledAsync(sourceArtifactId, enabled, ct);
            _changes?.Committed(enabled ? "SourceArtifactSyncEnabled" : "SourceArtifactSyncDisabled");
            _log.Write("SourceArtifactSync", enabled ? "Enabled" : "Disabled", sourceArtifactId.ToString("N"));
            return true;
        }, "SourceSyncSelection");
        return Set();
    }

    public Task<Outcome<bool>> SetSyncRecipientsAsync(Guid sourceArtifactId,
        IReadOnlyCollection<string> recipientDeviceIds, string ownerDeviceId, CancellationToken ct = default)
    {
        Task<Outcome<bool>> Set() => Guard<bool>(async () =>
        {
            if (sourceArtifactId == Guid.Empty)
            {
                throw new OperationFailure(ErrorCode.InvalidInput);
            }
            // Drops blank ids, trims, removes duplicates and sorts ordinally, e.g. [" b", "a", "",
            // "a"] becomes ["a", "b"].
            string[] normalized = recipientDeviceIds.Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim()).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray();
            await _store.SetSyncRecipientsAsync(sourceArtifactId, normalized, ownerDeviceId, ct);
            // An empty recipient list is announced as sync disabled.
            _changes?.Committed(normalized.Length == 0 ? "SourceArtifactSyncDisabled" : "SourceArtifactRecipientsChanged");
            // The log records the artifact id and the recipient count, not the device ids.
            _log.Write("SourceArtifactSync", "RecipientsChanged", $"{sourceArtifactId:N}:{normalized.Length}");
            return true;
        }, "SourceSyncRecipients");
        return Set();
    }

    /// <summary>
    /// Recomputes every stored source's relation to one Original firmware variant, for example
    /// after that firmware was added.
    /// </summary>
    public Task<Outcome<bool>> RefreshForFirmwareAsync(Guid originalVariantId, CancellationToken ct = default)
        => Guard(async () =>
        {
            if (originalVariantId == Guid.Empty)
            {
                throw new OperationFailure(ErrorCode.InvalidInput);
            }
            // The variant must be listed with state Original; an unknown id or a Solution variant
            // gives InvalidInput.
            LibraryEntry original = (await _metadata.ListAsync("", null, ct))
                .SingleOrDefault(x => x.Variant.VariantId == originalVariantId && x.Variant.State == FirmwareState.Original)
                ?? throw new OperationFailure(ErrorCode.InvalidInput);
            foreach (SourceArtifactDetail source in await _store.ListAsync(ct))
            {
                // With onlyVariantId set, the list handed to ReplaceRelationsAsync holds at most
                // the relation for this variant.
                await RefreshRelationsAsync(source, original.Variant.VariantId, ct);
            }
            return true;
        }, "SourceRefreshForFirmware");

    /// <summary>
    /// Lists the solutions of stored sources that can be applied to one Original firmware variant,
    /// or to one of its bundle files when targetSha256 is set.
    /// </summary>
    public Task<Outcome<IReadOnlyList<SourceFirmwareCandidate>>> CandidatesAsync(
        Guid originalVariantId, string? targetSha256 = null, CancellationToken ct = default)
        => Guard<IReadOnlyList<SourceFirmwareCandidate>>(async () =>
        {
            // The target must be a stored Original variant; otherwise InvalidInput.
            LibraryEntry original = (await _metadata.ListAsync("", null, ct))
                .SingleOrDefault(x => x.Variant.VariantId == originalVariantId && x.Variant.State == FirmwareState.Original)
                ?? throw new OperationFailure(ErrorCode.InvalidInput);
            // Candidate generation is the public product-proof path: it must prove the complete structural
            // format before showing contained solutions, rather than trusting list-only classifier heuristics.
            foreach (SourceArtifactDetail current in await _store.ListAsync(ct))
            {
                // Sources analyzed by an older analyzer version are re-decoded first, so the
                // relations and solutions below come from the current analyzer.
                SourceArtifactDetail analyzed = await EnsureCurrentAnalysisAsync(current, ct);
                await RefreshRelationsAsync(analyzed, originalVariantId, ct);
            }
            // Listed again so the relations written by the refresh loop are visible.
            IReadOnlyList<SourceArtifactDetail> sources = await _store.ListAsync(ct);
            List<SourceFirmwareCandidate> candidates = new();
            foreach (SourceArtifactDetail source in sources)
            {
                // Only Exact or Structural relations to this variant count. If several exist, the
                // one with the higher status value is kept.
                SourceFirmwareRelation? relation = source.Relations
                    .Where(x => x.FirmwareVariantId == originalVariantId
                        && x.Status is SourceEvidenceStatus.Exact or SourceEvidenceStatus.Structural)
                    .OrderByDescending(x => x.Status).FirstOrDefault();
                if (relation is null)
                {
                    continue;
                }
                foreach (SourceArtifactSolution solution in source.Solutions
                    .Where(x => !x.SemanticLabel.Equals("Original", StringComparison.OrdinalIgnoreCase)))
                {
                    // A blank targetSha256 means the Original's main binary; otherwise a bundle
                    // file of that Original is selected by its hash.
                    string targetHash = string.IsNullOrWhiteSpace(targetSha256) ? original.Binary.Sha256 : targetSha256;
                    // Persisted relations are not solution-specific. "Possible" therefore requires
                    // the actual modification to have safe unique byte positions in the filtered representation;
                    // a Solution whose changes are absent from that representation is never advertised as relevant,
                    // while a modified baseline/output may still display its target representation.
                    (SourceEvidenceStatus status, string reason) =
                        await EvaluateSolutionTargetAsync(source, solution, original, targetHash, ct);
                    if (status is SourceEvidenceStatus.Exact or SourceEvidenceStatus.Structural)
                    {
                        // Exact evidence makes the candidate Verified and Structural makes it
                        // Experimental. The reason is kept as a warning only for Experimental
                        // candidates.
                        SourceGenerationReadiness readiness = status == SourceEvidenceStatus.Exact
                            ? SourceGenerationReadiness.Verified : SourceGenerationReadiness.Experimental;
                        candidates.Add(new SourceFirmwareCandidate(source, solution, relation with
                        {
                            Status = status,
                            Reason = reason
                        }, readiness, readiness == SourceGenerationReadiness.Verified ? "" : reason));
                    }
                }
            }
            // Verified candidates sort first, then by solution ordinal; solutions of different
            // sources with equal ordinals keep listing order.
            return candidates.OrderByDescending(x => x.Readiness)
                .ThenBy(x => x.Solution.Ordinal).ToArray();
        }, "SourceCandidates");

    /// <summary>
    /// Identifies a file outside the library against stored sources. It returns the best-matching
    /// source's metadata and every applicable solution, or a null value when no source matches.
    /// </summary>
    public Task<Outcome<ExternalSourceKnowledge>> CandidatesAsync(
        string externalPath, FileAnalysis expected, CancellationToken ct = default)
        => Guard<ExternalSourceKnowledge>(async () =>
        {
            // Reads the whole file into memory after confirming its size and hash, so every
            // comparison below works on the confirmed bytes.
            byte[] target = await ReadExternalAsync(externalPath, expected, ct);
            try
            {
                List<SourceFirmwareCandidate> candidates = new();
                List<(SourceArtifactDetail Source, SourceEvidenceStatus Status, string Reason, SourceArtifactSolution? Solution)> identified = new();
                foreach (SourceArtifactDetail listed in await _store.ListAsync(ct))
                {
                    SourceArtifactDetail source = await EnsureCurrentAnalysisAsync(listed, ct);
                    // A solution counts as an exact match when its payload has the file's size and
                    // hash; this can be any solution, including a modified one.
                    SourceArtifactSolution[] exactSolutions = source.Solutions
                        .Where(x => x.PayloadLength == expected.Size && x.PayloadSha256.Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase)).ToArray();
                    // Exactly one such solution is required; zero or several leave exact null, and
                    // the Original-baseline comparison is used instead.
                    SourceArtifactSolution? exact = exactSolutions.Length == 1 ? exactSolutions[0] : null;
                    SourceArtifactSolution? originalSolution = OriginalSolution(source);
                    (SourceEvidenceStatus Status, string Reason) relation = exact is not null
                        ? (SourceEvidenceStatus.Exact, "Exact embedded version SHA-256 and size")
                        : originalSolution is null ? (SourceEvidenceStatus.Missing, "No structured Original version")
                        : await EvaluateExternalTargetAsync(source, originalSolution, target, ct);
                    // Sources with only Missing or Blocked evidence are skipped entirely.
                    if (relation.Status is not SourceEvidenceStatus.Exact and not SourceEvidenceStatus.Structural)
                    {
                        continue;
                    }
                    // Every matching source is recorded, and the best one is chosen after the
                    // loop.
                    identified.Add((source, relation.Status, relation.Reason, exact));
                    // Solutions are offered only when the source has a single Original, because
                    // the patch is computed relative to that baseline.
                    if (originalSolution is not null)
                    {
                        foreach (SourceArtifactSolution solution in source.Solutions
                            .Where(x => !x.SemanticLabel.Equals("Original", StringComparison.OrdinalIgnoreCase)))
                        {
                            (SourceEvidenceStatus status, string reason, IReadOnlyDictionary<int, byte>? _) =
                                await EvaluateExternalSolutionAsync(source, originalSolution, solution, target, ct);
                            if (status is SourceEvidenceStatus.Exact or SourceEvidenceStatus.Structural)
                            {
                                SourceGenerationReadiness readiness = status == SourceEvidenceStatus.Exact
                                    ? SourceGenerationReadiness.Verified : SourceGenerationReadiness.Experimental;
                                DateTimeOffset now = DateTimeOffset.UtcNow;
                                // The relation is built in memory and not stored. Its id is
                                // derived from source, Original solution and file hash, and its
                                // variant id is Guid.Empty because the file is not in the library.
                                SourceFirmwareRelation candidateRelation = new(StableGuid($"external-source-relation:{source.Artifact.SourceArtifactId:N}:{originalSolution.SolutionId:N}:{expected.Sha256}"), source.Artifact.SourceArtifactId, originalSolution.SolutionId, Guid.Empty, status, reason, source.Artifact.AnalyzerVersion, now, now, false);
                                candidates.Add(new SourceFirmwareCandidate(source, solution, candidateRelation,
                                    readiness, readiness == SourceGenerationReadiness.Verified ? "" : reason));
                            }
                        }
                    }
                }
                // Best match: exact evidence first, then the most filled metadata fields (0 to 8),
                // then the original filename in culture-insensitive order.
                var best = identified.OrderByDescending(x => x.Status == SourceEvidenceStatus.Exact)
                    .ThenByDescending(x => MetadataCompleteness(x.Source.Artifact.Metadata)).ThenBy(x => x.Source.Provenance.OriginalFilename, StringComparer.CurrentCultureIgnoreCase).FirstOrDefault();
                // With no identified source, FirstOrDefault yields a default tuple whose Source is
                // null, so the Outcome succeeds with a null value. ExactVersion carries the best
                // source's single exact solution, if any.
                return best.Source is null ? null : new ExternalSourceKnowledge(best.Source.Artifact.Metadata,
                    candidates.OrderByDescending(x => x.Readiness).ThenBy(x => x.Source.Provenance.OriginalFilename, StringComparer.CurrentCultureIgnoreCase)
                        .ThenBy(x => x.Solution.Ordinal).ToArray(), best.Status, best.Reason, IdentifiedMetadata(best.Source)) { ExactVersion = best.Solution };
            }
            finally
            {
                // The external file's bytes are cleared whether identification succeeded or threw.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(target);
            }
        }, "ExternalSourceCandidates");

    /// <summary>
    /// Applies one stored solution to an external file, records the result as a generated variant
    /// and writes the patched bytes to the destination.
    /// </summary>
    public Task<Outcome<bool>> ExportExternalAsync(ExternalSourceGenerationRequest request, CancellationToken ct = default)
        => Guard(async () =>
        {
            if (request.SourceArtifactId == Guid.Empty
                || request.SourceSolutionId == Guid.Empty || string.IsNullOrWhiteSpace(request.TargetPath) || string.IsNullOrWhiteSpace(request.Destination))
            {
                throw new OperationFailure(ErrorCode.InvalidInput);
            }
            SourceArtifactDetail source = await _store.GetAsync(request.SourceArtifactId, ct) ?? throw new OperationFailure(ErrorCode.InvalidInput);
            // The source must have exactly one Original solution, and the requested solution must
            // be a different one.
            SourceArtifactSolution original = OriginalSolution(source) ?? throw new OperationFailure(ErrorCode.InvalidInput);
            SourceArtifactSolution desired = source.Solutions.SingleOrDefault(x => x.SolutionId == request.SourceSolutionId
                && !x.SemanticLabel.Equals("Original", StringComparison.OrdinalIgnoreCase)) ?? throw new OperationFailure(ErrorCode.InvalidInput);
            // Re-reads the target and rejects it with ChangedInput if its bytes no longer match
            // the expected size and hash.
            byte[] target = await ReadExternalAsync(request.TargetPath, request.Expected, ct);
            byte[]? output = null;
            try
            {
                (SourceEvidenceStatus Status, string Reason, IReadOnlyDictionary<int, byte>? Patch) relation =
                    await EvaluateExternalSolutionAsync(source, original, desired, target, ct);
                // Exact gives Verified, Structural gives Experimental, and any other status gives
                // Blocked.
                SourceGenerationReadiness readiness = relation.Status == SourceEvidenceStatus.Exact ? SourceGenerationReadiness.Verified
                    : relation.Status == SourceEvidenceStatus.Structural ? SourceGenerationReadiness.Experimental : SourceGenerationReadiness.Blocked;
                // Blocked output is never written, and Experimental output only when the caller
                // acknowledged it.
                if (readiness == SourceGenerationReadiness.Blocked || readiness == SourceGenerationReadiness.Experimental && !request.AcknowledgeExperimental)
                {
                    throw new OperationFailure(ErrorCode.InvalidInput);
                }
                // The patch is applied to a copy so the target buffer stays intact until it is
                // zeroed.
                output = target.ToArray();
                // Patch is non-null here, because EvaluateExternalSolutionAsync returns a map with
                // every Exact or Structural status and Blocked was rejected above.
                foreach (KeyValuePair<int, byte> byteValue in relation.Patch!)
                {
                    output[byteValue.Key] = byteValue.Value;
                }
                // Persisted before the export is written, with no target variant because the file
                // is external. The external file's hash is recorded as the target.
                await PersistGeneratedAsync(source, desired, output, false, readiness, relation.Status, null, request.Expected.Sha256, ct);
                await _exports.WriteAsync(request.Destination, async destination => await destination.WriteAsync(output, ct), ct);
                // The log ties the target hash, source, solution and the SHA-256 of the written
                // output together.
                _log.Write("ExternalSourceGeneration", readiness.ToString(), $"{request.Expected.Sha256}:{source.Artifact.SourceArtifactId:N}:{desired.SolutionId:N}:{Convert.ToHexString(SHA256.HashData(output))}");
                return true;
            }
            finally
            {
                // Both the target and the patched output are cleared, even when persistence or
                // export failed.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(target);
                if (output is not null)
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(output);
                }
            }
        }, "ExternalSourceExport");

    /// <summary>
    /// Produces a stored firmware variant from one stored solution. Without a target variant the
    /// solution's own bytes are saved; with one, its changes are patched onto the selected
    /// representation of that Original.
    /// </summary>
    public Task<Outcome<SourceGenerationResult>> GenerateAsync(
        SourceGenerationRequest request, CancellationToken ct = default)
        => Guard(async () =>
        {
            SourceArtifactDetail source = await _store.GetAsync(request.SourceArtifactId, ct)
                ?? throw new OperationFailure(ErrorCode.InvalidInput);
            // Any solution may be requested, including the Original one.
            SourceArtifactSolution solution = source.Solutions.SingleOrDefault(x => x.SolutionId == request.SourceSolutionId)
                ?? throw new OperationFailure(ErrorCode.InvalidInput);
            // Generation needs the same filtered mapping used by project opening. Persist the known target first
            // so a Structural relation created there is visible to the explicit generation guard below.
            SourceFirmwareRelation? relation = null;
            LibraryEntry? target = null;
            SourceEvidenceStatus effectiveStatus = SourceEvidenceStatus.Missing;
            bool isOriginal = solution.SemanticLabel.Equals("Original", StringComparison.OrdinalIgnoreCase);
            if (request.TargetVariantId is { } targetVariantId)
            {
                // Relations are refreshed for this target first, so a relation created here is
                // visible in the reload below.
                await RefreshRelationsAsync(source, targetVariantId, ct);
                source = await _store.GetAsync(source.Artifact.SourceArtifactId, ct) ?? source;
                relation = source.Relations.FirstOrDefault(x => x.FirmwareVariantId == targetVariantId
                    && x.SourceSolutionId == OriginalSolution(source)?.SolutionId);
                // This stored relation status is overwritten by the solution-specific evaluation
                // below before it is used.
                effectiveStatus = relation?.Status ?? SourceEvidenceStatus.Missing;
                // The target must be a stored Original variant; otherwise InvalidInput.
                target = (await _metadata.ListAsync("", null, ct))
                    .SingleOrDefault(x => x.Variant.VariantId == targetVariantId && x.Variant.State == FirmwareState.Original)
                    ?? throw new OperationFailure(ErrorCode.InvalidInput);
                string targetHash = string.IsNullOrWhiteSpace(request.TargetSha256) ? target.Binary.Sha256 : request.TargetSha256;
                (SourceEvidenceStatus status, string reason) = await EvaluateSolutionTargetAsync(source, solution, target, targetHash, ct);
                // The effective status comes from the solution-specific check, so a Structural
                // baseline still counts as Missing when this solution's changes cannot be mapped.
                effectiveStatus = status;
            }
            // Worked cases: no target leaves Missing, which gives Experimental for the Original
            // solution and Blocked for any other. Exact gives Verified, Blocked stays Blocked, and
            // Structural gives Experimental.
            SourceGenerationReadiness readiness = effectiveStatus == SourceEvidenceStatus.Exact ? SourceGenerationReadiness.Verified
                : effectiveStatus == SourceEvidenceStatus.Blocked ? SourceGenerationReadiness.Blocked
                : isOriginal || effectiveStatus == SourceEvidenceStatus.Structural ? SourceGenerationReadiness.Experimental
                : SourceGenerationReadiness.Blocked;
            // A non-original solution remains experimental until an independently verified ECU target relation exists.
            if (readiness == SourceGenerationReadiness.Blocked || (readiness == SourceGenerationReadiness.Experimental && !request.AcknowledgeExperimental))
            {
                throw new OperationFailure(ErrorCode.InvalidInput);
            }
            // The project bytes are read through the vault's verified copy, and ExtractSolution
            // checks the solution slice against its stored hash.
            byte[] project = await ReadAsync(source.Binary, ct);
            byte[] solutionBytes = ExtractSolution(project, solution);
            // The output starts as a copy of the solution bytes; without a target this copy is
            // what gets persisted.
            byte[] output = solutionBytes.ToArray();
            try
            {
            if (target is not null)
            {
                SourceArtifactSolution original = OriginalSolution(source) ?? throw new OperationFailure(ErrorCode.InvalidInput);
                byte[] baseline = ExtractSolution(project, original);
                byte[]? targetBytes = null;
                try
                {
                    // The selectable representations are the Original's main binary followed by
                    // its bundle files; the first one whose hash matches is used.
                    List<BinaryObject> candidates = new() { target.Binary };
                    candidates.AddRange((await _metadata.BundleFilesAsync(target.Variant.VariantId, ct))
                        .Select(x => x.Binary));
                    string targetHash = string.IsNullOrWhiteSpace(request.TargetSha256) ? target.Binary.Sha256 : request.TargetSha256;
                    BinaryObject selectedTarget = candidates.FirstOrDefault(x => x.Sha256.Equals(targetHash, StringComparison.OrdinalIgnoreCase))
                        ?? throw new OperationFailure(ErrorCode.InvalidInput);
                    targetBytes = await ReadAsync(selectedTarget, ct);
                    // The baseline is passed twice, as the reference and as the unmodified input,
                    // and the mapper returns byte positions in the target that receive the
                    // solution's values.
                    IReadOnlyDictionary<int, byte>? patch = await RepresentationPatchMapper.MapAsync(
                        baseline, baseline, solutionBytes, targetBytes, ct);
                    // A null map means the changes could not be placed unambiguously, and nothing
                    // is generated.
                    if (patch is null)
                    {
                        throw new OperationFailure(ErrorCode.InvalidInput);
                    }
                    // The solution copy is cleared before output is replaced by the patched target
                    // bytes.
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(output);
                    output = targetBytes.ToArray();
                    foreach (KeyValuePair<int, byte> item in patch)
                    {
                        output[item.Key] = item.Value;
                    }
                }
                finally
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(baseline);
                    if (targetBytes is not null)
                    {
                        System.Security.Cryptography.CryptographicOperations.ZeroMemory(targetBytes);
                    }
                }
            }
            // The finally below clears output after PersistGeneratedAsync returns, so the method
            // must not keep a reference to it.
            return await PersistGeneratedAsync(source, solution, output, isOriginal,
                readiness, effectiveStatus, request.TargetVariantId, request.TargetSha256, ct);
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(output);
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(solutionBytes);
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(project);
            }
        }, "SourceGenerate");

    /// <summary>
    /// Stores generated bytes as a new firmware record and variant inside one import session. The
    /// binary is reused by hash, with its vault payload restored when absent, and provenance,
    /// solution links and generation lineage are recorded before a single commit.
    /// </summary>
    private async Task<SourceGenerationResult> PersistGeneratedAsync(
        SourceArtifactDetail source, SourceArtifactSolution solution, byte[] output, bool isOriginal,
        SourceGenerationReadiness readiness, SourceEvidenceStatus effectiveStatus, Guid? targetVariantId,
        string targetSha256, CancellationToken ct)
    {
        // Uppercase hex SHA-256 of the output, used for the capacity check and as the binary key.
        string sha = Convert.ToHexString(SHA256.HashData(output));
        await FirmwareCapacity.EnsureAsync(_metadata, _featureAccess, [sha], ct);
        if (_featureAccess is not null)
        {
            // One configuration allowance is consumed before any vault or session write begins.
            DorsanorFeatureDecision reservedConfig = await _featureAccess.ConsumeConfigurationAsync(ct);
            if (!reservedConfig.Allowed)
            {
                throw new OperationFailure(reservedConfig.Error);
            }
        }
        // The session is disposed on every path; only CommitAsync makes its writes permanent.
        await using IImportSession session = await _metadata.BeginImportAsync(ct);
        // An identical output already in the library reuses that binary record instead of creating
        // a new one.
        BinaryObject? binary = await session.FindAsync(sha, ct);
        bool isNew = binary is null;
        bool created = false;
        bool committed = false;
        try
        {
            if (binary is null)
            {
                // Wraps the output read-only, so the vault stores exactly these bytes.
                await using var plaintext = new MemoryStream(output, false);
                string key = await _vault.StoreAsync(plaintext, new FileAnalysis(output.Length, sha, "Unknown",
                    ConfidenceLevel.High, ChecksumStatus.NotFound), ct);
                binary = new BinaryObject(Guid.NewGuid(), sha, output.Length, key, DateTimeOffset.UtcNow);
                created = true;
            }
            else if (!await _vault.PayloadExistsAsync(binary, ct))
            {
                await using var plaintext = new MemoryStream(output, false);
                // An existing binary record whose payload is missing gets it restored. Unlike
                // SaveAsync, this restored payload is also removed if the commit does not happen.
                await _vault.RestoreAsync(plaintext, binary, new FileAnalysis(output.Length, sha, "Unknown",
                    ConfidenceLevel.High, ChecksumStatus.NotFound), ct);
                created = true;
            }
            DateTimeOffset now = DateTimeOffset.UtcNow;
            SourceArtifactMetadata metadata = source.Artifact.Metadata;
            // Firmware metadata is copied from the source's saved metadata; the remaining text
            // fields stay empty, and the checksum status is NotFound.
            UserMetadata user = new("", "", metadata.Engine, "",
                metadata.EcuFamily, metadata.Hw, metadata.Sw, "", metadata.SoftwareVersion, "",
                ChecksumStatus.NotFound, metadata.CalibrationId);
            // Each generation creates a new firmware record, even when the binary is reused.
            FirmwareRecord record = new(Guid.NewGuid(), user);
            FirmwareState state = isOriginal ? FirmwareState.Original : FirmwareState.Solution;
            // Experimental output is marked in the variant label itself, e.g. "Stage1" becomes
            // "Stage1 · EXPERIMENTAL".
            string label = readiness == SourceGenerationReadiness.Experimental
                ? solution.RawLabel + " · EXPERIMENTAL" : solution.RawLabel;
            // Generated variants start with syncing off and no recipients.
            FirmwareVariant variant = new(Guid.NewGuid(), record.FirmwareId, binary.BinaryId, state, label, false)
            {
                SyncEnabled = false,
                SyncRecipientDeviceIds = Array.Empty<string>()
            };
            // The semantic label names the modification; an empty semantic label falls back to the
            // raw label.
            string modification = solution.SemanticLabel.Length > 0 ? solution.SemanticLabel : solution.RawLabel;
            // Adds the labels of other non-Original solutions whose payload hash equals
            // targetSha256, e.g. {"EGR"} plus "DPF" gives ["EGR", "DPF"]; duplicates differing
            // only in case collapse to one.
            string[] modificationLabels = source.Solutions
                .Where(x => x.PayloadSha256.Equals(targetSha256, StringComparison.OrdinalIgnoreCase)
                    && x.SemanticLabel.Length > 0 && !x.SemanticLabel.Equals("Original", StringComparison.OrdinalIgnoreCase))
                .Select(x => x.SemanticLabel).Append(modification).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Only a Solution variant gets modification links; an Original output gets none.
            SolutionVariant[] modificationLinks = state == FirmwareState.Solution
                ? modificationLabels.Select(x => new SolutionVariant(Guid.NewGuid(), variant.VariantId, x)).ToArray()
                : Array.Empty<SolutionVariant>();
            // The output name comes from the source file name and the solution label. The note
            // records whether the result is experimental or generated from verified evidence,
            // together with the target hash.
            ProvenanceRecord provenance = new(Guid.NewGuid(), binary.BinaryId,
                SafeOutputName(source.Provenance.OriginalFilename, solution.RawLabel), "Project/Solution Sources Bank", now, now,
                readiness == SourceGenerationReadiness.Experimental
                    ? "UNVERIFIED / EXPERIMENTAL / USER TEST REQUIRED; target SHA-256: " + targetSha256
                    : "Generated from verified project source evidence; ECU checksum/CVN not verified; target SHA-256: " + targetSha256);
            await session.SaveAsync(binary, isNew, provenance, record, variant, modificationLinks, ct);
            // The target variant is linked only for Solution output; an Original output has no
            // parent.
            ImportRequest linkRequest = new("", new FileAnalysis(output.Length, sha, "Unknown", ConfidenceLevel.High, ChecksumStatus.NotFound),
                user, state, label, modification, provenance.Source, now, provenance.Note,
                state == FirmwareState.Solution ? targetVariantId : null, null, false, null, null);
            await session.SaveLinksAsync(variant.VariantId, provenance.ProvenanceId, linkRequest, ct);
            // Lineage never stores Missing: output produced without a target relation is recorded
            // as Structural.
            SourceEvidenceStatus lineageEffective = effectiveStatus == SourceEvidenceStatus.Missing
                ? SourceEvidenceStatus.Structural : effectiveStatus;
            await session.SaveGeneratedLineageAsync(new GeneratedSolutionLineage(Guid.NewGuid(), variant.VariantId,
                targetVariantId, source.Artifact.SourceArtifactId, solution.SolutionId, readiness, lineageEffective, source.Artifact.AnalyzerVersion, now), ct);
            // Nothing generated is visible until this commit; the notice and log entry follow only
            // after it succeeds.
            await session.CommitAsync(ct);
            committed = true;
            _changes?.Committed("SourceSolutionGenerated");
            _log.Write("SourceGeneration", readiness.ToString(), variant.VariantId.ToString("N"));
            return new SourceGenerationResult(variant.VariantId, binary.BinaryId, sha, readiness);
        }
        catch
        {
            // Removes a payload written in this call when the commit did not happen; a cleanup
            // error is swallowed so the original failure is rethrown.
            if (created && !committed && binary is not null)
            {
                try { await _vault.DeletePayloadAsync(binary, CancellationToken.None); }
                catch { /* preserve primary import failure */ }
            }
            throw;
        }
    }

    /// <summary>
    /// Replaces a source's stored relations to Original firmware variants, either to all of them or
    /// only to onlyVariantId. For each variant it keeps the strongest evidence found across the
    /// main binary and its bundle files.
    /// </summary>
    private async Task RefreshRelationsAsync(SourceArtifactDetail source, Guid? onlyVariantId,
        CancellationToken ct)
    {
        // A source without exactly one Original solution keeps its existing relations untouched.
        SourceArtifactSolution? originalSolution = OriginalSolution(source);
        if (originalSolution is null)
        {
            return;
        }
        byte[] project = await ReadAsync(source.Binary, ct);
        // The Original slice must lie inside the project bytes and fit in an int; otherwise the
        // stored record is inconsistent and PersistenceFailure is thrown.
        if (originalSolution.PayloadOffset + originalSolution.PayloadLength > project.Length
            || originalSolution.PayloadLength > int.MaxValue)
        {
            throw new OperationFailure(ErrorCode.PersistenceFailure);
        }
        byte[] baseline = project.AsSpan(checked((int)originalSolution.PayloadOffset), checked((int)originalSolution.PayloadLength)).ToArray();
        try
        {
            // The baseline slice must still hash to the stored Original payload hash; a mismatch
            // counts as PersistenceFailure.
            if (!Convert.ToHexString(SHA256.HashData(baseline)).Equals(originalSolution.PayloadSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new OperationFailure(ErrorCode.PersistenceFailure);
            }
            // The baseline fingerprint is built once and compared with each representation below.
            RepresentationFingerprint baselineFingerprint = await RepresentationFingerprint.CreateAsync(new MemoryStream(baseline, false), baseline.Length, ct);
            LibraryEntry[] originalVariants = (await _metadata.ListAsync("", null, ct))
                .Where(x => x.Variant.State == FirmwareState.Original
                    && (onlyVariantId is null || x.Variant.VariantId == onlyVariantId.Value)).ToArray();
            List<SourceFirmwareRelation> relations = new();
            foreach (LibraryEntry original in originalVariants)
            {
                // The main binary and its bundle files are all candidates; DistinctBy skips a
                // bundle entry that points to the same binary record.
                List<BinaryObject> representations = new() { original.Binary };
                representations.AddRange((await _metadata.BundleFilesAsync(original.Variant.VariantId, ct))
                    .Select(x => x.Binary));
                var best = SourceEvidenceStatus.Missing;
                string reason = "No byte evidence";
                foreach (BinaryObject representation in representations.DistinctBy(x => x.BinaryId))
                {
                    // Exact evidence is decided from stored size and hash alone, without reading
                    // bytes, and it ends the search for this variant.
                    if (representation.Size == originalSolution.PayloadLength
                        && representation.Sha256.Equals(originalSolution.PayloadSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        best = SourceEvidenceStatus.Exact;
                        reason = "Exact embedded baseline SHA-256 and size";
                        break;
                    }
                    byte[] bytes = await ReadAsync(representation, ct);
                    try
                    {
                        RepresentationFingerprint fingerprint = await RepresentationFingerprint.CreateAsync(new MemoryStream(bytes, false), bytes.Length, ct);
                        RepresentationComparison comparison = RepresentationFingerprint.Compare(baselineFingerprint, fingerprint);
                        // A later possible match overwrites an earlier Structural reason, so the
                        // reason stored is that of the last matching representation.
                        if (comparison.IsPossible && best != SourceEvidenceStatus.Exact)
                        {
                            best = SourceEvidenceStatus.Structural;
                            reason = $"Structural byte evidence: {comparison.MatchedBytes} bytes, {comparison.Coverage:P0}";
                        }
                    }
                    finally
                    {
                        System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
                    }
                }
                // Variants without byte evidence get no relation row at all.
                if (best != SourceEvidenceStatus.Missing)
                {
                    DateTimeOffset now = DateTimeOffset.UtcNow;
                    // The relation id is derived from the source, its Original solution and the
                    // variant, so a refresh rewrites the same row.
                    relations.Add(new(StableGuid($"source-relation:{source.Artifact.SourceArtifactId:N}:{originalSolution.SolutionId:N}:{original.Variant.VariantId:N}"), source.Artifact.SourceArtifactId,
                        originalSolution.SolutionId, original.Variant.VariantId, best, reason,
                        source.Artifact.AnalyzerVersion, now, now, false));
                }
            }
            // The new set replaces the source's relations in one store call.
            await _store.ReplaceRelationsAsync(source.Artifact.SourceArtifactId, relations, ct);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(baseline);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(project);
        }
    }

    /// <summary>
    /// Relates the source's baseline to one representation of a stored Original: its main binary or
    /// a bundle file selected by hash. A hash that is not in that set is Blocked. Of duplicate
    /// hashes in the set, the first is taken.
    /// </summary>
    private async Task<(SourceEvidenceStatus Status, string Reason)> EvaluateTargetAsync(
        SourceArtifactDetail source, LibraryEntry original, string targetSha256, CancellationToken ct)
    {
        SourceArtifactSolution? originalSolution = OriginalSolution(source);
        if (originalSolution is null)
        {
            return (SourceEvidenceStatus.Missing, "No structured Original version");
        }
        List<BinaryObject> candidates = new() { original.Binary };
        candidates.AddRange((await _metadata.BundleFilesAsync(original.Variant.VariantId, ct)).Select(x => x.Binary));
        // Hash comparison ignores case; the first matching representation is taken.
        BinaryObject? target = candidates.FirstOrDefault(x => x.Sha256.Equals(targetSha256, StringComparison.OrdinalIgnoreCase));
        if (target is null)
        {
            return (SourceEvidenceStatus.Blocked, "Target representation does not belong to this Original");
        }
        // Identity by stored size and hash needs no bytes to be read.
        if (target.Size == originalSolution.PayloadLength
            && target.Sha256.Equals(originalSolution.PayloadSha256, StringComparison.OrdinalIgnoreCase))
        {
            return (SourceEvidenceStatus.Exact, "Exact embedded baseline SHA-256 and size");
        }
        byte[] project = await ReadAsync(source.Binary, ct);
        // The slice bounds are checked before the project bytes are sliced; a bad stored offset or
        // length counts as PersistenceFailure.
        if (originalSolution.PayloadOffset < 0 || originalSolution.PayloadLength <= 0
            || originalSolution.PayloadLength > int.MaxValue
            || originalSolution.PayloadOffset + originalSolution.PayloadLength > project.Length)
        {
            throw new OperationFailure(ErrorCode.PersistenceFailure);
        }
        byte[] baseline = project.AsSpan(
            checked((int)originalSolution.PayloadOffset),
            checked((int)originalSolution.PayloadLength)).ToArray();
        byte[] bytes = await ReadAsync(target, ct);
        try
        {
            RepresentationFingerprint baselineFingerprint = await RepresentationFingerprint.CreateAsync(new MemoryStream(baseline, false), baseline.Length, ct);
            RepresentationFingerprint targetFingerprint = await RepresentationFingerprint.CreateAsync(new MemoryStream(bytes, false), bytes.Length, ct);
            RepresentationComparison comparison = RepresentationFingerprint.Compare(baselineFingerprint, targetFingerprint);
            // A possible fingerprint match gives Structural with the matched byte count and
            // percent coverage, e.g. "Structural byte evidence: 4096 bytes, 85 %".
            return comparison.IsPossible
                ? (SourceEvidenceStatus.Structural, $"Structural byte evidence: {comparison.MatchedBytes} bytes, {comparison.Coverage:P0}")
                : (SourceEvidenceStatus.Missing, "No byte evidence for the opened representation");
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(project);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(baseline);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Narrows a target relation to one solution: the baseline must relate to the target, and this
    /// solution's changes must map onto it at one or more byte positions.
    /// </summary>
    private async Task<(SourceEvidenceStatus Status, string Reason)> EvaluateSolutionTargetAsync(
        SourceArtifactDetail source, SourceArtifactSolution solution, LibraryEntry original,
        string targetSha256, CancellationToken ct)
    {
        (SourceEvidenceStatus status, string reason) = await EvaluateTargetAsync(source, original, targetSha256, ct);
        // Missing or Blocked baseline evidence is returned unchanged, without reading the project.
        if (status is not SourceEvidenceStatus.Exact and not SourceEvidenceStatus.Structural)
        {
            return (status, reason);
        }
        SourceArtifactSolution? originalSolution = OriginalSolution(source);
        if (originalSolution is null)
        {
            return (SourceEvidenceStatus.Missing, "No structured Original version");
        }
        List<BinaryObject> representations = new() { original.Binary };
        representations.AddRange((await _metadata.BundleFilesAsync(original.Variant.VariantId, ct)).Select(x => x.Binary));
        // Reselects the same representation as EvaluateTargetAsync, the first entry whose hash
        // matches.
        BinaryObject? target = representations.FirstOrDefault(x => x.Sha256.Equals(targetSha256, StringComparison.OrdinalIgnoreCase));
        if (target is null)
        {
            return (SourceEvidenceStatus.Blocked, "Target representation does not belong to this Original");
        }
        byte[] project = await ReadAsync(source.Binary, ct);
        byte[]? baseline = null, modified = null, targetBytes = null;
        try
        {
            baseline = ExtractSolution(project, originalSolution);
            modified = ExtractSolution(project, solution);
            targetBytes = await ReadAsync(target, ct);
            // This only succeeds when the specific encoded Solution changes actual, unambiguous byte positions
            // in the selected, filtered representation. An unrelated Original/Modified byte difference cannot
            // make a Solution look applicable.
            IReadOnlyDictionary<int, byte>? map = await RepresentationPatchMapper.MapAsync(
                baseline, baseline, modified, targetBytes, ct);
            // A successful mapping keeps the baseline's status and reason; a null or empty map
            // downgrades the result to Missing.
            return map is not null && map.Count > 0
                ? (status, reason)
                : (SourceEvidenceStatus.Missing, "The solution changes cannot be mapped unambiguously to the opened representation");
        }
        finally
        {
            if (baseline is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(baseline);
            if (modified is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(modified);
            if (targetBytes is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(targetBytes);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(project);
        }
    }

    /// <summary>
    /// Evaluates one solution against an in-memory external file and, on success, returns the byte
    /// map to apply. The result is Blocked when target bytes conflict with the map, and Missing
    /// when the change is already present or cannot be mapped.
    /// </summary>
    private async Task<(SourceEvidenceStatus Status, string Reason, IReadOnlyDictionary<int, byte>? Patch)>
        EvaluateExternalSolutionAsync(SourceArtifactDetail source, SourceArtifactSolution originalSolution,
            SourceArtifactSolution solution, byte[] target, CancellationToken ct)
    {
        byte[] project = await ReadAsync(source.Binary, ct);
        byte[]? baseline = null, modified = null;
        try
        {
            baseline = ExtractSolution(project, originalSolution);
            modified = ExtractSolution(project, solution);
            // The file counts as exact when it has the size and hash of any solution of this
            // source, not only the Original.
            bool selectedBaseline = source.Solutions.Any(x => x.PayloadLength == target.Length
                && x.PayloadSha256.Equals(Convert.ToHexString(SHA256.HashData(target)), StringComparison.OrdinalIgnoreCase));
            // Baseline identity is exact evidence. It is not the general mapping path: a generation only succeeds
            // when this same source changes can be expressed safely in the opened representation.
            (SourceEvidenceStatus status, string reason) relation = selectedBaseline
                ? (SourceEvidenceStatus.Exact, "Exact embedded version SHA-256 and size")
                : await EvaluateExternalTargetBytesAsync(baseline, originalSolution, target, ct);
            if (relation.status is not SourceEvidenceStatus.Exact and not SourceEvidenceStatus.Structural)
            {
                return (relation.status, relation.reason, null);
            }
            // When the file is byte-identical to a source version of the baseline's length, the
            // map is computed against the baseline; otherwise it is computed against the file
            // itself.
            byte[] mappingTarget = selectedBaseline && target.Length == baseline.Length ? baseline : target;
            IReadOnlyDictionary<int, byte>? map = await RepresentationPatchMapper.MapAsync(
                baseline, baseline, modified, mappingTarget, ct);
            // A mapped position conflicts when the file byte differs from both the mapping target
            // and the desired value. For example, with expected 0x10, desired 0x20 and file 0x30
            // the result is Blocked, while a file byte of 0x20 passes.
            if (map is not null && map.Count > 0
                && map.Any(x => target[x.Key] != mappingTarget[x.Key] && target[x.Key] != x.Value))
            {
                return (SourceEvidenceStatus.Blocked, "Target bytes conflict with the expected baseline or desired patch", null);
            }
            // When every mapped position already holds the desired byte, the file is reported as
            // already modified and no patch is returned.
            if (map is not null && map.Count > 0 && map.All(x => target[x.Key] == x.Value))
            {
                return (SourceEvidenceStatus.Missing, "The modification is already present", null);
            }
            // Only a non-empty map is returned as a usable patch.
            return map is not null && map.Count > 0
                ? (relation.status, relation.reason, map)
                : (SourceEvidenceStatus.Missing, "The solution changes cannot be mapped unambiguously to the opened representation", null);
        }
        finally
        {
            if (baseline is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(baseline);
            if (modified is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(modified);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(project);
        }
    }

    /// <summary>
    /// Compares the source's Original payload with external bytes, clearing the project and
    /// baseline copies afterwards.
    /// </summary>
    private async Task<(SourceEvidenceStatus Status, string Reason)> EvaluateExternalTargetAsync(SourceArtifactDetail source, SourceArtifactSolution originalSolution, byte[] target, CancellationToken ct)
    {
        byte[] project = await ReadAsync(source.Binary, ct);
        byte[]? baseline = null;
        try
        {
            baseline = ExtractSolution(project, originalSolution);
            return await EvaluateExternalTargetBytesAsync(baseline, originalSolution, target, ct);
        }
        finally
        {
            if (baseline is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(baseline);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(project);
        }
    }

    /// <summary>
    /// Checks in order: exact size and hash of the Original payload, then a complete LF-to-CRLF
    /// expansion of the baseline, then a fingerprint comparison. The first two give Exact and the
    /// third gives Structural or Missing.
    /// </summary>
    private static async Task<(SourceEvidenceStatus Status, string Reason)> EvaluateExternalTargetBytesAsync(
        byte[] baseline, SourceArtifactSolution originalSolution, byte[] target, CancellationToken ct)
    {
        if (target.Length == originalSolution.PayloadLength
            && Convert.ToHexString(SHA256.HashData(target)).Equals(originalSolution.PayloadSha256, StringComparison.OrdinalIgnoreCase))
        {
            return (SourceEvidenceStatus.Exact, "Exact embedded baseline SHA-256 and size");
        }
        if (RepresentationPatchMapper.IsLfExpandedRepresentation(baseline, target, ct))
        {
            return (SourceEvidenceStatus.Exact, "Complete reversible byte evidence: LF-to-CRLF expanded representation");
        }
        RepresentationFingerprint baselineFingerprint = await RepresentationFingerprint.CreateAsync(
            new MemoryStream(baseline, false), baseline.Length, ct);
        RepresentationFingerprint targetFingerprint = await RepresentationFingerprint.CreateAsync(
            new MemoryStream(target, false), target.Length, ct);
        RepresentationComparison comparison = RepresentationFingerprint.Compare(baselineFingerprint, targetFingerprint);
        return comparison.IsPossible
            ? (SourceEvidenceStatus.Structural, $"Structural byte evidence: {comparison.MatchedBytes} bytes, {comparison.Coverage:P0}")
            : (SourceEvidenceStatus.Missing, "No byte evidence for the opened representation");
    }

    /// <summary>
    /// Counts the non-blank metadata fields, from 0 to 8; identification uses it to prefer
    /// better-described sources.
    /// </summary>
    private static int MetadataCompleteness(SourceArtifactMetadata value)
        => new[] { value.EcuFamily, value.Hw, value.Sw, value.SoftwareVersion, value.CalibrationId, value.Project, value.Engine, value.FullSoftware }
            .Count(x => !string.IsNullOrWhiteSpace(x));

    // Capture only exact, unambiguous evidence of the current analyzer version as Firmware metadata.
    private static UserMetadata IdentifiedMetadata(SourceArtifactDetail source)
    {
        // A field is set only when exactly one distinct non-empty value exists across the matching
        // evidence rows; two conflicting values such as "A" and "B" give an empty string.
        string Exact(string field)
        {
            var values = source.Evidence.Where(x => x.Field.Equals(field, StringComparison.OrdinalIgnoreCase)
                && x.Status == SourceEvidenceStatus.Exact && x.Origin == EvidenceOrigin.StandardProcedure
                && x.AnalyzerVersion.Equals(source.Artifact.AnalyzerVersion, StringComparison.Ordinal))
                .Select(x => x.Value.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            return values.Length == 1 ? values[0] : "";
        }
        // Engine falls back to the VehicleEngine evidence when no Engine value qualifies.
        return new UserMetadata(Exact("VehicleMake"), Exact("VehicleModel"),
            Exact("Engine") is { Length: > 0 } engine ? engine : Exact("VehicleEngine"), Exact("EcuManufacturer"),
            Exact("EcuFamily"), Exact("Hw"), Exact("Sw"), "", Exact("SoftwareVersion"), "", ChecksumStatus.NotFound,
            Exact("CalibrationId"));
    }

    /// <summary>
    /// Reads an external file fully into memory after checking that it still has the expected size
    /// and hash.
    /// </summary>
    private async Task<byte[]> ReadExternalAsync(
        string path, FileAnalysis expected, CancellationToken ct)
    {
        // The expected size must be positive and fit in an int, and the hash must have 64
        // characters, the length of hex SHA-256.
        if (expected.Size <= 0 || expected.Size > int.MaxValue || expected.Sha256.Length != 64)
        {
            throw new OperationFailure(ErrorCode.InvalidInput);
        }
        await using Stream input = _files.OpenRead(path);
        // Hashing reads the stream once, so it is rewound below before the bytes are copied.
        FileAnalysis actual = await _fileAnalyzer.AnalyzeAsync(input, ct);
        if (actual.Size != expected.Size
            || !actual.Sha256.Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new OperationFailure(ErrorCode.ChangedInput);
        }
        if (!input.CanSeek)
        {
            throw new OperationFailure(ErrorCode.InvalidInput);
        }
        input.Position = 0;
        // The buffer size comes from the size just measured, which was checked against
        // expected.Size to fit in an int.
        byte[] selected = new byte[checked((int)actual.Size)];
        await input.ReadExactlyAsync(selected, ct);
        return selected;
    }

    /// <summary>
    /// Re-decodes a stored source when its analyzer version differs from the registered analyzer's,
    /// saving the new solutions and evidence under the same artifact id. If no analyzer is
    /// registered or the bytes no longer decode, the source is returned unchanged.
    /// </summary>
    private async Task<SourceArtifactDetail> EnsureCurrentAnalysisAsync(
        SourceArtifactDetail source, CancellationToken ct)
    {
        // Opening an old project must not silently re-stamp old heuristic source evidence as a verified
        // structural format.  An explicit project open/read performs a one-shot deterministic upgrade for
        // the concrete persisted bytes; unchanged records stay immutable and share the existing decode.
        ISourceArtifactAnalyzer? analyzer = _analyzers.SingleOrDefault(x => x.Format.Equals(source.Artifact.Format, StringComparison.Ordinal));
        // No analyzer for the stored format, or the same version, means the stored decode is
        // already current.
        if (analyzer is null || source.Artifact.AnalyzerVersion.Equals(analyzer.AnalyzerVersion, StringComparison.Ordinal))
        {
            return source;
        }
        byte[] bytes = await ReadAsync(source.Binary, ct);
        try
        {
            await using var input = new MemoryStream(bytes, false);
            // The persisted analysis does not retain the original local file path or timestamp.  Reopening the
            // immutable managed object by content therefore uses a placeholder file analysis.
            FileAnalysis file = new(source.Binary.Size, source.Binary.Sha256, "Unknown", ConfidenceLevel.High, ChecksumStatus.NotFound);
            SourceArtifactAnalysis extracted =
                await analyzer.AnalyzeAsync(input, source.Provenance.OriginalFilename, file, ct);
            // Values already saved, including user edits, win over newly extracted ones; only
            // blank fields are filled.
            SourceArtifactMetadata metadata = MergeMetadata(source.Artifact.Metadata, extracted.Metadata);
            SourceArtifact artifact = source.Artifact with { AnalyzerVersion = analyzer.AnalyzerVersion, Metadata = metadata, UpdatedAt = DateTimeOffset.UtcNow };
            // The same id formula as SaveAsync, so each ordinal keeps its solution id across
            // re-analysis.
            SourceArtifactSolution[] solutions = extracted.Solutions.Select(x => new SourceArtifactSolution(
                StableGuid($"source-solution:{source.Binary.Sha256}:{x.Ordinal}"), artifact.SourceArtifactId, x.Ordinal,
                x.RawLabel, x.SemanticLabel, x.PayloadOffset, x.PayloadLength, x.PayloadSha256)).ToArray();
            Dictionary<int, SourceArtifactSolution> solutionsByOrdinal = solutions.ToDictionary(x => x.Ordinal);
            List<SourceArtifactEvidence> evidence = new();
            foreach (SourceAnalysisEvidence item in extracted.Evidence)
            {
                Guid? solutionId = null;
                if (item.Field == "ProjectVersion" && TryVersionOrdinal(item.Detail, out int ordinal)
                    && solutionsByOrdinal.TryGetValue(ordinal, out var solution))
                {
                    solutionId = solution.SolutionId;
                }
                evidence.Add(Evidence(artifact.SourceArtifactId, solutionId, item.Field, item.Value, item.Origin, item.Status, item.Detail, analyzer.AnalyzerVersion));
            }
            // Saved values that differ from the fresh extraction are recorded as UserAssertion
            // evidence under the new analyzer version.
            AddEditedEvidence(evidence, artifact.SourceArtifactId, extracted.Metadata, metadata, analyzer.AnalyzerVersion);
            // The binary is saved as existing and the original provenance is kept; only the
            // artifact, solutions and evidence change.
            await _store.SaveAsync(artifact, source.Binary, false, source.Provenance, solutions, evidence, ct);
            _changes?.Committed("SourceArtifactReanalyzed");
            _log.Write("SourceArtifact", "Reanalyzed", artifact.SourceArtifactId.ToString("N"));
            return await _store.GetAsync(artifact.SourceArtifactId, ct) ?? source;
        }
        catch (InvalidDataException ex)
        {
            // Bytes the new analyzer rejects leave the old decode in place; only the exception
            // type is logged.
            _log.Write("SourceArtifact", "ReanalysisSkipped", ex.GetType().Name);
            return source;
        }
        finally
        {
            // The decoded project bytes are cleared on every path, including a skipped
            // re-analysis.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Keeps each current value unless it is blank or whitespace, e.g. current Hw "" and extracted
    /// Hw "0261" give "0261".
    /// </summary>
    private static SourceArtifactMetadata MergeMetadata(SourceArtifactMetadata current, SourceArtifactMetadata extracted)
    {
        string Pick(string currentValue, string extractedValue) => string.IsNullOrWhiteSpace(currentValue) ? extractedValue : currentValue;
        return new SourceArtifactMetadata(Pick(current.EcuFamily, extracted.EcuFamily), Pick(current.Hw, extracted.Hw),
            Pick(current.Sw, extracted.Sw), Pick(current.FullSoftware, extracted.FullSoftware), Pick(current.SoftwareVersion, extracted.SoftwareVersion),
            Pick(current.CalibrationId, extracted.CalibrationId), Pick(current.Project, extracted.Project), Pick(current.Engine, extracted.Engine));
    }

    /// <summary>
    /// Copies one solution's payload out of the project bytes after checking its bounds and its
    /// stored SHA-256, so later mapping never works on a stale slice.
    /// </summary>
    private static byte[] ExtractSolution(byte[] project, SourceArtifactSolution solution)
    {
        if (solution.PayloadOffset < 0 || solution.PayloadLength <= 0
            || solution.PayloadOffset + solution.PayloadLength > project.Length
            || solution.PayloadLength > int.MaxValue)
        {
            throw new OperationFailure(ErrorCode.PersistenceFailure);
        }
        var result = project.AsSpan(checked((int)solution.PayloadOffset), checked((int)solution.PayloadLength)).ToArray();
        if (!Convert.ToHexString(SHA256.HashData(result)).Equals(solution.PayloadSha256, StringComparison.OrdinalIgnoreCase))
        {
            // A slice with the wrong hash is cleared before the failure is thrown.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(result);
            throw new OperationFailure(ErrorCode.PersistenceFailure);
        }
        return result;
    }

    /// <summary>
    /// Returns the solution labelled "Original" in any letter case, but only when exactly one
    /// exists; none or several give null.
    /// </summary>
    private static SourceArtifactSolution? OriginalSolution(SourceArtifactDetail source)
    {
        SourceArtifactSolution[] originals = source.Solutions
            .Where(x => x.SemanticLabel.Equals("Original", StringComparison.OrdinalIgnoreCase)).ToArray();
        return originals.Length == 1 ? originals[0] : null;
    }

    /// <summary>
    /// Parses the ordinal from a semicolon-separated detail, e.g. "label:A;ordinal:3" gives 3,
    /// while "ordinal:-1" or a missing part gives false.
    /// </summary>
    private static bool TryVersionOrdinal(string detail, out int ordinal)
    {
        ordinal = -1;
        string? part = detail.Split(';').SingleOrDefault(x => x.StartsWith("ordinal:", StringComparison.Ordinal));
        // AsSpan(8) skips the eight characters of "ordinal:".
        return part is not null && int.TryParse(part.AsSpan(8), out ordinal) && ordinal >= 0;
    }

    /// <summary>
    /// Reads a whole vault object through the verified copy into a buffer sized to the stored size;
    /// objects larger than int.MaxValue are rejected as InvalidInput.
    /// </summary>
    private async Task<byte[]> ReadAsync(BinaryObject binary, CancellationToken ct)
    {
        if (binary.Size > int.MaxValue)
        {
            throw new OperationFailure(ErrorCode.InvalidInput);
        }
        using var memory = new MemoryStream(checked((int)binary.Size));
        await _vault.CopyVerifiedAsync(binary, memory, ct);
        return memory.ToArray();
    }

    /// <summary>
    /// The evidence id is derived from artifact, solution, field, value, origin and analyzer
    /// version, so the same finding gets the same id on each save. Status and detail are not part
    /// of the id.
    /// </summary>
    private static SourceArtifactEvidence Evidence(Guid artifactId, Guid? solutionId, string field, string value,
        EvidenceOrigin origin, SourceEvidenceStatus status, string detail, string analyzer)
    {
        return new SourceArtifactEvidence(
            StableGuid($"source-evidence:{artifactId:N}:{solutionId:N}:{field}:{value}:{origin}:{analyzer}"),
            artifactId, solutionId, field, value, origin, status, detail, analyzer, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Adds one UserAssertion evidence row per field whose saved value is non-empty and differs
    /// ordinally from the extracted one. For example, extracted Hw "1037" and saved Hw "1039" add
    /// one row; a blank saved value adds none.
    /// </summary>
    private static void AddEditedEvidence(ICollection<SourceArtifactEvidence> result, Guid artifactId,
        SourceArtifactMetadata extracted, SourceArtifactMetadata saved, string analyzer)
    {
        foreach (var item in Fields(saved))
        {
            string original = Fields(extracted).Single(x => x.Field == item.Field).Value;
            if (item.Value.Length > 0 && !item.Value.Equals(original, StringComparison.Ordinal))
            {
                result.Add(Evidence(artifactId, null, item.Field, item.Value, EvidenceOrigin.UserAssertion,
                    SourceEvidenceStatus.Structural, "user-edited-prefill", analyzer));
            }
        }
    }

    /// <summary>
    /// The eight metadata fields with trimmed values, in a fixed order that UpdateMetadataAsync
    /// relies on to rebuild the metadata by index.
    /// </summary>
    private static IReadOnlyList<(string Field, string Value)> Fields(SourceArtifactMetadata value) => new[]
    {
        ("EcuFamily", value.EcuFamily.Trim()), ("Hw", value.Hw.Trim()), ("Sw", value.Sw.Trim()),
        ("FullSoftware", value.FullSoftware.Trim()), ("SoftwareVersion", value.SoftwareVersion.Trim()),
        ("CalibrationId", value.CalibrationId.Trim()), ("Project", value.Project.Trim()), ("Engine", value.Engine.Trim())
    };

    /// <summary>
    /// Checks a save request: positive expected size, a 64-character hash, and metadata, source and
    /// note each within the metadata length limit.
    /// </summary>
    private static void Validate(SourceArtifactSaveRequest request)
    {
        if (request.Expected.Size <= 0 || request.Expected.Sha256.Length != 64
            || Fields(request.Metadata).Any(x => x.Value.Length > InputLimits.MaximumMetadataLength)
            || request.Source.Length > InputLimits.MaximumMetadataLength || request.Note?.Length > InputLimits.MaximumMetadataLength)
        {
            throw new OperationFailure(ErrorCode.InvalidInput);
        }
    }

    /// <summary>
    /// Builds "&lt;source name without extension&gt;_&lt;label&gt;.bin" with invalid file-name
    /// characters replaced by '_', e.g. "proj.ols" and "Stage 1" give "proj_Stage 1.bin".
    /// </summary>
    private static string SafeOutputName(string sourceName, string label)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        string raw = Path.GetFileNameWithoutExtension(sourceName) + "_" + label;
        string value = new string(raw.Select(x => invalid.Contains(x) ? '_' : x).ToArray()).Trim();
        return (value.Length == 0 ? "DORSANOR_Project_Output" : value) + ".bin";
    }

    /// <summary>
    /// Derives a deterministic Guid from a string: the first 16 bytes of its UTF-8 SHA-256, with
    /// version bits set to 5 and variant bits to RFC 4122 in .NET's byte layout. The same input
    /// string always gives the same Guid.
    /// </summary>
    private static Guid StableGuid(string value)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value)).AsSpan(0, 16);
        bytes[7] = (byte)((bytes[7] & 0x0F) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes);
    }

    private async Task<Outcome<T>> Guard<T>(Func<Task<T>> action, string operation)
    {
        try
        {
            if (_featureAccess is not null)
            {
                // LocalUse is checked on every public call, before the action runs; this check
                // uses no cancellation token.
                DorsanorFeatureDecision decision = await _featureAccess.CheckAsync(DorsanorFeature.LocalUse, default);
                if (!decision.Allowed)
                {
                    throw new OperationFailure(decision.Error);
                }
            }
            // Whatever the action returns, including null, is wrapped as a success.
            return new Outcome<T>(await action(), ErrorCode.None);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of becoming an error code.
            throw;
        }
        catch (OperationFailure ex)
        {
            // OperationFailure carries its own error code through unchanged.
            return Outcome<T>.Failure(ex.Code);
        }
        catch (IOException)
        {
            // IO and access errors both map to AccessFailed.
            return Outcome<T>.Failure(ErrorCode.AccessFailed);
        }
        catch (UnauthorizedAccessException)
        {
            return Outcome<T>.Failure(ErrorCode.AccessFailed);
        }
        catch (InvalidDataException)
        {
            // Malformed data that escaped the action's own handling maps to InvalidInput.
            return Outcome<T>.Failure(ErrorCode.InvalidInput);
        }
        catch
        {
            // Any other exception, such as a SingleOrDefault with several matches, becomes
            // PersistenceFailure.
            return Outcome<T>.Failure(ErrorCode.PersistenceFailure);
        }
    }
}
