/*
 * Drives the firmware library, customer, settings, local access password and storage information
 * services end to end, through a ServiceProvider that TestSupport.LibraryAsync builds over a
 * library folder inside the test's temporary directory. Input files are written beside that
 * folder, analysed with IFileAnalyzer and passed to ImportAsync as ImportRequest records, so every
 * import carries a hash of the file as it was read. OriginalAndModifiedAsync sets up the starting
 * point most tests share: an Original, a Modified differing from it in 64 bytes, and an EEPROM
 * bundle file attached to the Modified. Results are checked through Outcome values and their
 * ErrorCode, and through the files left in the object store and the export folder.
 */
using DORSANOR.Application;
using DORSANOR.Domain;
using DORSANOR.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DORSANOR.Tests;

/// <summary>
/// The library's jobs as a caller runs them: the firmware library, customers, settings, local
/// access and storage, composed with AddLocalInfrastructure behind a removed licence gate, each
/// test under its own temporary root.
/// </summary>
public sealed class LibraryJobsTests : IAsyncLifetime
{
    /// <summary>
    /// CreateTempSubdirectory gives each instance a unique folder; the library lives in its library
    /// subfolder, so files written directly in root lie outside the library and are valid for
    /// import and export.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("dorsanor-jobs-").FullName;
    private AppPaths paths = null!;
    private ServiceProvider provider = null!;
    /// <summary>
    /// Default metadata for requests; its group, make and model (VAG, VW, Golf) form the folder
    /// browsed later, and 03L906018 with 1037512345 are the codes the hardware and software query
    /// matches.
    /// </summary>
    private static readonly UserMetadata Ecu = new("VW", "Golf", "2.0 TDI", "Bosch", "EDC17", "03L906018", "1037512345", VehicleGroup: "VAG");

    public async Task InitializeAsync()
    {
        provider = await TestSupport.LibraryAsync(Path.Combine(root, "library"));
        paths = Get<AppPaths>();
    }

    public async Task DisposeAsync()
    {
        // Disposing the provider first ends the services that work on the library's files before
        // TestSupport deletes the folder.
        await provider.DisposeAsync();
        await TestSupport.DeleteRootAsync(root);
    }

    private T Get<T>() where T : notnull => provider.GetRequiredService<T>();
    private IFirmwareService Firmware => Get<IFirmwareService>();

    /// <summary>
    /// A fixed seed makes Bytes return the same content for the same seed and size, so Bytes(1)
    /// yields the Original's content each time and Bytes(4) can be written again to re-analyse a
    /// changed file.
    /// </summary>
    private static byte[] Bytes(int seed, int size = 64 * 1024)
    {
        var bytes = new byte[size];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    /// <summary>Writes a file outside the library and analyses it as the caller does.</summary>
    private async Task<(string Path, FileAnalysis Analysis)> FileAsync(string name, byte[] content)
    {
        var path = Path.Combine(root, name);
        await File.WriteAllBytesAsync(path, content);
        // The analysis is taken from the file just written, so any later rewrite of the file makes
        // it stale.
        await using var input = File.OpenRead(path);
        return (path, await Get<IFileAnalyzer>().AnalyzeAsync(input));
    }

    /// <summary>
    /// Fills the fields a test leaves out: metadata defaults to Ecu, the note to "note" and the
    /// date to now; modification and parent are given only for Modified entries.
    /// </summary>
    private static ImportRequest Request((string Path, FileAnalysis Analysis) file, FirmwareState state, UserMetadata? metadata = null,
        string modification = "", Guid? parent = null, string source = "workshop")
        => new(file.Path, file.Analysis, metadata ?? Ecu, state, "", modification, source, DateTimeOffset.UtcNow, "note", parent);

    private async Task<Guid> ImportAsync(ImportRequest request)
    {
        var import = await Firmware.ImportAsync(request);
        // The error code becomes the assertion message, so a failed import shows why it failed.
        Assert.True(import.Succeeded, import.Error.ToString());
        return import.Value.VariantId;
    }

    private static T Ok<T>(Outcome<T> outcome)
    {
        // Unwraps a successful Outcome and fails the test with the error code otherwise.
        Assert.True(outcome.Succeeded, outcome.Error.ToString());
        return outcome.Value;
    }

    /// <summary>An Original, then a Modified of it with a bundle file; returns their ids and files.</summary>
    private async Task<(Guid Original, Guid Modified, (string Path, FileAnalysis Analysis) OriginalFile,
        (string Path, FileAnalysis Analysis) ModifiedFile, (string Path, FileAnalysis Analysis) Bundle)> OriginalAndModifiedAsync()
    {
        var original = await FileAsync("original.bin", Bytes(1));
        var changed = Bytes(1);
        // Inverting the 64 bytes at offsets 30000 to 30063 keeps the file close to the Original,
        // which the similarity match depends on.
        for (var i = 30000; i < 30064; i++) changed[i] ^= 0xFF;
        var modified = await FileAsync("stage1.bin", changed);
        var bundle = await FileAsync("eeprom.bin", Bytes(2, 4096));
        var originalId = await ImportAsync(Request(original, FirmwareState.Original));
        // The Modified names Stage1, points at the Original and has source tuner; the query and
        // source tests rely on these values.
        var modifiedId = await ImportAsync(Request(modified, FirmwareState.Modified, modification: "Stage1", parent: originalId, source: "tuner")
            with { AdditionalFiles = [new FirmwareFileImport(bundle.Path, bundle.Analysis, "EEPROM")] });
        return (originalId, modifiedId, original, modified, bundle);
    }

    [Fact]
    public async Task Analyze_and_import_an_Original_and_its_Modified_with_a_bundle_file()
    {
        var original = await FileAsync("original.bin", Bytes(1));
        // Before any import, the Original's content is New and has no entries.
        var fresh = Ok(await Firmware.AnalyzeAsync(original.Path));
        Assert.Equal(MatchCategory.New, fresh.Match);
        Assert.Empty(fresh.Variants);
        var originalId = await ImportAsync(Request(original, FirmwareState.Original));

        // A new file close to a stored Original is New, with that Original as a similar match.
        var changed = Bytes(1);
        for (var i = 30000; i < 30064; i++) changed[i] ^= 0xFF;
        var modified = await FileAsync("stage1.bin", changed);
        var similar = Ok(await Firmware.AnalyzeAsync(modified.Path));
        Assert.Equal(MatchCategory.New, similar.Match);
        // RepresentationMatches lists stored entries whose content is close; the changed file is
        // still New because its exact hash is not stored.
        Assert.Equal(originalId, Assert.Single(similar.RepresentationMatches!).Original.Variant.VariantId);

        var bundle = await FileAsync("eeprom.bin", Bytes(2, 4096));
        var modifiedId = await ImportAsync(Request(modified, FirmwareState.Modified, modification: "Stage1", parent: originalId)
            with { AdditionalFiles = [new FirmwareFileImport(bundle.Path, bundle.Analysis, "EEPROM")] });

        // A stored file is AlreadyStored with its entries; the modified one names its parent.
        var stored = Ok(await Firmware.AnalyzeAsync(modified.Path));
        Assert.Equal(MatchCategory.AlreadyStored, stored.Match);
        var entry = stored.Variants.Single(x => x.Variant.VariantId == modifiedId);
        Assert.Equal(originalId, entry.ParentOriginalId);
        Assert.Equal(["Stage1"], entry.ModificationNames);
        // Variants also holds the parent Original, whose content differs, not only the entries on
        // this content.
        Assert.Contains(stored.Variants, x => x.Variant.VariantId == originalId);
        Assert.Equal("EEPROM", Assert.Single(Ok(await Firmware.BundleFilesAsync(modifiedId))).Component.Role);
        // The bundle file on its own is found as part of the Modified entry.
        var bundleAnalysis = Ok(await Firmware.AnalyzeAsync(bundle.Path));
        Assert.Equal(MatchCategory.AlreadyStored, bundleAnalysis.Match);
        // BundleMatches leads from a bundle file back to the variant that owns it.
        Assert.Equal(modifiedId, Assert.Single(bundleAnalysis.BundleMatches!).Component.OwnerVariantId);
    }

    [Fact]
    public async Task Import_refuses_other_metadata_for_stored_content_a_changed_file_and_a_bad_parent()
    {
        var original = await FileAsync("original.bin", Bytes(1));
        var originalId = await ImportAsync(Request(original, FirmwareState.Original));

        // The same bytes with other metadata, or imported as a Modified, conflict with the stored
        // entry instead of creating one.
        Assert.Equal(ErrorCode.MetadataConflict, (await Firmware.ImportAsync(Request(original, FirmwareState.Original, Ecu with { Hw = "OTHER" }))).Error);
        Assert.Equal(ErrorCode.MetadataConflict, (await Firmware.ImportAsync(Request(original, FirmwareState.Modified, modification: "Stage1"))).Error);
        // With separate metadata accepted, the same content gets a second entry on the one binary.
        var second = Ok(await Firmware.ImportAsync(Request(original, FirmwareState.Original, Ecu with { Hw = "OTHER" }) with { AcceptSeparateMetadata = true }));
        Assert.True(second.Reused);

        var other = await FileAsync("other.bin", Bytes(3));
        // Overwriting the file after its analysis makes the request's hash stale, so the import
        // refuses it as ChangedInput.
        await File.WriteAllBytesAsync(other.Path, Bytes(4));
        Assert.Equal(ErrorCode.ChangedInput, (await Firmware.ImportAsync(Request(other, FirmwareState.Original))).Error);
        // Writing seed 4 again and re-analysing gives a request that matches the file on disk.
        var reread = await FileAsync("other.bin", Bytes(4));
        // A parent is only for a Modified entry, which needs a modification name and an Original parent.
        Assert.Equal(ErrorCode.InvalidInput, (await Firmware.ImportAsync(Request(reread, FirmwareState.Original, parent: originalId))).Error);
        Assert.Equal(ErrorCode.InvalidInput, (await Firmware.ImportAsync(Request(reread, FirmwareState.Modified, parent: originalId))).Error);
        // With a modification name and Modified state the request is well formed, so an unknown
        // parent fails as ArtifactUnavailable rather than InvalidInput.
        Assert.Equal(ErrorCode.ArtifactUnavailable, (await Firmware.ImportAsync(Request(reread, FirmwareState.Modified, modification: "X", parent: Guid.NewGuid()))).Error);
        // Two entries remain, the Original and the one accepted with separate metadata; none of
        // the refused imports added one.
        Assert.Equal(2, Ok(await Firmware.LibraryAsync()).Count);
    }

    [Fact]
    public async Task Library_queries_find_entries_by_search_state_folder_identity_and_id()
    {
        var (originalId, modifiedId, _, modified, bundle) = await OriginalAndModifiedAsync();
        var other = await FileAsync("other.bin", Bytes(5));
        var otherId = await ImportAsync(Request(other, FirmwareState.Original, new UserMetadata(Make: "BMW", Model: "320d", Hw: "0281", Sw: "1037999", VehicleGroup: "BMW")));

        Assert.Equal(3, Ok(await Firmware.LibraryAsync()).Count);
        // The search text matches the modification name, so only the Modified comes back.
        Assert.Equal([modifiedId], Ok(await Firmware.LibraryAsync("Stage1")).Select(x => x.Variant.VariantId));
        // The expected order lists the later import first.
        Assert.Equal([otherId, originalId], Ok(await Firmware.LibraryAsync("", FirmwareState.Original)).Select(x => x.Variant.VariantId));
        // Search and state filter combine: 320d matches only the BMW Original, and no Modified has
        // it.
        Assert.Equal([otherId], Ok(await Firmware.LibraryAsync("320d", FirmwareState.Original)).Select(x => x.Variant.VariantId));
        Assert.Empty(Ok(await Firmware.LibraryAsync("320d", FirmwareState.Modified)));

        // The folder path is given in lower case and still matches the stored VAG, VW and Golf,
        // holding both entries that use the Ecu metadata.
        var folder = Ok(await Firmware.BrowseLibraryAsync(new LibraryFolderPath("vag", "vw", "golf"), "", null, default));
        Assert.Equal([modifiedId, originalId], folder.Select(x => x.Variant.VariantId));
        // With 4 files counted, the other two statistics match the two Originals and the one
        // Modified.
        var overview = Ok(await Firmware.LibraryOverviewAsync(default));
        // Files counts the bundle file besides the three entries.
        Assert.Equal(new LibraryStatistics(4, 2, 1), overview.Statistics);
        // Folder counts are sorted by group before comparing; VAG holds two entries and BMW one.
        Assert.Equal([new LibraryFolderCount("BMW", "BMW", "320d", 1), new LibraryFolderCount("VAG", "VW", "Golf", 2)],
            overview.Folders.OrderBy(x => x.Group));
        // StatisticsAsync returns the same numbers as the overview.
        Assert.Equal(overview.Statistics, Ok(await Firmware.StatisticsAsync()));

        Assert.Equal(modified.Analysis.Sha256, Ok(await Firmware.LibraryEntryAsync(modifiedId)).Binary.Sha256);
        // An unknown id is a success with a null entry, unlike StoredAsync below, which fails for
        // one.
        Assert.Null(Ok(await Firmware.LibraryEntryAsync(Guid.NewGuid())));
        // The lower-case hardware code still finds the Ecu entries; excluding the Original leaves
        // only the Modified, and other.bin has different codes.
        var sameEcu = Ok(await Firmware.HardwareSoftwareMatchesAsync("03l906018", "1037512345", originalId, "", null, default));
        Assert.Equal([modifiedId], sameEcu.Select(x => x.Variant.VariantId));
        // Sources, latest import first; the bundle file's record has no source of its own.
        Assert.Equal(["workshop", "tuner"], Ok(await Firmware.SourceValuesAsync()).Where(x => x.Length > 0));
        // The bundle file's binary is the EEPROM content imported with the Modified.
        Assert.Equal(bundle.Analysis.Sha256, Assert.Single(Ok(await Firmware.BundleFilesAsync(modifiedId))).Binary.Sha256);

        // StoredAsync answers like an analysis of the stored entry, listing that entry first with
        // the file name it was imported under.
        var stored = Ok(await Firmware.StoredAsync(modifiedId));
        Assert.Equal(MatchCategory.AlreadyStored, stored.Match);
        Assert.Equal(modifiedId, stored.Variants[0].Variant.VariantId);
        Assert.Equal("stage1.bin", stored.Filename);
        Assert.Equal(ErrorCode.InvalidInput, (await Firmware.StoredAsync(Guid.NewGuid())).Error);
    }

    [Fact]
    public async Task Export_writes_a_variant_and_a_bundle_file_byte_for_byte_outside_the_library_only()
    {
        var (_, modifiedId, _, modified, bundle) = await OriginalAndModifiedAsync();
        // The Modified has exactly one bundle file, and its component id is what the bundle export
        // takes.
        var componentId = Assert.Single(Ok(await Firmware.BundleFilesAsync(modifiedId))).Component.ComponentId;
        var destination = Path.Combine(root, "export.bin");
        var bundleDestination = Path.Combine(root, "export-eeprom.bin");

        Assert.True(Ok(await Firmware.ExportAsync(modifiedId, destination)));
        // The export is compared with the source file the import read, byte for byte.
        Assert.Equal(await File.ReadAllBytesAsync(modified.Path), await File.ReadAllBytesAsync(destination));
        Assert.True(Ok(await Firmware.ExportBundleFileAsync(componentId, bundleDestination)));
        Assert.Equal(await File.ReadAllBytesAsync(bundle.Path), await File.ReadAllBytesAsync(bundleDestination));

        // A second export to the same path is refused rather than overwriting the first.
        Assert.Equal(ErrorCode.DestinationExists, (await Firmware.ExportAsync(modifiedId, destination)).Error);
        Assert.Equal(ErrorCode.DestinationExists, (await Firmware.ExportBundleFileAsync(componentId, bundleDestination)).Error);
        // Destinations under the library root are refused, whether the root itself or its objects
        // folder.
        Assert.Equal(ErrorCode.PathOutsideVault, (await Firmware.ExportAsync(modifiedId, Path.Combine(paths.Root, "out.bin"))).Error);
        Assert.Equal(ErrorCode.PathOutsideVault, (await Firmware.ExportBundleFileAsync(componentId, Path.Combine(paths.Objects, "out.bin"))).Error);
        // An unknown variant id is InvalidInput.
        Assert.Equal(ErrorCode.InvalidInput, (await Firmware.ExportAsync(Guid.NewGuid(), Path.Combine(root, "none.bin"))).Error);
        Assert.False(File.Exists(Path.Combine(paths.Root, "out.bin")));
        // No file matching .dorsanor-export-* remains in the destination folder after the
        // successful and the refused exports.
        Assert.Empty(Directory.GetFiles(root, ".dorsanor-export-*"));
    }

    [Fact]
    public async Task Edit_changes_metadata_state_label_names_links_and_bundle_files()
    {
        var (originalId, modifiedId, _, _, _) = await OriginalAndModifiedAsync();
        // A third Original with other hardware, used as the target of the same-software link.
        var sameId = await ImportAsync(Request(await FileAsync("same.bin", Bytes(7)), FirmwareState.Original, Ecu with { Hw = "X" }));
        var customers = Get<ICustomerService>();
        var customerId = Ok(await customers.SaveAsync(new CustomerEdit(null, "Anna")));
        var vehicleId = Ok(await customers.SaveVehicleAsync(new CustomerVehicleEdit(null, customerId, Make: "VW")));
        var componentId = Assert.Single(Ok(await Firmware.BundleFilesAsync(modifiedId))).Component.ComponentId;
        var added = await FileAsync("flash.bin", Bytes(6, 2048));
        // Only software version and engine change, so the test sees the metadata replaced while
        // the Ecu codes stay.
        var metadata = Ecu with { SoftwareVersion = "SW9", Engine = "1.6 TDI" };

        // One edit changes metadata, label, note and source, links a vehicle, sets the parent,
        // same-software and related firmware, replaces the bundle file and rewrites the names;
        // each check below reads one of these parts.
        Assert.True(Ok(await Firmware.UpdateAsync(new LibraryEdit(modifiedId, metadata, FirmwareState.Modified, "V7", "", originalId, "tuner", null, "edited",
            vehicleId, true, sameId, true)
        {
            ModificationNames = ["EGR off", "Stage2", " egr OFF "],
            AdditionalFiles = [new FirmwareFileImport(added.Path, added.Analysis, "Flash")],
            RemovedBundleFileIds = [componentId],
            RelatedFirmwareVariantId = originalId, RelatedFirmwareSpecified = true
        })));
        var entry = Ok(await Firmware.LibraryEntryAsync(modifiedId));
        Assert.Equal(metadata, entry.Firmware.UserMetadata);
        Assert.Equal(("V7", "edited", "tuner"), (entry.Variant.Label, entry.Provenance.Note, entry.Provenance.Source));
        // Names are trimmed and deduplicated without regard to case, keeping the first spelling: "
        // egr OFF " merges into "EGR off".
        Assert.Equal(["EGR off", "Stage2"], entry.ModificationNames);
        Assert.Equal(originalId, entry.ParentOriginalId);
        // Associations holds the vehicle linked through the edit.
        Assert.Equal(vehicleId, Assert.Single(entry.Associations!).VehicleId);
        var links = Ok(await Firmware.RelationshipDetailsAsync(modifiedId)).Select(x => (x.DisplayKind, x.Related.Variant.VariantId));
        // The Original appears twice, as parent and as related firmware; sorting by DisplayKind
        // fixes the order compared.
        Assert.Equal([(FirmwareRelationshipDisplayKind.ParentOriginal, originalId), (FirmwareRelationshipDisplayKind.SameSoftware, sameId),
            (FirmwareRelationshipDisplayKind.RelatedFirmware, originalId)], links.OrderBy(x => x.DisplayKind));
        var files = Ok(await Firmware.BundleFilesAsync(modifiedId));
        // Only the Flash file remains, since the EEPROM one was removed in the same edit.
        Assert.Equal(("Flash", added.Analysis.Sha256), (Assert.Single(files).Component.Role, files[0].Binary.Sha256));

        // Turned Original, the entry loses its parent and names; links given as cleared go.
        Assert.True(Ok(await Firmware.UpdateAsync(new LibraryEdit(modifiedId, metadata, FirmwareState.Original, "OV2", "", null, "", null, "", null, true, null, true)
        {
            PreviousSameSoftwareVariantId = sameId, RelatedFirmwareSpecified = true, PreviousRelatedFirmwareVariantId = originalId
        })));
        entry = Ok(await Firmware.LibraryEntryAsync(modifiedId));
        Assert.Equal((FirmwareState.Original, (Guid?)null), (entry.Variant.State, entry.ParentOriginalId));
        Assert.Empty(entry.ModificationNames);
        Assert.Empty(entry.Associations!);
        Assert.Empty(Ok(await Firmware.RelationshipDetailsAsync(modifiedId)));
        // Counts read 4 files, 3 Originals and no Modified: the edited entry is now an Original
        // and the Flash file took the EEPROM file's place.
        Assert.Equal(new LibraryStatistics(4, 3, 0), Ok(await Firmware.StatisticsAsync()));

        // A Modified entry needs a name, a parent only fits a Modified entry, a removed file must be
        // named once, and a parent or vehicle must exist.
        Assert.Equal(ErrorCode.InvalidInput, (await Firmware.UpdateAsync(new LibraryEdit(modifiedId, metadata, FirmwareState.Modified, "", ""))).Error);
        Assert.Equal(ErrorCode.InvalidInput, (await Firmware.UpdateAsync(new LibraryEdit(modifiedId, metadata, FirmwareState.Original, "", "", originalId))).Error);
        Assert.Equal(ErrorCode.InvalidInput, (await Firmware.UpdateAsync(new LibraryEdit(modifiedId, metadata, FirmwareState.Original, "", "") { RemovedBundleFileIds = [componentId, componentId] })).Error);
        // The parent id given is unknown, so the edit fails as NotFound.
        Assert.Equal(ErrorCode.NotFound, (await Firmware.UpdateAsync(new LibraryEdit(modifiedId, Ecu, FirmwareState.Modified, "", "X", Guid.NewGuid()))).Error);
        // Here the unknown id is the vehicle's.
        Assert.Equal(ErrorCode.NotFound, (await Firmware.UpdateAsync(new LibraryEdit(modifiedId, Ecu, FirmwareState.Original, "", "", null, "", null, "", Guid.NewGuid(), true))).Error);
        // The metadata is still that of the first edit, so none of the refused edits wrote a
        // change.
        Assert.Equal(metadata, Ok(await Firmware.LibraryEntryAsync(modifiedId)).Firmware.UserMetadata);
    }

    [Fact]
    public async Task Delete_archives_the_entry_so_analysis_shows_it_deleted_and_it_can_be_imported_again()
    {
        var (originalId, modifiedId, original, modified, bundle) = await OriginalAndModifiedAsync();
        // Counts encrypted objects in the store: the Original, the Modified and the bundle file
        // give three.
        int Objects() => Directory.GetFiles(paths.Objects, "*.lfvo").Length;
        Assert.Equal(3, Objects());

        // The payloads no live entry uses any more go with the entry.
        Assert.True(Ok(await Firmware.DeleteAsync(modifiedId)));
        // Deleting the Modified removes its payload and its bundle file's payload, leaving only
        // the Original's.
        Assert.Equal(1, Objects());
        // A deleted entry cannot be deleted a second time.
        Assert.Equal(ErrorCode.NotFound, (await Firmware.DeleteAsync(modifiedId)).Error);
        Assert.Equal([originalId], Ok(await Firmware.LibraryAsync()).Select(x => x.Variant.VariantId));
        var analysis = Ok(await Firmware.AnalyzeAsync(modified.Path));
        Assert.Equal(MatchCategory.New, analysis.Match);
        // The deleted entry is reported as historical, so its content is New again but the old
        // entry is still shown.
        Assert.Equal(modifiedId, Assert.Single(analysis.HistoricalVariants!).Variant.VariantId);
        // The bundle file's content is no longer found either.
        Assert.Equal(MatchCategory.New, Ok(await Firmware.AnalyzeAsync(bundle.Path)).Match);

        // Imported again as the deleted entry, or as a new one.
        var again = Ok(await Firmware.ImportAsync(Request(modified, FirmwareState.Modified, modification: "Stage1", parent: originalId)
            with { ReactivateVariantId = modifiedId, AdditionalFiles = [new FirmwareFileImport(bundle.Path, bundle.Analysis, "EEPROM")] }));
        // ReactivateVariantId brings back the deleted entry under its old id instead of creating a
        // new one.
        Assert.Equal(modifiedId, again.VariantId);
        // Its bundle file, whose payload went with the deletion, is the one the request brings back.
        var componentId = Assert.Single(Ok(await Firmware.BundleFilesAsync(modifiedId))).Component.ComponentId;
        // The bundle payload is stored again from the request's file, so exporting it reproduces
        // the EEPROM bytes.
        Assert.True(Ok(await Firmware.ExportBundleFileAsync(componentId, Path.Combine(root, "back-eeprom.bin"))));
        Assert.Equal(await File.ReadAllBytesAsync(bundle.Path), await File.ReadAllBytesAsync(Path.Combine(root, "back-eeprom.bin")));
        Assert.Equal(MatchCategory.AlreadyStored, Ok(await Firmware.AnalyzeAsync(modified.Path)).Match);
        Assert.True(Ok(await Firmware.ExportAsync(modifiedId, Path.Combine(root, "back.bin"))));
        Assert.Equal(await File.ReadAllBytesAsync(modified.Path), await File.ReadAllBytesAsync(Path.Combine(root, "back.bin")));

        // Three objects again, since the reimport stored both payloads anew.
        Assert.Equal(3, Objects());
        Assert.True(Ok(await Firmware.DeleteAsync(originalId)));
        // Deleting the Original removes its payload; the Modified's two stay.
        Assert.Equal(2, Objects());
        var fresh = Ok(await Firmware.ImportAsync(Request(original, FirmwareState.Original)));
        // Without ReactivateVariantId the reimported content gets a new id.
        Assert.NotEqual(originalId, fresh.VariantId);
        // Guid.Empty is refused as input rather than looked up.
        Assert.Equal(ErrorCode.InvalidInput, (await Firmware.DeleteAsync(Guid.Empty)).Error);
    }

    [Fact]
    public async Task Related_firmware_is_linked_and_its_details_read_from_both_sides()
    {
        var (originalId, modifiedId, _, _, _) = await OriginalAndModifiedAsync();
        var other = await FileAsync("other.bin", Bytes(5));
        // A second Original with other software, so it is not a same-ECU match of the first.
        var otherId = await ImportAsync(Request(other, FirmwareState.Original, Ecu with { Sw = "1037999" }));

        // Before any link, the Modified's only relationship is to its parent.
        var parent = Assert.Single(Ok(await Firmware.RelationshipDetailsAsync(modifiedId)));
        Assert.Equal((FirmwareRelationshipDisplayKind.ParentOriginal, originalId), (parent.DisplayKind, parent.Related.Variant.VariantId));

        // The link is made from the Original's side, and the note's surrounding spaces are
        // trimmed.
        Assert.True(Ok(await Firmware.LinkRelatedFirmwareAsync(originalId, otherId, " same car ")));
        var related = Ok(await Firmware.RelationshipDetailsAsync(otherId)).Single(x => x.Related.Variant.VariantId == originalId);
        Assert.Equal((FirmwareRelationshipDisplayKind.RelatedFirmware, "same car"), (related.DisplayKind, related.Note));
        // The same link shows from both entries.
        Assert.Contains(Ok(await Firmware.RelationshipDetailsAsync(originalId)), x => x.Related.Variant.VariantId == otherId);

        // Links given at import: the same software on other bytes, and related firmware.
        var third = await FileAsync("third.bin", Bytes(8));
        // Links can be set in the import request itself; each shows with its own DisplayKind.
        var thirdId = await ImportAsync(Request(third, FirmwareState.Original, Ecu with { Hw = "Y" }) with { SameSoftwareVariantId = otherId, RelatedFirmwareVariantId = modifiedId });
        Assert.Equal([(FirmwareRelationshipDisplayKind.SameSoftware, otherId), (FirmwareRelationshipDisplayKind.RelatedFirmware, modifiedId)],
            Ok(await Firmware.RelationshipDetailsAsync(thirdId)).Select(x => (x.DisplayKind, x.Related.Variant.VariantId)).OrderBy(x => x.DisplayKind));
        // An unknown related firmware id refuses the import as ArtifactUnavailable.
        Assert.Equal(ErrorCode.ArtifactUnavailable, (await Firmware.ImportAsync(Request(await FileAsync("fourth.bin", Bytes(9)), FirmwareState.Original) with { RelatedFirmwareVariantId = Guid.NewGuid() })).Error);

        // Linking to an unknown id is UnknownFirmware, while linking an entry to itself or to
        // Guid.Empty is InvalidInput.
        Assert.Equal(ErrorCode.UnknownFirmware, (await Firmware.LinkRelatedFirmwareAsync(otherId, Guid.NewGuid(), "")).Error);
        Assert.Equal(ErrorCode.InvalidInput, (await Firmware.LinkRelatedFirmwareAsync(otherId, otherId, "")).Error);
        Assert.Equal(ErrorCode.InvalidInput, (await Firmware.LinkRelatedFirmwareAsync(otherId, Guid.Empty, "")).Error);
    }

    [Fact]
    public async Task Customers_with_vehicles_comments_and_firmware_links_are_kept_and_deleted()
    {
        var customers = Get<ICustomerService>();
        var (_, modifiedId, _, _, _) = await OriginalAndModifiedAsync();

        var customerId = Ok(await customers.SaveAsync(new CustomerEdit(null, "Anna Novak", Phone: "+380 1", City: "Lviv")));
        // Saving with the customer's id updates it in place and returns the same id.
        Assert.Equal(customerId, Ok(await customers.SaveAsync(new CustomerEdit(customerId, "Anna Novak-Shevchenko", Phone: "+380 2"))));
        var vehicleId = Ok(await customers.SaveVehicleAsync(new CustomerVehicleEdit(null, customerId, Vin: "WVWZZZ1KZ", Make: "VW", Model: "Golf")));
        // The vehicle works the same way: the update adds the year.
        Assert.Equal(vehicleId, Ok(await customers.SaveVehicleAsync(new CustomerVehicleEdit(vehicleId, customerId, Vin: "WVWZZZ1KZ", Make: "VW", Model: "Golf", Year: "2012"))));
        var commentId = Ok(await customers.SaveCommentAsync(customerId, null, "Wants Stage1", "me"));
        // Saving with the comment's id replaces its body.
        Ok(await customers.SaveCommentAsync(customerId, commentId, "Wants Stage2", "me"));
        var secondComment = Ok(await customers.SaveCommentAsync(customerId, null, "Paid"));
        Assert.True(Ok(await customers.DeleteCommentAsync(customerId, secondComment)));
        // Links the Modified to the customer through the vehicle.
        Assert.True(Ok(await customers.LinkFirmwareAsync(customerId, vehicleId, modifiedId)));
        // A firmware imported for the vehicle is linked to it as well.
        var importedId = await ImportAsync(Request(await FileAsync("car.bin", Bytes(8)), FirmwareState.Original) with { CustomerVehicleId = vehicleId });

        var details = Ok(await customers.DetailsAsync(customerId));
        // City is empty because the second save left it out: a save replaces every field rather
        // than merging.
        Assert.Equal(("Anna Novak-Shevchenko", "+380 2", ""), (details.Customer.DisplayName, details.Customer.Phone, details.Customer.City));
        Assert.Equal("2012", Assert.Single(details.Vehicles).Year);
        Assert.Equal("Wants Stage2", Assert.Single(details.Comments).Body);
        Assert.Equal([(vehicleId, importedId), (vehicleId, modifiedId)],
            details.Firmware.Select(x => (x.VehicleId, x.Firmware.Variant.VariantId)).OrderBy(x => x.VariantId == modifiedId));
        Assert.Equal(customerId, Assert.Single(Ok(await Firmware.LibraryEntryAsync(modifiedId)).Associations!).CustomerId);
        // Library search matches the customer's name and returns both firmware entries linked to
        // them.
        Assert.Equal([importedId, modifiedId], Ok(await Firmware.LibraryAsync("Shevchenko")).Select(x => x.Variant.VariantId));
        // Customer search matches "novak" against "Novak-Shevchenko" regardless of case.
        Assert.Single(Ok(await customers.SearchAsync("novak")));
        var options = Ok(await customers.LinkOptionsAsync());
        Assert.Equal((customerId, vehicleId), (Assert.Single(options.Customers).CustomerId, Assert.Single(options.Vehicles).VehicleId));

        Assert.True(Ok(await customers.UnlinkFirmwareAsync(customerId, vehicleId, modifiedId)));
        Assert.Equal(importedId, Assert.Single(Ok(await customers.DetailsAsync(customerId)).Firmware).Firmware.Variant.VariantId);
        // Unlinking a link that no longer exists is a validation error.
        Assert.Equal(ErrorCode.Validation, (await customers.UnlinkFirmwareAsync(customerId, vehicleId, modifiedId)).Error);
        Assert.Equal(ErrorCode.InvalidInput, (await customers.SaveAsync(new CustomerEdit(null, "  "))).Error);
        Assert.Equal(ErrorCode.InvalidInput, (await customers.SaveCommentAsync(customerId, null, " ")).Error);

        // Relinking first shows the vehicle can be deleted while a firmware link points at it.
        Assert.True(Ok(await customers.LinkFirmwareAsync(customerId, vehicleId, modifiedId)));
        Assert.True(Ok(await customers.DeleteVehicleAsync(customerId, vehicleId)));
        Assert.Empty(Ok(await customers.DetailsAsync(customerId)).Vehicles);
        // Deleting the customer leaves no customers, while the firmware entry stays in the
        // library.
        Assert.True(Ok(await customers.DeleteCustomerAsync(customerId)));
        Assert.Equal(ErrorCode.NotFound, (await customers.DetailsAsync(customerId)).Error);
        Assert.Empty(Ok(await customers.SearchAsync()));
        Assert.NotNull(Ok(await Firmware.LibraryEntryAsync(modifiedId)));
    }

    [Fact]
    public async Task Settings_are_written_on_first_load_saved_updated_and_never_written_over_a_corrupt_file()
    {
        var settings = Get<ISettingsStore>();
        // The first load returns defaults and writes them to the settings file.
        var defaults = await settings.LoadAsync();
        Assert.Equal(new UserSettings(), defaults);
        Assert.True(File.Exists(paths.Settings));

        await settings.SaveAsync(defaults with { UserName = "Anna", UiCulture = "de-DE" });
        // UpdateAsync applies the function to the stored settings, saves the result and returns
        // it.
        var updated = await settings.UpdateAsync(x => x with { Width = 1600 });
        Assert.Equal(defaults with { UserName = "Anna", UiCulture = "de-DE", Width = 1600 }, updated);
        Assert.Equal(updated, await settings.LoadAsync());

        // A width of 100, a culture with a lower-case region and a NaN position are each refused.
        foreach (var invalid in new[] { updated with { Width = 100 }, updated with { UiCulture = "en-us" }, updated with { Top = double.NaN } })
            Assert.Equal(ErrorCode.InvalidSettings, (await Assert.ThrowsAsync<OperationFailure>(() => settings.SaveAsync(invalid))).Code);
        // Refused saves leave the stored settings as they were.
        Assert.Equal(updated, await settings.LoadAsync());

        // With the file unreadable, loading, saving and updating all fail instead of replacing it
        // with defaults.
        await File.WriteAllTextAsync(paths.Settings, "{ not json");
        Assert.Equal(ErrorCode.InvalidSettings, (await Assert.ThrowsAsync<OperationFailure>(() => settings.LoadAsync())).Code);
        Assert.Equal(ErrorCode.InvalidSettings, (await Assert.ThrowsAsync<OperationFailure>(() => settings.SaveAsync(defaults))).Code);
        Assert.Equal(ErrorCode.InvalidSettings, (await Assert.ThrowsAsync<OperationFailure>(() => settings.UpdateAsync(x => x))).Code);
        // The corrupt content is still on disk.
        Assert.Equal("{ not json", await File.ReadAllTextAsync(paths.Settings));
    }

    [Fact]
    public async Task Local_access_password_is_set_verified_locked_out_changed_disabled_and_recovered()
    {
        var password = Get<ILocalAccessPassword>();
        Assert.False(password.IsConfigured);
        await password.SetAsync("first secret");
        Assert.True(password.IsConfigured);
        Assert.True(await password.VerifyAsync("first secret"));
        Assert.False(await password.VerifyAsync("wrong"));
        // Set refuses once a password exists; a change goes through ChangeAsync.
        Assert.Equal(ErrorCode.Unavailable, (await Assert.ThrowsAsync<OperationFailure>(() => password.SetAsync("again"))).Code);

        Assert.False((await password.VerifyWithStatusAsync("wrong")).Succeeded);
        var locked = await password.VerifyWithStatusAsync("wrong");
        // Three failures in a row, counting the earlier VerifyAsync with the wrong password, lock
        // access for about fifteen minutes.
        Assert.Equal(3, locked.Lockout.FailedAttempts);
        Assert.InRange(locked.Lockout.LockedUntil!.Value - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(14), TimeSpan.FromMinutes(15));
        // While locked even the right password is refused, and the status stays as it was.
        Assert.False(await password.VerifyAsync("first secret"));
        // The refused attempt leaves the count and the lock time unchanged.
        Assert.Equal(locked.Lockout, await password.LockoutStatusAsync());
        Assert.False(await password.ChangeAsync("first secret", "second secret"));

        // Recovery takes no password and clears the lockout.
        await password.RecoverAsync("recovered");
        // Recovery sets a new password and zeroes both the failed attempts and the lock.
        Assert.Equal(new LocalAccessLockoutStatus(0, null), await password.LockoutStatusAsync());
        // The old password no longer works after recovery.
        Assert.False(await password.ChangeAsync("first secret", "second secret"));
        Assert.True(await password.ChangeAsync("recovered", "second secret"));
        // A successful change leaves the failure count at zero, even after the refused change just
        // before it.
        Assert.Equal(0, (await password.LockoutStatusAsync()).FailedAttempts);
        Assert.True(await password.VerifyAsync("second secret"));
        // Disabling requires the current password.
        Assert.False(await password.DisableAsync("recovered"));
        Assert.True(await password.DisableAsync("second secret"));
        Assert.False(password.IsConfigured);
        // With no password configured, verify returns false.
        Assert.False(await password.VerifyAsync("second secret"));

        // A tampered lockout record is an integrity failure, not a clean slate.
        await password.SetAsync("third");
        // The failed attempt writes a lockout record, which the test then overwrites with three
        // bytes.
        Assert.False(await password.VerifyAsync("nope"));
        await File.WriteAllBytesAsync(paths.LocalAccessLockout, [1, 2, 3]);
        Assert.Equal(ErrorCode.IntegrityFailure, (await Assert.ThrowsAsync<OperationFailure>(() => password.LockoutStatusAsync())).Code);
    }

    [Fact]
    public async Task Storage_information_counts_the_data_root_and_the_free_space_of_its_drive()
    {
        var storage = Get<IStorageInformationService>();
        var before = await storage.GetAsync();
        await File.WriteAllBytesAsync(Path.Combine(paths.Objects, "added.bin"), Bytes(9, 1 << 20));
        await File.WriteAllBytesAsync(Path.Combine(root, "outside.bin"), Bytes(9, 1 << 20));
        var after = await storage.GetAsync();

        // Only the file under the objects folder counts; the same-sized file written beside the
        // library does not.
        Assert.Equal(1 << 20, after.DataUsed - before.DataUsed);
        // DataUsed equals the total size of every file under the data root.
        Assert.Equal(Directory.GetFiles(paths.Root, "*", SearchOption.AllDirectories).Sum(x => new FileInfo(x).Length), after.DataUsed);
        // Free space can change between the two reads, so a margin of 16 MiB either way is
        // allowed.
        Assert.InRange(after.FreeDiskSpace - new DriveInfo(Path.GetPathRoot(paths.Root)!).AvailableFreeSpace, -(1L << 24), 1L << 24);
    }
}
