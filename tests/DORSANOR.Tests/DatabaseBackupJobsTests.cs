/*
 * Runs the firmware database package and the password-protected backup through their public
 * services between two libraries, a and b, each a ServiceProvider built by TestSupport under the
 * shared root. A test usually fills a through the Library helpers and writes a package or backup
 * into root/files. It then previews or imports that file in b and compares counts, previews,
 * progress phases and the rows b holds afterwards. Library wraps one provider and resolves
 * services on each call. Every provider opened is added to libraries, so DisposeAsync disposes
 * each one before the root is deleted.
 */
using System.Text;
using System.Text.Json.Nodes;
using DORSANOR.Application;
using DORSANOR.Domain;
using DORSANOR.Sync;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DORSANOR.Tests;

/// <summary>
/// The firmware database export and import and the manual backup, each run from its public call
/// in the composed library (licence gate taken out), between two libraries under one temporary
/// root.
/// </summary>
public sealed class DatabaseBackupJobsTests : IAsyncLifetime
{
    /// <summary>
    /// One password serves every backup here. The word "short" is refused where this one is
    /// accepted, and the wrong password differs from it only in its first word.
    /// </summary>
    private const string Password = "correct horse battery";
    private readonly string root = Directory.CreateTempSubdirectory("dorsanor-database-backup-").FullName;
    /// <summary>
    /// Collects every library opened, including the gated one a test opens itself, so that each
    /// provider is disposed.
    /// </summary>
    private readonly List<Library> libraries = new();
    private Library a = null!, b = null!;

    public async Task InitializeAsync()
    {
        // Both libraries share this folder for packages, backups and input files. The
        // short-password test asserts that it holds no file after the refusal, so nothing may be
        // written here before that point.
        Directory.CreateDirectory(Path.Combine(root, "files"));
        a = await OpenAsync("a");
        b = await OpenAsync("b");
    }

    public async Task DisposeAsync()
    {
        foreach (var library in libraries) await library.Provider.DisposeAsync();
        // Providers are disposed first, so no library still has files under the root open when it
        // is deleted.
        await TestSupport.DeleteRootAsync(root);
    }

    /// <summary>
    /// With gate false, the library is built with the licence gate taken out. With true, the gate
    /// stays, and without a lease its calls fail with ConnectionRequired.
    /// </summary>
    private async Task<Library> OpenAsync(string name, bool gate = false)
    {
        var library = new Library(await TestSupport.LibraryAsync(Path.Combine(root, name), gate));
        libraries.Add(library);
        return library;
    }

    private string At(string name) => Path.Combine(root, "files", name);

    /// <summary>
    /// Each byte is (x * seed + seed) truncated to a byte, so seed 7 starts 7, 14, 21. Byte 0
    /// equals the seed, so seeds 13 and 14 give different 4096-byte files with different hashes.
    /// </summary>
    private static byte[] Firmware(int seed) => Enumerable.Range(0, 4096).Select(x => (byte)(x * seed + seed)).ToArray();

    private sealed class Library(ServiceProvider provider)
    {
        public ServiceProvider Provider { get; } = provider;
        /// <summary>
        /// The service is resolved on every call, not cached.
        /// </summary>
        public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();
        public IFirmwareDatabaseService Database => Get<IFirmwareDatabaseService>();
        public IBackupService Backup => Get<IBackupService>();
        /// <summary>
        /// The whole dataset as a backup would export it, used to inspect variant, relation and
        /// lineage rows directly.
        /// </summary>
        public Task<SyncDataset> DatasetAsync() => Get<ISyncDatasetStore>().ExportBackupAsync();

        /// <summary>Imports a file from outside the library as an Original and returns its variant.</summary>
        public async Task<Guid> ImportAsync(string file, string label, UserMetadata metadata)
        {
            FileAnalysis expected;
            // The file is analysed first and that analysis is passed as the expected one, so the
            // import works from what the caller saw. The stream is closed before the import
            // starts.
            await using (var input = File.OpenRead(file)) expected = await Get<IFileAnalyzer>().AnalyzeAsync(input);
            var import = await Get<IFirmwareService>().ImportAsync(new ImportRequest(file, expected, metadata, FirmwareState.Original, label, "", "test", DateTimeOffset.UtcNow, ""));
            Assert.True(import.Succeeded, import.Error.ToString());
            // Fails the test, with the error code in the message, when the import does not
            // succeed.
            return import.Value.VariantId;
        }

        /// <summary>Saves a project source in the stand-in reader's text format, by default a small one.</summary>
        public async Task<SourceArtifactDetail> SaveProjectAsync(string file, byte[]? content = null)
        {
            // The default text has one solution whose last field, 4, matches the four bytes ABCD
            // after it. A later test builds solutions with 4096 and a 4096-byte payload the same
            // way.
            await File.WriteAllBytesAsync(file, content ?? Encoding.UTF8.GetBytes("DORSANOR-PROJECT-V1\nkind=ProjectSource\nHw=HW1\nSw=SW1\nsolution=Original|Original|4\nABCD\n"));
            var projects = Get<IProjectSourceService>();
            var analysis = await projects.AnalyzeAsync(file);
            Assert.True(analysis.Succeeded, analysis.Error.ToString());
            // The save takes the file and metadata that AnalyzeAsync returned, so the analysis
            // must succeed first.
            var saved = await projects.SaveAsync(new SourceArtifactSaveRequest(file, analysis.Value.File, analysis.Value.Metadata, "test", DateTimeOffset.UtcNow, ""));
            Assert.True(saved.Succeeded, saved.Error.ToString());
            return saved.Value;
        }

        /// <summary>Exports the library's one project source and returns its bytes.</summary>
        public async Task<byte[]> SingleProjectAsync(string destination)
        {
            var projects = Get<IProjectSourceService>();
            // Fails unless the library holds exactly one project source.
            var project = Assert.Single((await projects.ListAsync()).Value);
            Assert.True((await projects.ExportAsync(project.Artifact.SourceArtifactId, destination)).Succeeded);
            return await File.ReadAllBytesAsync(destination);
        }

        public async Task<Guid> SaveCustomerAsync(CustomerEdit edit)
        {
            var saved = await Get<ICustomerService>().SaveAsync(edit);
            Assert.True(saved.Succeeded, saved.Error.ToString());
            return saved.Value;
        }
    }

    // ---- Firmware database ----

    [Fact]
    public async Task A_database_package_carries_the_catalog_and_its_sources_and_analysis_then_shows_the_hint()
    {
        var firmware = At("firmware.bin");
        await File.WriteAllBytesAsync(firmware, Firmware(7));
        await a.ImportAsync(firmware, "stock", new UserMetadata(Make: "VW", Hw: "HW1", Sw: "SW1"));
        await a.SaveProjectAsync(At("project.txt"));

        // The full selection counts one firmware entry and one project source before anything is
        // written.
        Assert.Equal(new DataExportPreview(1, 1), await a.Database.PreviewExportAsync(DataExportSelection.FullFirmwareDatabase));
        Assert.Equal(1, await a.Database.ExportAsync(At("all.json")));
        var imported = await b.Database.ImportAsync(At("all.json"));
        // In order: entries added, already present and updated, then sources added and already
        // present.
        Assert.Equal((1, 0, 0, 1, 0), (imported.Added, imported.AlreadyPresent, imported.Updated, imported.SourceAdded, imported.SourceAlreadyPresent));

        // The second library does not hold the file, yet analysing it shows the catalog entry.
        var analysis = await b.Get<IFirmwareService>().AnalyzeAsync(firmware);
        Assert.True(analysis.Succeeded, analysis.Error.ToString());
        // b holds no copy of the file, so the match is New. The hint comes from the catalog entry
        // the package brought, with its Hw, Sw and label.
        Assert.Equal(MatchCategory.New, analysis.Value.Match);
        var hint = Assert.Single(analysis.Value.FirmwareDatabaseVariants!);
        Assert.Equal(("HW1", "SW1", "stock"), (hint.Metadata.Hw, hint.Metadata.Sw, hint.VariantLabel));
        // The project source arrives in b byte for byte.
        Assert.Equal(await File.ReadAllBytesAsync(At("project.txt")), await b.SingleProjectAsync(At("project-copy.txt")));

        // The same package again is already present; a changed entry under the same identity updates.
        imported = await b.Database.ImportAsync(At("all.json"));
        // The second time nothing is new: the entry and the source both count as already present.
        Assert.Equal((0, 1, 0, 0, 1), (imported.Added, imported.AlreadyPresent, imported.Updated, imported.SourceAdded, imported.SourceAlreadyPresent));
        var entry = Assert.Single((await a.Get<IFirmwareService>().LibraryAsync()).Value);
        // Only Sw changes while the variant stays the same, so b sees a known identity with new
        // details and counts it as Updated.
        var edit = await a.Get<IFirmwareService>().UpdateAsync(new LibraryEdit(entry.Variant.VariantId, entry.Firmware.UserMetadata with { Sw = "SW2" }, FirmwareState.Original, "stock", ""));
        Assert.True(edit.Succeeded, edit.Error.ToString());
        await a.Database.ExportAsync(At("changed.json"));
        imported = await b.Database.ImportAsync(At("changed.json"));
        Assert.Equal((0, 0, 1), (imported.Added, imported.AlreadyPresent, imported.Updated));
        // Looking the entry up in b by the hint's hash gives the changed SW2.
        Assert.Equal("SW2", Assert.Single(await b.Database.FindAsync(hint.Sha256)).Metadata.Sw);
    }

    [Fact]
    public async Task A_selection_by_date_exports_what_is_in_range_and_an_empty_selection_or_taken_destination_is_refused()
    {
        await File.WriteAllBytesAsync(At("firmware.bin"), Firmware(3));
        await a.ImportAsync(At("firmware.bin"), "stock", new UserMetadata());
        await a.SaveProjectAsync(At("project.txt"));
        var now = DateTimeOffset.UtcNow;

        // Selects firmware only, changed between yesterday and tomorrow; the import just happened,
        // so the firmware falls inside this range.
        var firmwareToday = new DataExportSelection(now.AddDays(-1), now.AddDays(1), DataExportDateCriterion.LastChanged, true, false);
        Assert.Equal(new DataExportPreview(1, 0), await a.Database.PreviewExportAsync(firmwareToday));
        // Starting tomorrow with no end leaves nothing in range.
        Assert.Equal(new DataExportPreview(0, 0), await a.Database.PreviewExportAsync(firmwareToday with { FromInclusive = now.AddDays(1), ToExclusive = null }));
        // Counted by date added and for projects only, the saved source is the one item.
        Assert.Equal(new DataExportPreview(0, 1), await a.Database.PreviewExportAsync(firmwareToday with { DateCriterion = DataExportDateCriterion.Added, IncludeFirmware = false, IncludeProjects = true }));

        // Only the selected firmware travels: no source in the package.
        Assert.Equal(1, await a.Database.ExportAsync(At("today.json"), firmwareToday));
        var imported = await b.Database.ImportAsync(At("today.json"));
        // The firmware is added and no source comes with it.
        Assert.Equal((1, 0), (imported.Added, imported.SourceAdded));
        Assert.Empty((await b.Get<IProjectSourceService>().ListAsync()).Value);

        // With both firmware and projects switched off, nothing is selected: the export throws
        // Validation and writes no file.
        var empty = await Assert.ThrowsAsync<OperationFailure>(() => a.Database.ExportAsync(At("none.json"), firmwareToday with { IncludeFirmware = false }));
        Assert.Equal(ErrorCode.Validation, empty.Code);
        Assert.False(File.Exists(At("none.json")));
        // today.json exists from the export above, so exporting there again is refused with
        // DestinationExists.
        var taken = await Assert.ThrowsAsync<OperationFailure>(() => a.Database.ExportAsync(At("today.json")));
        Assert.Equal(ErrorCode.DestinationExists, taken.Code);
    }

    [Fact]
    public async Task A_catalog_variant_is_found_by_hash_resolved_to_its_active_variant_and_deleted()
    {
        await File.WriteAllBytesAsync(At("firmware.bin"), Firmware(5));
        var variantId = await a.ImportAsync(At("firmware.bin"), "stock", new UserMetadata());
        // FindAsync takes the hash as lower-case hex. Hashing the same bytes here finds the entry
        // the import created.
        var entry = Assert.Single(await a.Database.FindAsync(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Firmware(5))).ToLowerInvariant()));
        var reference = new FirmwareDatabaseReference(entry.Sha256, entry.LogicalVariantId);

        // In a, the catalog reference leads back to the variant the import created.
        Assert.Equal(variantId, await a.Database.ResolveActiveVariantAsync(reference));
        await a.Database.ExportAsync(At("all.json"));
        await b.Database.ImportAsync(At("all.json"));
        // The second library has the entry only in its catalog, with no variant of its own.
        Assert.Null(await b.Database.ResolveActiveVariantAsync(reference));

        // Deleting returns true while the entry exists and false once it is gone.
        Assert.True(await b.Database.DeleteVariantAsync(reference));
        Assert.Empty(await b.Database.FindAsync(entry.Sha256));
        Assert.False(await b.Database.DeleteVariantAsync(reference));
        // Importing it again brings the deleted entry back.
        Assert.Equal(1, (await b.Database.ImportAsync(At("all.json"))).Added);
        Assert.Single(await b.Database.FindAsync(entry.Sha256));

        // A string that is not a hash is refused with Validation instead of giving an empty
        // result.
        var invalid = await Assert.ThrowsAsync<OperationFailure>(() => b.Database.FindAsync("not a hash"));
        Assert.Equal(ErrorCode.Validation, invalid.Code);
    }

    [Fact]
    public async Task A_damaged_package_is_refused()
    {
        await File.WriteAllBytesAsync(At("firmware.bin"), Firmware(9));
        await a.ImportAsync(At("firmware.bin"), "stock", new UserMetadata());
        await a.SaveProjectAsync(At("project.txt"));
        await a.Database.ExportAsync(At("all.json"));
        var text = await File.ReadAllTextAsync(At("all.json"));
        // The parsed package is cloned for each change below, so each damaged file differs from
        // the valid one in a single way.
        var package = JsonNode.Parse(text)!;

        // Writes the content to a file in the files folder and returns the code of the
        // OperationFailure that its import throws.
        async Task<ErrorCode> RefusedAsync(string name, string content)
        {
            await File.WriteAllTextAsync(At(name), content);
            return (await Assert.ThrowsAsync<OperationFailure>(() => b.Database.ImportAsync(At(name)))).Code;
        }
        // The first half of the text is no longer complete JSON.
        Assert.Equal(ErrorCode.Validation, await RefusedAsync("truncated.json", text[..(text.Length / 2)]));
        var otherFormat = package.DeepClone(); otherFormat["format"] = "Other";
        // A package whose format field names another format is refused.
        Assert.Equal(ErrorCode.Validation, await RefusedAsync("format.json", otherFormat.ToJsonString()));
        // A source whose bytes do not hash to what it declares is stored nowhere.
        var altered = package.DeepClone(); altered["sources"]![0]!["rawSha256"] = new string('0', 64);
        Assert.Equal(ErrorCode.Validation, await RefusedAsync("altered.json", altered.ToJsonString()));
        // b still holds no project source after all three refusals.
        Assert.Empty((await b.Get<IProjectSourceService>().ListAsync()).Value);
    }

    [Fact]
    public async Task With_the_gate_in_force_and_no_lease_export_import_and_backup_are_refused()
    {
        // A third library keeps the gate and has no server, so it can get no lease.
        var gated = await OpenAsync("gated", gate: true);
        // An empty JSON object is enough here, because the refusal is ConnectionRequired rather
        // than an error about the package.
        await File.WriteAllTextAsync(At("package.json"), "{}");
        Assert.Equal(ErrorCode.ConnectionRequired, (await Assert.ThrowsAsync<OperationFailure>(() => gated.Database.ExportAsync(At("out.json")))).Code);
        Assert.Equal(ErrorCode.ConnectionRequired, (await Assert.ThrowsAsync<OperationFailure>(() => gated.Database.ImportAsync(At("package.json")))).Code);
        Assert.Equal(ErrorCode.ConnectionRequired, (await Assert.ThrowsAsync<OperationFailure>(() => gated.Backup.CreateAsync(At("out.lfvbak"), Password))).Code);
    }

    // ---- Manual backup ----

    [Fact]
    public async Task A_backup_made_with_a_password_restores_into_a_second_library_and_reports_its_phases()
    {
        await File.WriteAllBytesAsync(At("firmware.bin"), Firmware(11));
        var variantId = await a.ImportAsync(At("firmware.bin"), "stock", new UserMetadata(Hw: "HW1"));
        // A null id creates a new customer, and SaveAsync returns its id, which the vehicle and
        // the firmware link below use.
        var customerId = await a.SaveCustomerAsync(new CustomerEdit(null, "Ada", "123"));
        var vehicle = await a.Get<ICustomerService>().SaveVehicleAsync(new CustomerVehicleEdit(null, customerId, Make: "VW"));
        Assert.True((await a.Get<ICustomerService>().LinkFirmwareAsync(customerId, vehicle.Value, variantId)).Succeeded);
        await a.SaveProjectAsync(At("project.txt"));

        // The full-backup preview counts are checked before the backup file exists.
        Assert.Equal(new DataExportPreview(1, 1, 1, 1, 0), await a.Backup.PreviewCreateAsync(DataExportSelection.FullBackup));
        await a.Backup.CreateAsync(At("backup.lfvbak"), Password);

        var phases = new List<string>();
        // Records each progress report's phase. Distinct below collapses repeated reports of one
        // phase and keeps their order.
        b.Backup.SetProgressReporter(x => phases.Add(x.Phase));
        var preview = await b.Backup.PreviewAsync(At("backup.lfvbak"), Password);
        // In order: new firmware, exact duplicates, then new customers, vehicles and links. b is
        // empty, so nothing is a duplicate.
        Assert.Equal((1, 0, 1, 1, 1), (preview.NewFirmware, preview.ExactDuplicates, preview.NewCustomers, preview.NewVehicles, preview.NewLinks));
        Assert.Empty(preview.Conflicts);
        // A preview waits for sync, reads the file and ends with preview-complete.
        Assert.Equal(new[] { "waiting-sync", "reading", "preview-complete" }, phases.Distinct());

        // Cleared so that the import's phases are checked on their own.
        phases.Clear();
        // No conflicts or duplicates are expected, so both choice maps are empty.
        var result = await b.Backup.ImportAsync(At("backup.lfvbak"), Password, new BackupImportSelections(new Dictionary<string, BackupConflictChoice>(), new Dictionary<Guid, BackupDuplicateDecision>()));
        Assert.True(result.Applied);
        Assert.Equal((1, 1, 1, 1), (result.Counts!.FirmwareImported, result.Counts.CustomersAdded, result.Counts.VehiclesAdded, result.Counts.LinksAdded));
        Assert.Equal(new[] { "waiting-sync", "restoring", "applying", "complete" }, phases.Distinct());

        var restored = Assert.Single((await b.Get<IFirmwareService>().LibraryAsync()).Value);
        // The variant keeps the id it had in a, together with its Hw.
        Assert.Equal((variantId, "HW1"), (restored.Variant.VariantId, restored.Firmware.UserMetadata.Hw));
        var details = await b.Get<ICustomerService>().DetailsAsync(customerId);
        Assert.Equal("Ada", details.Value.Customer.DisplayName);
        // The restored customer's firmware link points at that same variant.
        Assert.Equal(variantId, Assert.Single(details.Value.Firmware).Firmware.Variant.VariantId);
        // The restored payload is the file's own bytes.
        Assert.True((await b.Get<IFirmwareService>().ExportAsync(variantId, At("restored.bin"))).Succeeded);
        Assert.Equal(Firmware(11), await File.ReadAllBytesAsync(At("restored.bin")));
        Assert.Equal(await File.ReadAllBytesAsync(At("project.txt")), await b.SingleProjectAsync(At("project-copy.txt")));
    }

    [Fact]
    public async Task A_short_password_a_taken_destination_and_the_wrong_password_are_refused()
    {
        // The customer gives the backup something to hold.
        await a.SaveCustomerAsync(new CustomerEdit(null, "Ada"));
        // A password that is too short throws SyncPackageException and leaves no file behind.
        await Assert.ThrowsAsync<SyncPackageException>(() => a.Backup.CreateAsync(At("short.lfvbak"), "short"));
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "files")));

        await a.Backup.CreateAsync(At("backup.lfvbak"), Password);
        var taken = await Assert.ThrowsAsync<OperationFailure>(() => a.Backup.CreateAsync(At("backup.lfvbak"), Password));
        // For a backup, an existing destination gives LocationUnavailable, where a database export
        // gives DestinationExists.
        Assert.Equal(ErrorCode.LocationUnavailable, taken.Code);

        await Assert.ThrowsAsync<SyncPackageException>(() => b.Backup.PreviewAsync(At("backup.lfvbak"), "wrong horse battery"));
        // The wrong password fails for the import as it does for the preview.
        await Assert.ThrowsAsync<SyncPackageException>(() => b.Backup.ImportAsync(At("backup.lfvbak"), "wrong horse battery", new Dictionary<string, BackupConflictChoice>()));
        // Nothing from the backup reached b.
        Assert.Empty((await b.DatasetAsync()).Customers);
    }

    /// <summary>
    /// Both libraries change one customer after the first restore: the name on both sides, and the
    /// second library clears the phone the first one keeps.
    /// </summary>
    [Theory]
    [InlineData(null, false, "Local", "")]
    [InlineData(BackupConflictChoice.KeepLocal, true, "Local", "")]
    [InlineData(BackupConflictChoice.UseIncoming, true, "Incoming", "123")]
    [InlineData(BackupConflictChoice.Merge, true, "Local", "123")]
    public async Task Where_both_sides_changed_a_customer_the_conflict_choice_decides(BackupConflictChoice? choice, bool applied, string name, string phone)
    {
        // Trace: a saves Ada with phone 123 and backs up, and b restores her. Then a renames her
        // Incoming and keeps 123, while b renames her Local and clears the phone.
        var id = await a.SaveCustomerAsync(new CustomerEdit(null, "Ada", "123"));
        await a.Backup.CreateAsync(At("first.lfvbak"), Password);
        Assert.True((await b.Backup.ImportAsync(At("first.lfvbak"), Password, new Dictionary<string, BackupConflictChoice>())).Applied);
        await a.SaveCustomerAsync(new CustomerEdit(id, "Incoming", "123"));
        await b.SaveCustomerAsync(new CustomerEdit(id, "Local", ""));
        await a.Backup.CreateAsync(At("second.lfvbak"), Password);

        var preview = await b.Backup.PreviewAsync(At("second.lfvbak"), Password);
        // The second backup meets exactly one conflict, on that customer.
        Assert.Equal(id, Assert.Single(preview.Conflicts).EntityId);
        // The choice is keyed by the entity type, Customer. No choice gives an empty map.
        var resolutions = choice is { } c ? new Dictionary<string, BackupConflictChoice> { ["Customer"] = c } : new();
        var result = await b.Backup.ImportAsync(At("second.lfvbak"), Password, resolutions);

        // With no choice, the import is not applied and b keeps Local with an empty phone.
        // KeepLocal applies and keeps the same values, and UseIncoming takes Incoming and 123.
        // Merge keeps the local name but takes the phone 123 from the backup.
        Assert.Equal(applied, result.Applied);
        var customer = (await b.Get<ICustomerService>().DetailsAsync(id)).Value.Customer;
        Assert.Equal((name, phone), (customer.DisplayName, customer.Phone));
    }

    /// <summary>
    /// Both libraries hold the same file under their own variant; the backup of the first meets the
    /// second one's copy as an exact duplicate. The first also holds a project source related to
    /// that file and a Modified generated from it, whose rows follow the duplicate to the variant kept.
    /// </summary>
    [Theory]
    [InlineData(BackupDuplicateChoice.Merge)]
    [InlineData(BackupDuplicateChoice.Skip)]
    [InlineData(BackupDuplicateChoice.SeparateLogicalRecord)]
    [InlineData(BackupDuplicateChoice.RestoreRetired)]
    public async Task An_exact_duplicate_follows_its_choice(BackupDuplicateChoice choice)
    {
        await File.WriteAllBytesAsync(At("firmware.bin"), Firmware(13));
        // Both libraries import the same bytes under different labels and Hw, so the hashes match
        // and the backup meets b's copy as an exact duplicate.
        var incomingId = await a.ImportAsync(At("firmware.bin"), "from a", new UserMetadata(Hw: "A"));
        var localId = await b.ImportAsync(At("firmware.bin"), "from b", new UserMetadata(Hw: "B"));
        // The Original solution carries the same 4096 bytes as the imported file, which gives the
        // single source-firmware relation checked below. Stage 1 carries Firmware(14).
        var project = Encoding.UTF8.GetBytes("DORSANOR-PROJECT-V1\nkind=ProjectSource\nsolution=Original|Original|4096\n")
            .Concat(Firmware(13)).Concat(Encoding.UTF8.GetBytes("\nsolution=Stage 1|Stage 1|4096\n")).Concat(Firmware(14)).ToArray();
        var saved = await a.SaveProjectAsync(At("project.txt"), project);
        // Generates a Modified from Stage 1 on the incoming variant, which gives a the lineage row
        // checked below.
        var generated = await a.Get<IProjectSourceService>().GenerateAsync(new SourceGenerationRequest(saved.Artifact.SourceArtifactId,
            saved.Solutions.Single(x => x.SemanticLabel == "Stage 1").SolutionId, incomingId, false));
        Assert.True(generated.Succeeded, generated.Error.ToString());
        await a.Backup.CreateAsync(At("backup.lfvbak"), Password);

        var duplicate = Assert.Single((await b.Backup.PreviewAsync(At("backup.lfvbak"), Password)).DuplicateItems);
        // The incoming variant is paired with b's own copy.
        Assert.Equal((incomingId, localId), (duplicate.IncomingVariantId, duplicate.ExistingVariantId));
        // The duplicate decision is keyed by the incoming variant id.
        var result = await b.Backup.ImportAsync(At("backup.lfvbak"), Password, new BackupImportSelections(
            new Dictionary<string, BackupConflictChoice>(), new Dictionary<Guid, BackupDuplicateDecision> { [incomingId] = new(choice) }));
        Assert.True(result.Applied);

        var dataset = await b.DatasetAsync();
        // The relation and the lineage row end on b's variant, except under RestoreRetired, where
        // they follow the incoming one.
        var kept = choice == BackupDuplicateChoice.RestoreRetired ? incomingId : localId;
        Assert.Equal(kept, Assert.Single(dataset.SourceFirmwareRelations).FirmwareVariantId);
        Assert.Equal(kept, Assert.Single(dataset.GeneratedSolutionLineage).TargetVariantId);
        // The generated output is left out, so only the copies of the imported file are compared.
        // Archived variants are collected separately.
        var active = dataset.Variants.Where(x => x.ArchivedAt is null && x.VariantId != generated.Value.OutputVariantId).ToArray();
        var archived = dataset.Variants.Where(x => x.ArchivedAt is not null).Select(x => x.VariantId).ToArray();
        // b's variant sorts first, so labels reads local before incoming.
        var labels = active.OrderBy(x => x.VariantId == localId ? 0 : 1).Select(x => x.Label).ToArray();
        var counts = result.Counts!;
        switch (choice)
        {
            case BackupDuplicateChoice.Merge:
                // The local variant stays, with the incoming details.
                Assert.Equal(localId, Assert.Single(active).VariantId);
                Assert.Equal(new[] { "from a" }, labels);
                // Hw A is the incoming value, which replaces b's B.
                Assert.Equal("A", dataset.Firmware.Single(x => x.FirmwareId == active[0].FirmwareId).UserMetadata.Hw);
                Assert.Equal(1, counts.FirmwareMergedOrUpdated);
                break;
            case BackupDuplicateChoice.Skip:
                Assert.Equal(new[] { "from b" }, labels);
                Assert.Empty(archived);
                // Skip leaves b's variant as it was, archives nothing and counts one skipped.
                Assert.Equal(1, counts.FirmwareSkipped);
                break;
            case BackupDuplicateChoice.SeparateLogicalRecord:
                // A new record beside the local one, marked as its duplicate.
                Assert.Equal(new[] { "from b", "from a" }, labels);
                var separate = active.Single(x => x.VariantId != localId).VariantId;
                // The separate record gets a new variant id, not the incoming one.
                Assert.NotEqual(incomingId, separate);
                Assert.Contains(dataset.Relationships, x => x.FromVariantId == separate && x.ToVariantId == localId && x.Kind == RelationshipKind.Duplicate);
                Assert.Equal(1, counts.SeparateLogicalRecordsCreated);
                break;
            case BackupDuplicateChoice.RestoreRetired:
                Assert.Equal(new[] { "from b" }, labels);
                // The incoming variant comes back archived, while b's variant stays the only
                // active one.
                Assert.Equal(new[] { incomingId }, archived);
                break;
        }
    }
}
