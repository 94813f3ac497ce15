/*
 * Declares firmware analysis, import, export and library operations; only the first six members
 * are abstract, and the default bodies of the rest return empty lists, an unavailable inspection,
 * a null overview or an InvalidInput failure, or forward to LibraryAsync. Implementers must supply
 * those six and can override the defaults one at a time.
 */
using DORSANOR.Domain;

namespace DORSANOR.Application;

public interface IFirmwareService
{
    Task<Outcome<AnalysisResult>> AnalyzeAsync(string path, CancellationToken ct = default);
    Task<Outcome<AnalysisResult>> StoredAsync(Guid variantId, CancellationToken ct = default);
    Task<Outcome<ImportResult>> ImportAsync(ImportRequest request, CancellationToken ct = default);
    Task<Outcome<bool>> ExportAsync(Guid variantId, string destination, CancellationToken ct = default);
    Task<Outcome<IReadOnlyList<LibraryEntry>>> LibraryAsync(string search = "", FirmwareState? state = null);
    Task<Outcome<LibraryStatistics>> StatisticsAsync();

    /// <summary>
    /// Returns ErrorCode.None with an unavailable inspection, so callers see no error code here.
    /// </summary>
    public Task<Outcome<BinaryInspection>> InspectAsync(string path, FileAnalysis expected, CancellationToken ct = default)
        => Task.FromResult(new Outcome<BinaryInspection>(BinaryInspection.Unavailable("InspectionNotSupported"), ErrorCode.None));
    /// <summary>
    /// Update, delete, link and bundle-file export all fail with InvalidInput by default.
    /// </summary>
    public Task<Outcome<bool>> UpdateAsync(LibraryEdit edit, CancellationToken ct = default) => Task.FromResult(Outcome<bool>.Failure(ErrorCode.InvalidInput));
    public Task<Outcome<bool>> DeleteAsync(Guid variantId, CancellationToken ct = default) => Task.FromResult(Outcome<bool>.Failure(ErrorCode.InvalidInput));
    public Task<Outcome<IReadOnlyList<FirmwareRelationshipDetail>>> RelationshipDetailsAsync(Guid variantId, CancellationToken ct = default)
        => Task.FromResult(new Outcome<IReadOnlyList<FirmwareRelationshipDetail>>([], ErrorCode.None));
    public Task<Outcome<bool>> LinkRelatedFirmwareAsync(Guid variantId, Guid relatedVariantId, string note, CancellationToken ct = default)
        => Task.FromResult(Outcome<bool>.Failure(ErrorCode.InvalidInput));
    public Task<Outcome<IReadOnlyList<FirmwareBundleFileDetail>>> BundleFilesAsync(Guid variantId, CancellationToken ct = default)
        => Task.FromResult(new Outcome<IReadOnlyList<FirmwareBundleFileDetail>>([], ErrorCode.None));
    public Task<Outcome<bool>> ExportBundleFileAsync(Guid componentId, string destination, CancellationToken ct = default)
        => Task.FromResult(Outcome<bool>.Failure(ErrorCode.InvalidInput));

    /// <summary>
    /// Returns ErrorCode.None with a null value, so callers must check Value for null.
    /// </summary>
    public Task<Outcome<LibraryOverview>> LibraryOverviewAsync(CancellationToken ct)
        => Task.FromResult(new Outcome<LibraryOverview>(null, ErrorCode.None));
    /// <summary>
    /// Ignores path, so every folder yields the same list as a plain search.
    /// </summary>
    public Task<Outcome<IReadOnlyList<LibraryEntry>>> BrowseLibraryAsync(
        LibraryFolderPath path, string search, FirmwareState? state, CancellationToken ct)
        => LibraryAsync(search, state, ct);
    /// <summary>
    /// Drops ct and calls the two-argument abstract overload, so cancellation takes effect only if
    /// this overload is overridden.
    /// </summary>
    public Task<Outcome<IReadOnlyList<LibraryEntry>>> LibraryAsync(string search, FirmwareState? state, CancellationToken ct)
        => LibraryAsync(search, state);
    /// <summary>
    /// Loads the whole library with no search or state filter and scans it for a matching
    /// VariantId; an unknown id gives ErrorCode.None with a null value.
    /// </summary>
    public async Task<Outcome<LibraryEntry>> LibraryEntryAsync(Guid id, CancellationToken ct = default)
    {
        var library = await LibraryAsync(string.Empty, null, ct);
        // Passes the library's error code through unchanged.
        if (!library.Succeeded) return Outcome<LibraryEntry>.Failure(library.Error);
        return new(library.Value.FirstOrDefault(entry => entry.Variant.VariantId == id), ErrorCode.None);
    }
    /// <summary>
    /// Ignores hw, sw and excluded, so the excluded variant may appear in the result.
    /// </summary>
    public Task<Outcome<IReadOnlyList<LibraryEntry>>> HardwareSoftwareMatchesAsync(
        string hw, string sw, Guid? excluded, string search, FirmwareState? state, CancellationToken ct)
        => LibraryAsync(search, state, ct);
    public Task<Outcome<IReadOnlyList<string>>> SourceValuesAsync()
        => Task.FromResult(new Outcome<IReadOnlyList<string>>([], ErrorCode.None));
}
