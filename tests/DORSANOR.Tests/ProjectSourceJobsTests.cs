/*
 * Drives the project-source service and the solution composer through a real service provider,
 * with files kept under a temporary root for each test. InitializeAsync composes the library, and
 * a test may compose it again through ComposeAsync, which throws away the previous provider but
 * keeps the same library folder, so stored data survives. The payloads come from fixed seeds and
 * byte flips, so every run sees the same bytes. Project wraps them in the reader's text format.
 * Write, AnalysisAsync, ImportAsync, SaveAsync, EntryAsync and BytesAsync chain writing,
 * analysing, storing and exporting, so tests can compare exact bytes. Ok unwraps each outcome and
 * fails with its error code.
 */
using System.Text;
using DORSANOR.Application;
using DORSANOR.Domain;
using DORSANOR.Infrastructure;
using DORSANOR.Stubs.ProjectReader;
using DORSANOR.Sync;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Xunit;

namespace DORSANOR.Tests;

/// <summary>
/// The project-source service and the solution composer as the caller runs them: the composed
/// library with the stand-in project-file reader, behind the licence gate (its registration taken
/// out), on files each test writes under its own temporary root.
/// </summary>
public sealed class ProjectSourceJobsTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own root, and the library,
    /// inputs and exports all live beneath it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("dorsanor-sources-").FullName;
    /// <summary>
    /// Stays null until InitializeAsync runs ComposeAsync; the Sources and Composer properties must
    /// not be read before then.
    /// </summary>
    private ServiceProvider provider = null!;
    /// <summary>
    /// One counter serves both Write and BytesAsync, so generated input names (file1.bin,
    /// file2.bin…) and export names (export3.bin…) never repeat within a test.
    /// </summary>
    private int files;

    // The Original every project carries, and its Stage 1 (three bytes changed).
    private static readonly byte[] Baseline = Random(64 * 1024, 11);
    /// <summary>
    /// All three positions lie inside the 65536-byte buffer; the composer tests rely on them not
    /// touching positions 20000 and 20001.
    /// </summary>
    private static readonly byte[] Stage1 = Modify(Baseline, 40000, 40001, 48000);
    // Stage 1 with Pops on top (two other bytes changed).
    private static readonly byte[] Combined = Modify(Stage1, 20000, 20001);

    /// <summary>
    /// The default composition is ungated and uses the registered analyzer; tests needing another
    /// setup call ComposeAsync again.
    /// </summary>
    public Task InitializeAsync() => ComposeAsync();

    /// <summary>
    /// Composes the library over the test's root, behind the gate unless gated (then with no server
    /// to lease from), optionally with another project analyzer.
    /// </summary>
    private async Task ComposeAsync(ISourceArtifactAnalyzer? analyzer = null, bool gated = false)
    {
        // The earlier provider is disposed before it is replaced; on the first call the field is
        // still null, so nothing is disposed.
        if (provider is not null) await provider.DisposeAsync();
        // The library folder is always root/library, so a recomposed provider reads what the
        // earlier one stored, which the analyzer-upgrade test depends on.
        provider = await TestSupport.LibraryAsync(Path.Combine(root, "library"), gated, services =>
        {
            // Gated compositions replace the server configuration registration, so no lease is
            // available and the gated test expects ConnectionRequired from both services.
            if (gated) services.Replace(ServiceDescriptor.Singleton(new DorsanorServerConfiguration(null, "")));
            // The instance's static type is ISourceArtifactAnalyzer, so Replace swaps the existing
            // registration of that service type rather than adding a second one.
            if (analyzer is not null) services.Replace(ServiceDescriptor.Singleton(analyzer));
        });
    }

    /// <summary>The stand-in reader under a newer analyzer version.</summary>
    private sealed class NewerReader : ISourceArtifactAnalyzer
    {
        /// <summary>
        /// All reading is delegated to the usual reader, so Format and parsing stay the same and
        /// only the reported version differs.
        /// </summary>
        private readonly ProjectTextReader reader = new();
        public string Format => reader.Format;
        public string AnalyzerVersion => "2";
        /// <summary>
        /// The result is a record, and the with-expression copies it with AnalyzerVersion set to
        /// "2", so stored evidence and artifacts can be checked for the new stamp.
        /// </summary>
        public async Task<SourceArtifactAnalysis> AnalyzeAsync(Stream input, string filename, FileAnalysis file, CancellationToken ct = default)
            => await reader.AnalyzeAsync(input, filename, file, ct) with { AnalyzerVersion = AnalyzerVersion };
    }

    /// <summary>
    /// The provider is disposed before the root is deleted, so nothing it holds keeps files under
    /// the root open.
    /// </summary>
    public async Task DisposeAsync()
    {
        await provider.DisposeAsync();
        await TestSupport.DeleteRootAsync(root);
    }

    /// <summary>
    /// Resolved on each access from the current provider, so after ComposeAsync these point at the
    /// new composition rather than a stale one.
    /// </summary>
    private IProjectSourceService Sources => provider.GetRequiredService<IProjectSourceService>();
    private ISolutionComposer Composer => provider.GetRequiredService<ISolutionComposer>();

    /// <summary>
    /// The error code becomes the assertion message, so a failed step reports why; on success the
    /// outcome's value is returned for chaining.
    /// </summary>
    private static T Ok<T>(Outcome<T> outcome)
    {
        Assert.True(outcome.Succeeded, outcome.Error.ToString());
        return outcome.Value;
    }

    /// <summary>
    /// Same length and seed always yield the same bytes; different seeds give unrelated content
    /// used as non-matching files and headers.
    /// </summary>
    private static byte[] Random(int length, int seed) { var bytes = new byte[length]; new Random(seed).NextBytes(bytes); return bytes; }

    /// <summary>
    /// ToArray copies the input, so the shared static buffers are never changed. XOR with the
    /// nonzero 0x5A always alters each listed byte, though a position listed twice would be
    /// restored.
    /// </summary>
    private static byte[] Modify(byte[] bytes, params int[] positions)
    {
        var result = bytes.ToArray();
        foreach (var position in positions) result[position] ^= 0x5A;
        return result;
    }

    /// <summary>A file in the stand-in reader's format, with the given solutions.</summary>
    private static byte[] Project(string kind, params (string Label, byte[] Payload)[] solutions)
    {
        var file = new MemoryStream();
        // Each line ends with a bare "\n", and the text is encoded as UTF-8.
        void Line(string text) => file.Write(Encoding.UTF8.GetBytes(text + "\n"));
        foreach (var line in new[] { ProjectTextReader.Header, "kind=" + kind, "EcuFamily=EDC17C46", "Hw=0281017000", "VehicleMake=Skoda" }) Line(line);
        foreach (var (label, payload) in solutions)
        {
            // The declared length must match the payload that follows; the malformed case below
            // breaks exactly this by declaring 999 bytes and supplying six.
            Line($"solution={label}|{label}|{payload.Length}");
            file.Write(payload);
            // The empty line adds only the newline that ends the binary payload before the next
            // solution line.
            Line("");
        }
        return file.ToArray();
    }

    /// <summary>
    /// Rebuilt on every access, so each use gives equal but separate arrays, and comparisons with
    /// it are by content.
    /// </summary>
    private static byte[] StandardProject => Project("ProjectSource", ("Original", Baseline), ("Stage 1", Stage1));

    /// <summary>
    /// Without a name the counter makes a fresh file; a given name such as tune.prj is overwritten
    /// when reused within a test.
    /// </summary>
    private string Write(byte[] bytes, string name = "")
    {
        var path = Path.Combine(root, name.Length > 0 ? name : $"file{++files}.bin");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// The stream is closed before returning, so a later File.WriteAllBytes on the same path, as in
    /// the changed-input tests, can proceed.
    /// </summary>
    private async Task<FileAnalysis> AnalysisAsync(string path)
    {
        await using var input = File.OpenRead(path);
        return await provider.GetRequiredService<IFileAnalyzer>().AnalyzeAsync(input);
    }

    /// <summary>
    /// A parent makes the import a Modified child; the label falls back to "original";
    /// ModificationNames splits on " + ", so "Stage 1 + Pops" gives two names and an empty
    /// modification gives none.
    /// </summary>
    private async Task<Guid> ImportAsync(byte[] bytes, string modification = "", Guid? parent = null, IReadOnlyList<FirmwareFileImport>? additional = null)
    {
        var path = Write(bytes);
        var state = parent is null ? FirmwareState.Original : FirmwareState.Modified;
        return Ok(await provider.GetRequiredService<IFirmwareService>().ImportAsync(new ImportRequest(path, await AnalysisAsync(path),
            new UserMetadata(), state, modification.Length > 0 ? modification : "original", modification, "test", DateTimeOffset.UtcNow, "", parent)
            { AdditionalFiles = additional ?? Array.Empty<FirmwareFileImport>(), ModificationNames = modification.Split(" + ", StringSplitOptions.RemoveEmptyEntries) })).VariantId;
    }

    /// <summary>
    /// Each save writes the project under its name and analyses it just before saving, so the
    /// analysis always matches the file; the metadata is the same fixed set every time.
    /// </summary>
    private async Task<SourceArtifactDetail> SaveAsync(byte[] project, string name = "tune.prj")
    {
        var path = Write(project, name);
        return Ok(await Sources.SaveAsync(new SourceArtifactSaveRequest(path, await AnalysisAsync(path),
            new SourceArtifactMetadata("EDC17C46", "0281017000", "1037512345"), "workshop", DateTimeOffset.UtcNow)));
    }

    /// <summary>
    /// Assert.Single with a predicate fails unless exactly one library entry carries the variant
    /// id.
    /// </summary>
    private async Task<LibraryEntry> EntryAsync(Guid variantId)
        => Assert.Single((await provider.GetRequiredService<IFirmwareService>().LibraryAsync()).Value, x => x.Variant.VariantId == variantId);

    /// <summary>
    /// A fresh numbered destination is used every time, because export refuses a path that already
    /// exists.
    /// </summary>
    private async Task<byte[]> BytesAsync(Guid variantId)
    {
        var destination = Path.Combine(root, $"export{++files}.bin");
        Ok(await provider.GetRequiredService<IFirmwareService>().ExportAsync(variantId, destination));
        return await File.ReadAllBytesAsync(destination);
    }

    [Fact]
    public async Task With_the_gate_in_force_and_no_lease_both_services_refuse()
    {
        // Recomposes gated with no reachable server before either service is called.
        await ComposeAsync(gated: true);

        Assert.Equal(ErrorCode.ConnectionRequired, (await Sources.AnalyzeAsync(Write(StandardProject))).Error);
        // A random id still yields ConnectionRequired rather than a not-found error, so the gate
        // is checked before the variant is looked up.
        Assert.Equal(ErrorCode.ConnectionRequired, (await Composer.AvailabilityAsync(Guid.NewGuid())).Error);
    }

    // ---- IProjectSourceService: one test per job ----

    [Fact]
    public async Task Analyze_reads_a_project_file_without_storing_it()
    {
        // The file is analysed in place; the empty list afterwards shows that analysis stores
        // nothing.
        var analysis = Ok(await Sources.AnalyzeAsync(Write(StandardProject, "tune.prj")));

        Assert.Equal(ArtifactContentClass.ProjectSource, analysis.Classification.ContentClass);
        Assert.Equal("EDC17C46", analysis.Metadata.EcuFamily);
        // The solutions come back in the order they appear in the file.
        Assert.Equal(new[] { "Original", "Stage 1" }, analysis.Solutions.Select(x => x.SemanticLabel));
        Assert.Null(analysis.Existing);
        Assert.Empty((await Sources.ListAsync()).Value);
    }

    /// <summary>A file without the header, one with an unknown kind, and one that breaks the format.</summary>
    [Theory]
    [InlineData("plain", null)]
    [InlineData("unknown", "UnknownSourceKind")]
    [InlineData("malformed", "UnsupportedOrMalformedSource")]
    public async Task Analyze_reports_unsupported_unknown_and_malformed_files(string file, string? diagnostic)
    {
        // The plain case has no header and expects no diagnostic; the unknown case has a kind the
        // reader does not recognise; the malformed case declares 999 payload bytes but supplies
        // only "short\n".
        var bytes = file switch
        {
            "plain" => Baseline,
            "unknown" => Encoding.UTF8.GetBytes(ProjectTextReader.Header + "\nkind=Spreadsheet\n"),
            _ => Encoding.UTF8.GetBytes(ProjectTextReader.Header + "\nkind=ProjectSource\nsolution=Original|Original|999\nshort\n")
        };
        var path = Write(bytes);
        // All three analyses still succeed; the problem is reported through the diagnostic, not as
        // an error.
        var analysis = Ok(await Sources.AnalyzeAsync(path));

        Assert.Equal(diagnostic, analysis?.Diagnostic);
        if (diagnostic is not null) Assert.Equal(ArtifactContentClass.UnknownArtifact, analysis!.Classification.ContentClass);
        // None of them can be saved.
        var save = await Sources.SaveAsync(new SourceArtifactSaveRequest(path, await AnalysisAsync(path), new SourceArtifactMetadata(), "x", DateTimeOffset.UtcNow));
        Assert.Equal(ErrorCode.InvalidInput, save.Error);
    }

    [Fact]
    public async Task Save_stores_the_project_with_its_solutions_and_evidence_and_list_shows_it()
    {
        // A file changed since the caller's analysis is refused.
        var changed = Write(StandardProject);
        // The analysis is taken before the rewrite, so it describes the two-solution file.
        var expected = await AnalysisAsync(changed);
        // After this rewrite, with only the Original solution, the file no longer matches the
        // caller's analysis.
        File.WriteAllBytes(changed, Project("ProjectSource", ("Original", Baseline)));
        Assert.Equal(ErrorCode.ChangedInput, (await Sources.SaveAsync(new SourceArtifactSaveRequest(changed, expected, new SourceArtifactMetadata(), "x", DateTimeOffset.UtcNow))).Error);

        var saved = await SaveAsync(StandardProject);

        Assert.Equal(SourceArtifactKind.ProjectSource, saved.Artifact.Kind);
        Assert.Equal(2, saved.Solutions.Count);
        Assert.Contains(saved.Evidence, x => x.Field == "VehicleMake" && x.Value == "Skoda");
        // ProjectVersion evidence is tied to a specific solution, here the second one, Stage 1.
        Assert.Contains(saved.Evidence, x => x.Field == "ProjectVersion" && x.SolutionId == saved.Solutions[1].SolutionId);
        var listed = Assert.Single((await Sources.ListAsync()).Value);
        Assert.Equal(saved.Artifact.SourceArtifactId, listed.Artifact.SourceArtifactId);
        // Analysing the same file again finds the stored record; saving it again keeps that record.
        Assert.Equal(saved.Artifact.SourceArtifactId, (await Sources.AnalyzeAsync(Path.Combine(root, "tune.prj"))).Value.Existing?.Artifact.SourceArtifactId);
        // The same bytes saved under another file name return the same provenance, and the list
        // stays at one entry, so records are keyed by content and not by file name.
        Assert.Equal(saved.Provenance.ProvenanceId, (await SaveAsync(StandardProject, "again.prj")).Provenance.ProvenanceId);
        Assert.Single((await Sources.ListAsync()).Value);
    }

    /// <summary>
    /// The project is stored but relating it fails (an Original's payload is gone from the vault):
    /// the save reports the failure and the stored project keeps its payload.
    /// </summary>
    [Fact]
    public async Task A_save_whose_relation_refresh_fails_keeps_the_stored_payload()
    {
        // An unrelated Original is imported so that relating the new project must read its
        // payload.
        var original = await EntryAsync(await ImportAsync(Random(64 * 1024, 15)));
        // Exactly one vault file is named after the binary's storage key; deleting it makes that
        // payload unreadable.
        File.Delete(Assert.Single(Directory.GetFiles(root, original.Binary.StorageKey + ".lfvo", SearchOption.AllDirectories)));
        var path = Write(StandardProject, "tune.prj");

        // Saving now fails at the relating step, after the project itself has been stored.
        Assert.False((await Sources.SaveAsync(new SourceArtifactSaveRequest(path, await AnalysisAsync(path),
            new SourceArtifactMetadata("EDC17C46", "0281017000", "1037512345"), "workshop", DateTimeOffset.UtcNow))).Succeeded);
        // The project is still listed despite the failed save, and exporting it succeeds, so its
        // payload was kept.
        var stored = Assert.Single(Ok(await Sources.ListAsync()));
        Ok(await Sources.ExportAsync(stored.Artifact.SourceArtifactId, Path.Combine(root, "stored.prj")));
    }

    [Fact]
    public async Task Export_writes_the_stored_project_file()
    {
        var saved = await SaveAsync(StandardProject);
        var destination = Path.Combine(root, "out.prj");

        // Export returns true, and the written bytes equal the original project file exactly.
        Assert.True(Ok(await Sources.ExportAsync(saved.Artifact.SourceArtifactId, destination)));
        Assert.Equal(StandardProject, await File.ReadAllBytesAsync(destination));
        // An existing destination is not overwritten.
        Assert.Equal(ErrorCode.DestinationExists, (await Sources.ExportAsync(saved.Artifact.SourceArtifactId, destination)).Error);
    }

    [Fact]
    public async Task UpdateMetadata_edits_against_the_expected_value_and_refuses_a_stale_one()
    {
        var saved = await SaveAsync(StandardProject);
        var id = saved.Artifact.SourceArtifactId;
        // The spaces around the engine value are there to check trimming on save.
        var edited = saved.Artifact.Metadata with { Engine = " 2.0 TDI ", Project = "Fleet" };

        // The unedited metadata is passed as the expected current value; the update is applied
        // only while the stored metadata still equals it.
        var update = Ok(await Sources.UpdateMetadataAsync(id, saved.Artifact.Metadata, edited));
        Assert.Equal("2.0 TDI", update.Artifact.Metadata.Engine);
        Assert.Contains(update.Evidence, x => x.Field == "Project" && x.Value == "Fleet" && x.Origin == EvidenceOrigin.UserAssertion);
        // The first expected value is stale now.
        Assert.Equal(ErrorCode.ChangedInput, (await Sources.UpdateMetadataAsync(id, saved.Artifact.Metadata, edited with { Engine = "x" })).Error);
        // The refused call left the earlier edit in place.
        Assert.Equal("2.0 TDI", (await Sources.ListAsync()).Value.Single().Artifact.Metadata.Engine);
    }

    [Fact]
    public async Task Delete_archives_the_project_and_a_second_delete_finds_nothing()
    {
        var saved = await SaveAsync(StandardProject);

        // The first delete reports true, and the project drops out of the list.
        Assert.True(Ok(await Sources.DeleteAsync(saved.Artifact.SourceArtifactId)));
        Assert.Empty((await Sources.ListAsync()).Value);
        // The second delete succeeds but reports false, because nothing is left to archive.
        Assert.False((await Sources.DeleteAsync(saved.Artifact.SourceArtifactId)).Value);
        // Once archived, the project can be neither exported nor edited; the edit is refused as
        // ChangedInput.
        Assert.False((await Sources.ExportAsync(saved.Artifact.SourceArtifactId, Path.Combine(root, "deleted.prj"))).Succeeded);
        Assert.Equal(ErrorCode.ChangedInput, (await Sources.UpdateMetadataAsync(saved.Artifact.SourceArtifactId, saved.Artifact.Metadata, new SourceArtifactMetadata("x"))).Error);
        // Saved again, it comes back with its payload.
        Assert.Equal(saved.Artifact.SourceArtifactId, (await SaveAsync(StandardProject, "again.prj")).Artifact.SourceArtifactId);
        Assert.True((await Sources.ExportAsync(saved.Artifact.SourceArtifactId, Path.Combine(root, "restored.prj"))).Succeeded);
    }

    [Fact]
    public async Task Sync_selection_and_recipients_are_stored_on_the_project()
    {
        var id = (await SaveAsync(StandardProject)).Artifact.SourceArtifactId;

        Assert.True((await Sources.SetSyncEnabledAsync(id, true)).Succeeded);
        Assert.True((await Sources.ListAsync()).Value.Single().Artifact.SyncEnabled);
        // Without an owner the recipients are stored and the owner is left for a later call.
        Assert.True((await Sources.SetSyncRecipientsAsync(id, new[] { "a" }, null!)).Succeeded);
        Assert.Null((await Sources.ListAsync()).Value.Single().Artifact.SyncOwnerDeviceId);
        // The stored list ends up as a, b: the leading space is trimmed, the blank entry and the
        // repeated b are dropped, and the order is not the order of first appearance.
        Assert.True((await Sources.SetSyncRecipientsAsync(id, new[] { " b", "a", "b", "" }, "owner")).Succeeded);
        var artifact = (await Sources.ListAsync()).Value.Single().Artifact;
        Assert.Equal(new[] { "a", "b" }, artifact.SyncRecipientDeviceIds);
        Assert.Equal("owner", artifact.SyncOwnerDeviceId);
        // No recipients left turns sync off; an unknown project is reported.
        Assert.True((await Sources.SetSyncRecipientsAsync(id, Array.Empty<string>(), "owner")).Succeeded);
        Assert.False((await Sources.ListAsync()).Value.Single().Artifact.SyncEnabled);
        // A random id is reported as SourceArtifactNotFound.
        Assert.Equal(ErrorCode.SourceArtifactNotFound, (await Sources.SetSyncEnabledAsync(Guid.NewGuid(), true)).Error);
    }

    /// <summary>
    /// The Original imported as is matches the project's baseline exactly (Verified); the same
    /// content behind a header matches it by structure only (Experimental).
    /// </summary>
    [Theory]
    [InlineData(false, SourceEvidenceStatus.Exact, SourceGenerationReadiness.Verified)]
    [InlineData(true, SourceEvidenceStatus.Structural, SourceGenerationReadiness.Experimental)]
    public async Task Candidates_of_an_imported_Original_rank_the_projects_solutions(bool shifted, SourceEvidenceStatus status, SourceGenerationReadiness readiness)
    {
        var saved = await SaveAsync(StandardProject);
        // In the shifted case, 5000 unrelated bytes come before the baseline, so the content
        // matches only by structure and every offset moves by 5000.
        var original = await ImportAsync(shifted ? Random(5000, 12).Concat(Baseline).ToArray() : Baseline);

        // Only Stage 1 is offered; the Original solution, which matches the target itself, is not
        // a candidate.
        var candidates = Ok(await Sources.CandidatesAsync(original));
        var candidate = Assert.Single(candidates);
        Assert.Equal("Stage 1", candidate.Solution.SemanticLabel);
        Assert.Equal(status, candidate.Relation.Status);
        Assert.Equal(readiness, candidate.Readiness);
        // Uncertainty text is present only for the structural match.
        Assert.Equal(shifted, candidate.Uncertainty.Length > 0);
        // Working out the candidates also stored the relation on the project, with the same
        // status.
        Assert.Equal(status, Assert.Single((await Sources.ListAsync()).Value.Single().Relations).Status);
    }

    /// <summary>
    /// Under a newer analyzer, candidates first re-analyse the stored project: the version is
    /// stamped anew and the user's metadata edit survives.
    /// </summary>
    [Fact]
    public async Task Candidates_bring_a_project_up_to_the_current_analyzer()
    {
        var saved = await SaveAsync(StandardProject);
        // The user's hardware edit is made under the current analyzer, before the upgrade.
        Assert.True((await Sources.UpdateMetadataAsync(saved.Artifact.SourceArtifactId, saved.Artifact.Metadata, saved.Artifact.Metadata with { Hw = "user" })).Succeeded);
        var original = await ImportAsync(Baseline);
        // Recomposing reuses the same library folder, so the saved project and the imported
        // Original are still there under the newer reader.
        await ComposeAsync(new NewerReader());

        Assert.Single((await Sources.CandidatesAsync(original)).Value);
        var current = (await Sources.ListAsync()).Value.Single();
        // The version is stamped "2", the user's hardware value survives the re-analysis, and the
        // fields the user did not edit are read again from the file.
        Assert.Equal(("2", "user", "EDC17C46"), (current.Artifact.AnalyzerVersion, current.Artifact.Metadata.Hw, current.Artifact.Metadata.EcuFamily));
        Assert.Contains(current.Evidence, x => x.Field == "ProjectVersion" && x.AnalyzerVersion == "2");
    }

    [Fact]
    public async Task Refresh_for_a_firmware_relates_the_stored_projects_to_an_Original_imported_later()
    {
        var saved = await SaveAsync(StandardProject);
        // No Original existed at save time, so the project starts with no relations.
        Assert.Empty(saved.Relations);
        var original = await ImportAsync(Baseline);

        // Refreshing for the new Original relates every stored project to it; here the baseline
        // matches exactly.
        Ok(await Sources.RefreshForFirmwareAsync(original));
        var relation = Assert.Single((await Sources.ListAsync()).Value.Single().Relations);
        Assert.Equal((original, SourceEvidenceStatus.Exact), (relation.FirmwareVariantId, relation.Status));
        // An unknown firmware id is refused as InvalidInput.
        Assert.Equal(ErrorCode.InvalidInput, (await Sources.RefreshForFirmwareAsync(Guid.NewGuid())).Error);
    }

    [Fact]
    public async Task Generate_onto_an_Original_creates_the_modified_variant_with_its_lineage()
    {
        var saved = await SaveAsync(StandardProject);
        var original = await ImportAsync(Baseline);
        var stage = saved.Solutions.Single(x => x.SemanticLabel == "Stage 1");

        // The last argument is the acknowledgement; false is enough because an exact match on the
        // Original makes the solution Verified.
        var generated = Ok(await Sources.GenerateAsync(new SourceGenerationRequest(saved.Artifact.SourceArtifactId, stage.SolutionId, original, false)));
        Assert.Equal(SourceGenerationReadiness.Verified, generated.Readiness);
        var entry = await EntryAsync(generated.OutputVariantId);
        // The output is a Modified child of the targeted Original, named after the solution label.
        Assert.Equal((FirmwareState.Modified, original, "Stage 1"), (entry.Variant.State, entry.ParentOriginalId, entry.ModificationName));
        Assert.Equal(Stage1, await BytesAsync(entry.Variant.VariantId));
        // The backup export holds exactly one lineage record, linking the output, the target, the
        // project and the solution.
        var lineage = Assert.Single((await provider.GetRequiredService<ISyncDatasetStore>().ExportBackupAsync()).GeneratedSolutionLineage);
        Assert.Equal((generated.OutputVariantId, original, saved.Artifact.SourceArtifactId, stage.SolutionId, SourceGenerationReadiness.Verified),
            (lineage.OutputVariantId, lineage.TargetVariantId, lineage.SourceArtifactId, lineage.SourceSolutionId, lineage.Readiness));
    }

    [Fact]
    public async Task Generate_onto_a_target_file_of_an_Original_patches_that_file()
    {
        var saved = await SaveAsync(StandardProject);
        // The main image is unrelated random content; the project's baseline sits only inside the
        // extra file, behind a 5000-byte header.
        var header = Random(5000, 13);
        var bundled = header.Concat(Baseline).ToArray();
        var bundlePath = Write(bundled);
        var original = await ImportAsync(Random(32 * 1024, 14), additional: new[] { new FirmwareFileImport(bundlePath, await AnalysisAsync(bundlePath), "Flash") });
        var stage = saved.Solutions.Single(x => x.SemanticLabel == "Stage 1");
        // The target is chosen by the extra file's hash, so generation patches that file rather
        // than the main image.
        var target = (await AnalysisAsync(bundlePath)).Sha256;

        // True acknowledges that the structural match makes the solution only Experimental, which
        // generation requires.
        var request = new SourceGenerationRequest(saved.Artifact.SourceArtifactId, stage.SolutionId, original, true) { TargetSha256 = target };
        var generated = Ok(await Sources.GenerateAsync(request));
        Assert.Equal(SourceGenerationReadiness.Experimental, generated.Readiness);
        // The header is kept and Stage 1's changes land 5000 bytes further in, at 45000, 45001 and
        // 53000.
        Assert.Equal(header.Concat(Stage1).ToArray(), await BytesAsync(generated.OutputVariantId));
        Assert.Equal(original, (await EntryAsync(generated.OutputVariantId)).ParentOriginalId);
    }

    /// <summary>
    /// An Original whose bundle holds a copy of its main image: that image as the target is its
    /// own baseline, and a stage is generated onto it.
    /// </summary>
    [Fact]
    public async Task A_target_identical_to_two_files_of_the_Original_is_its_own_baseline()
    {
        var saved = await SaveAsync(StandardProject);
        // The extra file is a byte copy of the baseline, so its hash is the same as the main
        // image's hash.
        var copy = Write(Baseline);
        var original = await ImportAsync(Baseline, additional: new[] { new FirmwareFileImport(copy, await AnalysisAsync(copy), "Flash") });
        var target = (await AnalysisAsync(copy)).Sha256;

        // Availability accepts a target hash that two files of the Original share, instead of
        // refusing it as ambiguous.
        Ok(await Composer.AvailabilityAsync(original, target));
        var stage = saved.Solutions.Single(x => x.SemanticLabel == "Stage 1");
        // The acknowledgement flag is set, and the output is exactly Stage 1.
        var generated = Ok(await Sources.GenerateAsync(new SourceGenerationRequest(saved.Artifact.SourceArtifactId, stage.SolutionId, original, true) { TargetSha256 = target }));
        Assert.Equal(Stage1, await BytesAsync(generated.OutputVariantId));
    }

    [Fact]
    public async Task External_file_gets_candidates_and_its_generated_image_is_exported()
    {
        var saved = await SaveAsync(StandardProject);
        var path = Write(Baseline);
        // The caller's analysis is passed on, so the service can refuse the file if it changes
        // before use.
        var expected = await AnalysisAsync(path);

        // An external file is matched against stored projects without being imported; the make
        // comes from the project's evidence.
        var knowledge = Ok(await Sources.CandidatesAsync(path, expected));
        Assert.Equal(SourceEvidenceStatus.Exact, knowledge.MatchStatus);
        Assert.Equal("Skoda", knowledge.IdentifiedMetadata?.Make);
        var candidate = Assert.Single(knowledge.Candidates);
        Assert.Equal(SourceGenerationReadiness.Verified, candidate.Readiness);

        var destination = Path.Combine(root, "stage1.bin");
        // Acknowledgement false is accepted because the exact match is Verified; the image is
        // written to the destination and not added to the library.
        Assert.True(Ok(await Sources.ExportExternalAsync(new ExternalSourceGenerationRequest(saved.Artifact.SourceArtifactId, candidate.Solution.SolutionId, path, expected, false, destination))));
        Assert.Equal(Stage1, await File.ReadAllBytesAsync(destination));
        // Unrelated content has no source.
        var other = Write(Random(64 * 1024, 15));
        // A file no project relates to yields a successful outcome with a null value.
        Assert.Null((await Sources.CandidatesAsync(other, await AnalysisAsync(other))).Value);
    }

    // ---- readiness, acknowledgement and ambiguity ----

    /// <summary>
    /// An external file with the baseline behind a header is only Experimental; one that already is
    /// Stage 1 is identified as that version with nothing left to apply; a file changed since the
    /// caller's analysis is refused.
    /// </summary>
    [Fact]
    public async Task External_generation_follows_the_evidence_and_the_acknowledgement()
    {
        var saved = await SaveAsync(StandardProject);
        var header = Random(5000, 19);
        var path = Write(header.Concat(Baseline).ToArray());
        var expected = await AnalysisAsync(path);

        var candidate = Assert.Single((await Sources.CandidatesAsync(path, expected)).Value.Candidates);
        // The 5000-byte header makes this only a structural match, so the candidate is
        // Experimental.
        Assert.Equal(SourceGenerationReadiness.Experimental, candidate.Readiness);
        ExternalSourceGenerationRequest Request(bool acknowledge, string name) => new(saved.Artifact.SourceArtifactId, candidate.Solution.SolutionId, path, expected, acknowledge, Path.Combine(root, name));
        // Without the acknowledgement an Experimental export is refused, and the next line shows
        // nothing was written.
        Assert.Equal(ErrorCode.InvalidInput, (await Sources.ExportExternalAsync(Request(false, "refused.bin"))).Error);
        Assert.False(File.Exists(Path.Combine(root, "refused.bin")));
        Assert.True((await Sources.ExportExternalAsync(Request(true, "accepted.bin"))).Succeeded);
        // With the acknowledgement the header is kept, and Stage 1's bytes replace the baseline
        // behind it.
        Assert.Equal(header.Concat(Stage1).ToArray(), await File.ReadAllBytesAsync(Path.Combine(root, "accepted.bin")));

        var modified = Write(Stage1);
        var knowledge = (await Sources.CandidatesAsync(modified, await AnalysisAsync(modified))).Value;
        // A file whose content already equals Stage 1 is identified as that solution, and no
        // candidates are offered.
        Assert.Equal("Stage 1", knowledge.ExactVersion?.SemanticLabel);
        Assert.Empty(knowledge.Candidates);

        // Rewriting the file after the caller's analysis makes the stored expectation stale, so
        // candidates are refused.
        File.WriteAllBytes(path, Baseline);
        Assert.Equal(ErrorCode.ChangedInput, (await Sources.CandidatesAsync(path, expected)).Error);
    }

    /// <summary>
    /// Untargeted, the Original solution is Experimental (it needs the acknowledgement) and any
    /// other solution is Blocked.
    /// </summary>
    [Fact]
    public async Task Untargeted_generation_needs_the_acknowledgement_for_the_Original_and_blocks_the_rest()
    {
        var saved = await SaveAsync(StandardProject);
        var originalSolution = saved.Solutions.Single(x => x.SemanticLabel == "Original");
        var stage = saved.Solutions.Single(x => x.SemanticLabel == "Stage 1");
        var id = saved.Artifact.SourceArtifactId;

        // With no target, the Original solution still needs the acknowledgement.
        Assert.Equal(ErrorCode.InvalidInput, (await Sources.GenerateAsync(new(id, originalSolution.SolutionId, null, false))).Error);
        // Stage 1 without a target is Blocked, so even an acknowledged request is refused.
        Assert.Equal(ErrorCode.InvalidInput, (await Sources.GenerateAsync(new(id, stage.SolutionId, null, true))).Error);
        var generated = Ok(await Sources.GenerateAsync(new(id, originalSolution.SolutionId, null, true)));
        Assert.Equal(SourceGenerationReadiness.Experimental, generated.Readiness);
        var entry = await EntryAsync(generated.OutputVariantId);
        // Generating the Original solution without a target produces an Original variant, with a
        // label ending in EXPERIMENTAL and bytes equal to the baseline.
        Assert.Equal(FirmwareState.Original, entry.Variant.State);
        Assert.EndsWith("EXPERIMENTAL", entry.Variant.Label);
        Assert.Equal(Baseline, await BytesAsync(entry.Variant.VariantId));
    }

    [Fact]
    public async Task Structural_target_needs_the_acknowledgement_and_an_unrelated_Original_is_blocked()
    {
        var saved = await SaveAsync(StandardProject);
        var stage = saved.Solutions.Single(x => x.SemanticLabel == "Stage 1").SolutionId;
        // The shifted target relates only by structure; the second Original has content unrelated
        // to the baseline.
        var shifted = await ImportAsync(Random(5000, 16).Concat(Baseline).ToArray());
        var unrelated = await ImportAsync(Random(64 * 1024, 17));
        var id = saved.Artifact.SourceArtifactId;

        // Structural evidence makes the solution Experimental, so the request without
        // acknowledgement is refused.
        Assert.Equal(ErrorCode.InvalidInput, (await Sources.GenerateAsync(new(id, stage, shifted, false))).Error);
        // For an unrelated Original the solution is Blocked, so even acknowledged it is refused,
        // and no candidates are offered.
        Assert.Equal(ErrorCode.InvalidInput, (await Sources.GenerateAsync(new(id, stage, unrelated, true))).Error);
        Assert.Empty((await Sources.CandidatesAsync(unrelated)).Value);
        var generated = Ok(await Sources.GenerateAsync(new(id, stage, shifted, true)));
        Assert.Equal(SourceGenerationReadiness.Experimental, generated.Readiness);
    }

    /// <summary>
    /// The target repeats the part of the content that Stage 1 changes, so the change has no single
    /// place in it: the relation stays Structural, but the solution is neither offered nor generated.
    /// </summary>
    [Fact]
    public async Task An_ambiguous_mapping_is_neither_offered_nor_generated()
    {
        var saved = await SaveAsync(StandardProject);
        var stage = saved.Solutions.Single(x => x.SemanticLabel == "Stage 1").SolutionId;
        // The appended slice Baseline[36000..52000] is 16000 bytes long and holds positions 40000,
        // 40001 and 48000, at offsets 4000, 4001 and 12000, so each changed byte appears twice in
        // the target.
        var ambiguous = await ImportAsync(Random(5000, 18).Concat(Baseline).Concat(Baseline[36000..52000]).ToArray());

        Assert.Empty((await Sources.CandidatesAsync(ambiguous)).Value);
        // The relation is still recorded as Structural even though the mapping is ambiguous.
        Assert.Equal(SourceEvidenceStatus.Structural, (await Sources.ListAsync()).Value.Single().Relations.Single().Status);
        Assert.Equal(ErrorCode.InvalidInput, (await Sources.GenerateAsync(new(saved.Artifact.SourceArtifactId, stage, ambiguous, true))).Error);
    }

    // ---- ISolutionComposer ----

    /// <summary>An Original with a Stage 1 child and a Pops add-on child (separate bytes changed).</summary>
    private async Task<(Guid Original, Guid Stage, Guid Pops)> ComposerLibraryAsync()
    {
        // The library holds one Original and two Modified children of it, which the composer tests
        // select between.
        var original = await ImportAsync(Baseline);
        var stage = await ImportAsync(Stage1, "Stage 1", original);
        // Pops changes only 20000 and 20001, so it never overlaps Stage 1's positions.
        var pops = await ImportAsync(Modify(Baseline, 20000, 20001), "Pops", original);
        return (original, stage, pops);
    }

    [Fact]
    public async Task Availability_offers_base_stages_and_add_ons_of_an_Original()
    {
        var (original, stage, pops) = await ComposerLibraryAsync();
        // Saving the project is what adds Stage 1 to the source candidates alongside the imported
        // children.
        await SaveAsync(StandardProject);

        var availability = Ok(await Composer.AvailabilityAsync(original));
        Assert.Equal(stage, Assert.Single(availability.BaseStages).VariantId);
        Assert.Equal(pops, Assert.Single(availability.AdditionalFunctions).VariantId);
        // Every offered option is tied to a known reference Original.
        Assert.All(availability.BaseStages.Concat(availability.AdditionalFunctions), x => Assert.True(x.ReferenceOriginalKnown));
        Assert.Equal("Stage 1", Assert.Single(availability.SourceCandidates).Solution.SemanticLabel);
    }

    /// <summary>
    /// An add-on known only from a child that carries it on top of Stage 1 is offered with Stage 1
    /// as its difference base, and combines with that stage.
    /// </summary>
    [Fact]
    public async Task An_add_on_from_a_combined_child_is_offered_against_its_base_stage()
    {
        var original = await ImportAsync(Baseline);
        var stage = await ImportAsync(Stage1, "Stage 1", original);
        // The combined child lists both modification names, from splitting on " + ".
        var both = await ImportAsync(Combined, "Stage 1 + Pops", original);

        var pops = Assert.Single((await Composer.AvailabilityAsync(original)).Value.AdditionalFunctions);
        // Pops is offered through the combined child, with Stage 1 as the base its difference is
        // taken against.
        Assert.Equal((both, "Pops", stage), (pops.VariantId, pops.ModificationName, pops.DifferenceBaseVariantId));
        // Choosing Stage 1 as the base and the combined child as the add-on rebuilds exactly the
        // combined bytes.
        var generated = Ok(await Composer.GenerateAsync(new SolutionComposerSelection(original, stage, new[] { both }), "again.bin"));
        Assert.Equal(Combined, await BytesAsync(generated));
    }

    /// <summary>
    /// With a Modified variant as the target, its stage counts as applied and the add-on goes on top
    /// of it.
    /// </summary>
    [Fact]
    public async Task On_a_ready_target_the_applied_stage_is_kept_and_an_add_on_is_added()
    {
        var (original, stage, pops) = await ComposerLibraryAsync();
        var stageSha = (await EntryAsync(stage)).Binary.Sha256;

        // The third argument names the Modified target variant, so its stage counts as already
        // applied instead of being offered again.
        var availability = Ok(await Composer.AvailabilityAsync(original, stageSha, stage));
        Assert.Equal(stage, Assert.Single(availability.AppliedOptions).VariantId);
        Assert.Empty(availability.BaseStages);
        Assert.Equal(pops, Assert.Single(availability.AdditionalFunctions).VariantId);

        // No base stage is chosen; the target hash and TargetVariantId make Stage 1's bytes the
        // starting point.
        var generated = Ok(await Composer.GenerateAsync(new SolutionComposerSelection(original, null, new[] { pops }, stageSha) { TargetVariantId = stage }, "on-stage.bin"));
        // Order sorts the names, so the check does not depend on stored order; the output carries
        // the applied stage and the add-on.
        Assert.Equal(new[] { "Pops", "Stage 1" }, (await EntryAsync(generated)).ModificationNames.Order());
        Assert.Equal(Combined, await BytesAsync(generated));
    }

    [Fact]
    public async Task Match_generate_and_export_demo_combine_a_stage_with_an_add_on()
    {
        var (original, stage, pops) = await ComposerLibraryAsync();
        var selection = new SolutionComposerSelection(original, stage, new[] { pops });

        var match = await Composer.MatchAsync(selection);
        // On failure the message shows the blocking reason, or the error code when matching itself
        // failed.
        Assert.True(match.Succeeded && match.Value.CanGenerateDemo, match.Value?.BlockingReason ?? match.Error.ToString());
        // Nothing has been generated yet, so no existing variant is ready for this selection.
        Assert.Empty(match.Value.ReadySolutions);

        var generated = Ok(await Composer.GenerateAsync(selection, "combined.bin"));
        var entry = await EntryAsync(generated);
        Assert.Equal(original, entry.ParentOriginalId);
        // The generated variant keeps the Original as its parent and carries both names.
        Assert.Equal(new[] { "Pops", "Stage 1" }, entry.ModificationNames.Order());
        Assert.Equal(Combined, await BytesAsync(generated));
        // The combined variant now stands ready for the same selection.
        Assert.Equal(generated, Assert.Single((await Composer.MatchAsync(selection)).Value.ReadySolutions).Variant.VariantId);

        var destination = Path.Combine(root, "demo.bin");
        // The demo export writes the combined image to the given path; the bytes are checked next.
        Ok(await Composer.ExportDemoAsync(selection, destination));
        Assert.Equal(Combined, await File.ReadAllBytesAsync(destination));
    }

    [Fact]
    public async Task An_invalid_or_overlapping_selection_is_refused()
    {
        var (original, stage, pops) = await ComposerLibraryAsync();
        // A second add-on that writes one of Stage 1's bytes with another value.
        var clash = Baseline.ToArray();
        // XOR with 0x33 gives a different value at position 40000 than Stage 1's 0x5A flip, so the
        // two options write that byte differently.
        clash[40000] ^= 0x33;
        var overlapping = await ImportAsync(clash, "Speed limiter off", original);

        // An add-on given as the base stage, and an add-on chosen twice.
        var wrongStage = new SolutionComposerSelection(original, pops, Array.Empty<Guid>());
        // A selection with an add-on in the base-stage slot is reported by match as
        // NonDeterministicSource and refused by generate as InvalidInput.
        Assert.Equal("NonDeterministicSource", (await Composer.MatchAsync(wrongStage)).Value.BlockingReason);
        Assert.Equal(ErrorCode.InvalidInput, (await Composer.GenerateAsync(wrongStage, "x.bin")).Error);
        // Choosing the same add-on twice is refused before any bytes are composed.
        Assert.Equal(ErrorCode.InvalidInput, (await Composer.GenerateAsync(new(original, stage, new[] { pops, pops }), "x.bin")).Error);
        // A selection with neither a stage nor add-ons cannot be matched.
        Assert.Equal("NoSelection", (await Composer.MatchAsync(new(original, null, Array.Empty<Guid>()))).Value.BlockingReason);
        var clashing = new SolutionComposerSelection(original, stage, new[] { overlapping });
        Assert.Equal("OverlapConflict", (await Composer.MatchAsync(clashing)).Value.BlockingReason);
        // The overlap at position 40000 appears as OverlapConflict when matching and as
        // MetadataConflict when generating.
        Assert.Equal(ErrorCode.MetadataConflict, (await Composer.GenerateAsync(clashing, "x.bin")).Error);
        // Availability is refused for a Modified variant; here it is asked for Stage 1 rather than
        // its Original.
        Assert.Equal(ErrorCode.InvalidInput, (await Composer.AvailabilityAsync(stage)).Error);
    }
}
