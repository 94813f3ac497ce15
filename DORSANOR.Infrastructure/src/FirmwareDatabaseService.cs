/*
 * Exports and imports firmware variant records, optionally with source artifacts whose binaries
 * are read from the vault, Brotli-compressed and carried as base64 inside one JSON package.
 * SelectAsync filters variants and source artifacts by the export selection, and ExportAsync packs
 * each selected source's binary before handing the package to the export writer. ImportAsync
 * checks size, format and version, passes variants to the store, then decompresses, hashes and
 * re-stores each new source under fresh ids. Feature access, source store, vault and change
 * notifier are optional: without a vault no sources are exported, and importing sources without
 * the store or vault fails with a storage error.
 */
using DORSANOR.Application;
using DORSANOR.Domain;
using System.IO.Compression;
using System.Text.Json;

namespace DORSANOR.Infrastructure;

/// <summary>
/// Sources is left out of the JSON only when null; ImportAsync reads it only for version 2 or
/// later, so version 1 packages import variants alone.
/// </summary>
public record FirmwareDatabasePackage(
    string Format,
    int Version,
    DateTimeOffset CreatedAt,
    IReadOnlyList<FirmwareDatabaseVariant> Variants,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<FirmwareDatabaseSource>? Sources = null);

/// <summary>
/// RawSize and RawSha256 describe the uncompressed binary, while Payload is the base64 of the bytes
/// compressed with the method named in Compression.
/// </summary>
public record FirmwareDatabaseSource(
    SourceArtifact Artifact,
    ProvenanceRecord Provenance,
    IReadOnlyList<SourceArtifactSolution> Solutions,
    IReadOnlyList<SourceArtifactEvidence> Evidence,
    IReadOnlyList<SourceFirmwareRelation> Relations,
    long RawSize,
    string RawSha256,
    string Compression,
    string Payload);

public sealed class FirmwareDatabaseService(
    IFirmwareDatabaseStore store,
    ISafeFileSource files,
    IExternalExportWriter exports,
    IAuditLog log,
    IPersistentChangeNotifier? changes = null,
    ISourceArtifactStore? sourceStore = null,
    IVaultStore? vault = null,
    IDorsanorFeatureAccess? featureAccess = null) : IFirmwareDatabaseService
{
    public const string PackageFormat = "SelviRia Firmware Database";
    public const int PackageVersion = 2;
    /// <summary>
    /// Checked against the input stream length before any JSON parsing starts.
    /// </summary>
    private const long MaximumPackageSize = 1024L * 1024L * 1024L;
    /// <summary>
    /// Caps each decoded source binary; it also keeps the int cast in Decompress in range.
    /// </summary>
    private const long MaximumSourceBytes = 512L * 1024L * 1024L;

    /// <summary>
    /// LocalVariantIds holds ids of active local variants that match the selected variants, used to
    /// trim source relations when AllRecords is false.
    /// </summary>
    private sealed record SelectedExport(
        IReadOnlyList<FirmwareDatabaseVariant> Variants,
        IReadOnlyList<SourceArtifactDetail> Sources,
        HashSet<Guid> LocalVariantIds,
        bool AllRecords);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.General) { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = false };

    public Task<int> ExportAsync(string destination, CancellationToken ct = default) => ExportAsync(destination, DataExportSelection.FullFirmwareDatabase, ct);

    public async Task<DataExportPreview> PreviewExportAsync(DataExportSelection selection, CancellationToken ct = default)
    {
        var selected = await SelectAsync(selection, ct);
        // Only variant and source counts are filled in; the remaining three counts are always
        // zero.
        return new DataExportPreview(selected.Variants.Count, selected.Sources.Count, 0, 0, 0);
    }

    public async Task<int> ExportAsync(string destination, DataExportSelection selection, CancellationToken ct = default)
    {
        // Access is checked before any data is read, so a denied export touches neither store nor
        // vault.
        if (featureAccess is not null)
        {
            var access = await featureAccess.CheckAsync(DorsanorFeature.Export, ct);
            if (!access.Allowed) throw new OperationFailure(access.Error);
        }
        var selected = await SelectAsync(selection, ct);
        var variants = selected.Variants;
        var sources = new List<FirmwareDatabaseSource>();
        // Without a vault the sources list stays empty, yet the package still carries it as an
        // empty array.
        if (vault is not null)
            foreach (var source in selected.Sources)
            {
                await using var packed = new MemoryStream();
                byte[] compressed;
                // The vault's already-compressed copy is used when available; otherwise the raw
                // bytes are read and compressed here.
                if (await vault.CopyVerifiedCompressedAsync(source.Binary, packed, ct)) compressed = packed.ToArray();
                else
                {
                    // Initial capacity comes from the recorded size; sizes beyond int range start
                    // at zero capacity and grow.
                    await using var raw = new MemoryStream(source.Binary.Size > int.MaxValue ? 0 : (int)source.Binary.Size);
                    await vault.CopyVerifiedAsync(source.Binary, raw, ct);
                    // GetBuffer can be longer than the data written, so only the first Length
                    // bytes are compressed; the checked cast throws past int range.
                    compressed = Compress(raw.GetBuffer().AsSpan(0, checked((int)raw.Length)));
                }
                // Partial exports keep only relations to variants that SelectAsync resolved
                // locally; full exports keep every relation.
                var relations = selected.AllRecords ? source.Relations : [.. source.Relations.Where(x => selected.LocalVariantIds.Contains(x.FirmwareVariantId))];
                sources.Add(new FirmwareDatabaseSource(source.Artifact, source.Provenance, source.Solutions, source.Evidence, relations, source.Binary.Size, source.Binary.Sha256, "brotli", Convert.ToBase64String(compressed)));
                // The compressed bytes are wiped once the base64 string exists; the string itself
                // stays in the package.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(compressed);
            }
        var package = new FirmwareDatabasePackage(PackageFormat, PackageVersion, DateTimeOffset.UtcNow, variants, sources);
        // Serialization runs inside the writer's callback, which supplies the output stream.
        await exports.WriteAsync(destination, output => JsonSerializer.SerializeAsync(output, package, Json, ct), ct);
        log.Write("FirmwareDatabaseExport", "Created", variants.Count.ToString());
        // The returned count covers variants only, not sources.
        return variants.Count;
    }

    private async Task<SelectedExport> SelectAsync(DataExportSelection selection, CancellationToken ct)
    {
        DataExportSelectionFilter.Validate(selection);
        // At least one of firmware or projects must be selected.
        if (!selection.IncludeFirmware && !selection.IncludeProjects) throw new OperationFailure(ErrorCode.Validation);
        var variants = selection.IncludeFirmware ? (await store.ExportAllAsync(ct)).Where(x => DataExportSelectionFilter.Match(selection, x.AddedAt, x.UpdatedAt)).ToArray() : [];
        // Sources are listed only when projects are requested and a source store exists.
        var sources = selection.IncludeProjects && sourceStore is not null ? (await sourceStore.ListAsync(ct)).Where(x => DataExportSelectionFilter.Match(selection, x.Artifact.CreatedAt, x.Artifact.UpdatedAt)).ToArray() : [];
        // Only the exact full selection counts as all records; any other selection, even one
        // matching everything, resolves local ids.
        var all = selection == DataExportSelection.FullFirmwareDatabase;
        var localVariantIds = new HashSet<Guid>();
        if (!all)
            foreach (var variant in variants)
            {
                // Each variant is looked up by hash and logical key; unresolved ones add nothing,
                // so their relations are dropped from partial exports.
                var local = await store.ResolveActiveVariantAsync(new FirmwareDatabaseReference(variant.Sha256, FirmwareDatabaseIdentity.LogicalVariantKey(variant)), ct);
                if (local is not null) localVariantIds.Add(local.Value);
            }
        return new SelectedExport(variants, sources, localVariantIds, all);
    }

    public async Task<FirmwareDatabaseImportResult> ImportAsync(string source, CancellationToken ct = default)
    {
        if (featureAccess is not null)
        {
            var access = await featureAccess.CheckAsync(DorsanorFeature.Import, ct);
            if (!access.Allowed) throw new OperationFailure(access.Error);
        }
        await using var input = files.OpenRead(source);
        if (input.Length > MaximumPackageSize) throw new OperationFailure(ErrorCode.Validation);
        FirmwareDatabasePackage? package;
        try { package = await JsonSerializer.DeserializeAsync<FirmwareDatabasePackage>(input, Json, ct); }
        catch (JsonException) { throw new OperationFailure(ErrorCode.Validation); }
        // Accepts versions 1 through PackageVersion; a missing variants list is rejected.
        if (package is null || package.Format != PackageFormat || package.Version is < 1 or > PackageVersion || package.Variants is null) throw new OperationFailure(ErrorCode.Validation);
        // Variants are stored before any source is checked, so a later source failure throws after
        // this call has already run.
        var result = await store.ImportAsync(package.Variants, ct);
        var sourceAdded = 0;
        var sourceExisting = 0;
        if (package.Version >= 2 && package.Sources is { Count: > 0 })
        {
            if (sourceStore is null || vault is null) throw new OperationFailure(ErrorCode.Storage);
            foreach (var sourceItem in package.Sources)
            {
                // Size must lie in (0, 512 MiB], the hash must be 64 hex digits and the
                // compression brotli; any failing source aborts the whole import.
                if (sourceItem.RawSize <= 0 || sourceItem.RawSize > MaximumSourceBytes || sourceItem.RawSha256.Length != 64 || !sourceItem.RawSha256.All(Uri.IsHexDigit) || sourceItem.Compression != "brotli") throw new OperationFailure(ErrorCode.Validation);
                // A source whose raw hash is already known is counted as existing and its payload
                // is never decoded.
                if (await sourceStore.FindByHashAsync(sourceItem.RawSha256, ct) is not null) { sourceExisting++; continue; }
                byte[] packed;
                try { packed = Convert.FromBase64String(sourceItem.Payload); }
                catch (FormatException) { throw new OperationFailure(ErrorCode.Validation); }
                var raw = Decompress(packed, sourceItem.RawSize);
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(packed);
                try
                {
                    // ToHexString yields uppercase, so the declared hash is compared
                    // case-insensitively; a length or hash mismatch is a validation error.
                    if (raw.Length != sourceItem.RawSize || !Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(raw)).Equals(sourceItem.RawSha256, StringComparison.OrdinalIgnoreCase)) throw new OperationFailure(ErrorCode.Validation);
                    // Only size and hash are known here; the remaining analysis fields are
                    // recorded as unknown.
                    var analysisMetadata = new FileAnalysis(sourceItem.RawSize, sourceItem.RawSha256, "Unknown", ConfidenceLevel.Unknown, ChecksumStatus.Unknown);
                    await using var payload = new MemoryStream(raw, writable: false);
                    var storageKey = await vault.StoreAsync(payload, analysisMetadata, ct);
                    var binary = new BinaryObject(Guid.NewGuid(), sourceItem.RawSha256, sourceItem.RawSize, storageKey, DateTimeOffset.UtcNow);
                    // The exported artifact id is kept unless that id already exists locally, in
                    // which case a new one is issued.
                    var artifactId = await sourceStore.GetAsync(sourceItem.Artifact.SourceArtifactId, ct) is null ? sourceItem.Artifact.SourceArtifactId : Guid.NewGuid();
                    var provenanceId = Guid.NewGuid();
                    var provenance = sourceItem.Provenance with { ProvenanceId = provenanceId, BinaryId = binary.BinaryId, ImportedAt = DateTimeOffset.UtcNow };
                    var artifact = sourceItem.Artifact with { SourceArtifactId = artifactId, BinaryId = binary.BinaryId, ProvenanceId = provenanceId, Archived = false, UpdatedAt = DateTimeOffset.UtcNow };
                    // Solutions get new ids; the map is keyed by the old id to rewrite evidence
                    // and relations, and duplicate old ids make ToDictionary throw.
                    var solutionMap = sourceItem.Solutions.ToDictionary(x => x.SolutionId, x => x with { SolutionId = Guid.NewGuid(), SourceArtifactId = artifactId });
                    // Evidence naming a solution absent from the package ends up with no solution
                    // link.
                    var evidence = sourceItem.Evidence.Select(x => x with
                    {
                        EvidenceId = Guid.NewGuid(),
                        SourceArtifactId = artifactId,
                        SolutionId = x.SolutionId is Guid sourceSolutionId && solutionMap.TryGetValue(sourceSolutionId, out var mappedEvidenceSolution) ? mappedEvidenceSolution.SolutionId : null
                    }).ToArray();
                    await sourceStore.SaveAsync(artifact, binary, true, provenance, [.. solutionMap.Values], evidence, ct);
                    // Relations whose source solution is not in the package are dropped.
                    var relations = sourceItem.Relations
                        .Where(x => solutionMap.ContainsKey(x.SourceSolutionId))
                        .Select(x => x with { RelationId = Guid.NewGuid(), SourceArtifactId = artifactId, SourceSolutionId = solutionMap[x.SourceSolutionId].SolutionId })
                        .ToArray();
                    // If replacing relations fails, the artifact keeps no relations rather than
                    // failing the import.
                    try { await sourceStore.ReplaceRelationsAsync(artifactId, relations, ct); }
                    catch { await sourceStore.ReplaceRelationsAsync(artifactId, [], ct); }
                    sourceAdded++;
                }
                finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(raw); }
            }
        }
        // The log entry records only the number of variants added.
        log.Write("FirmwareDatabaseImport", "Applied", result.Added.ToString());
        return result with { SourceAdded = sourceAdded, SourceAlreadyPresent = sourceExisting };
    }
    public Task<IReadOnlyList<FirmwareDatabaseVariant>> FindAsync(string sha256, CancellationToken ct = default) => store.FindAsync(sha256, ct);
    public Task<Guid?> ResolveActiveVariantAsync(FirmwareDatabaseReference reference, CancellationToken ct = default) => store.ResolveActiveVariantAsync(reference, ct);

    public async Task<bool> DeleteVariantAsync(FirmwareDatabaseReference reference, CancellationToken ct = default)
    {
        var removed = await store.DeleteVariantAsync(reference, ct);
        // The outcome is logged either way, but a change is announced only when something was
        // removed.
        log.Write("FirmwareDatabaseVariant", removed ? "Removed" : "NotFound", reference.VariantKey);
        if (removed) changes?.Committed("FirmwareDatabaseVariantRemoved");
        return removed;
    }

    private static byte[] Compress(ReadOnlySpan<byte> raw)
    {
        using var output = new MemoryStream();
        // Disposing the Brotli stream before ToArray flushes its final block; leaveOpen keeps the
        // memory stream usable.
        using (var brotli = new BrotliStream(output, CompressionLevel.Optimal, leaveOpen: true)) brotli.Write(raw);
        return output.ToArray();
    }

    private static byte[] Decompress(byte[] packed, long expectedSize)
    {
        // The buffer is sized to the declared size, and the checked cast throws if it exceeds int
        // range.
        var raw = new byte[checked((int)expectedSize)];
        using var input = new MemoryStream(packed, writable: false);
        using var brotli = new BrotliStream(input, CompressionMode.Decompress);
        var offset = 0;
        try
        {
            while (offset < raw.Length)
            {
                var read = brotli.Read(raw, offset, raw.Length - offset);
                // A zero read means the compressed data ended early; the size check below then
                // fails.
                if (read == 0) break;
                offset += read;
            }
            // Output must fill the buffer exactly, yield no further byte, and consume all input; a
            // payload decoding to 101 bytes against RawSize 100 fails at ReadByte.
            if (offset != raw.Length || brotli.ReadByte() != -1 || input.Position != input.Length) throw new InvalidDataException();
            return raw;
        }
        catch
        {
            // Any failure wipes the partly filled buffer and is reported as a validation error.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(raw);
            throw new OperationFailure(ErrorCode.Validation);
        }
    }
}
