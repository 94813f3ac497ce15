// Stand-in for the project-file reader: IArtifactClassifier and its one ISourceArtifactAnalyzer
// (interfaces in DORSANOR.Application/src/ArtifactClassification.cs). The real reader of tuning
// project files is outside code that no served package provides; this one reads a plain text format
// made for it, so that the library can classify, store and use project sources and their solutions.
// The library's caller registers it: services.AddLocalInfrastructure(paths).AddProjectReader().
//
// Format "DorsanorProjectText" (UTF-8; lines end in "\n", a "\r" before it is dropped):
//
//   DORSANOR-PROJECT-V1                   first line, exactly
//   kind=ProjectSource                    second line: ProjectSource or CalibrationSource
//   Field=Value                           any number of lines, anywhere after the kind; each is
//                                         evidence for Field read exactly from the file. EcuFamily,
//                                         Hw, Sw, FullSoftware, SoftwareVersion, CalibrationId,
//                                         Project and Engine also fill the metadata (the last line
//                                         of a field wins); other fields (VehicleMake, VehicleModel,
//                                         VehicleEngine, EcuManufacturer ...) are evidence only.
//   solution=Raw label|Semantic label|N   a solution: its label as written, its meaning
//                                         ("Original" marks the baseline) and its payload length
//   <N bytes of payload>                  the solution's bytes, then "\n" unless the file ends
//
// Empty lines are skipped. A solution's ordinal is its place among the solutions (0, 1, ...), its
// payload offset the byte after its solution line, and its SHA-256 that of its N bytes; each
// solution also gives "ProjectVersion" evidence (its raw label, detail "offset:O;ordinal:N").
// A file whose first line is not the header is not a project file (Unsupported); one with the
// header and an unknown kind is an UnknownArtifact; one that breaks the format otherwise is
// refused by the analyzer with InvalidDataException, which the caller reports as malformed.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DORSANOR.Application;
using DORSANOR.Domain;
using Microsoft.Extensions.DependencyInjection;

namespace DORSANOR.Stubs.ProjectReader;

/// <summary>
/// Classifies and analyzes files of the DorsanorProjectText format described at the top of this
/// file.
/// </summary>
public sealed class ProjectTextReader : IArtifactClassifier, ISourceArtifactAnalyzer
{
    public const string Header = "DORSANOR-PROJECT-V1";
    /// <summary>The classifier reads no more than this many bytes: the header and kind lines.</summary>
    private const int HeadLimit = 4096;

    public string Format => "DorsanorProjectText";
    public string AnalyzerVersion => "1";

    public async Task<ArtifactClassification> ClassifyAsync(Stream input, string filename, CancellationToken ct = default)
    {
        var head = new byte[HeadLimit];
        int read = await input.ReadAtLeastAsync(head, head.Length, throwOnEndOfStream: false, ct);
        string[] lines = Encoding.UTF8.GetString(head, 0, read).Split('\n', 3);
        if (lines[0].TrimEnd('\r') != Header)
            return new ArtifactClassification(ArtifactContentClass.Unsupported, "");
        return (lines.Length > 1 ? Kind(lines[1].TrimEnd('\r')) : null) is { } kind
            ? new ArtifactClassification(kind, Format)
            : new ArtifactClassification(ArtifactContentClass.UnknownArtifact, Format, "UnknownSourceKind");
    }

    public async Task<SourceArtifactAnalysis> AnalyzeAsync(Stream input, string filename, FileAnalysis file, CancellationToken ct = default)
    {
        using var memory = new MemoryStream();
        await input.CopyToAsync(memory, ct);
        byte[] data = memory.ToArray();
        int position = 0, number = 0;
        // The next line without its line end, or null at the end of the file.
        string? Line()
        {
            if (position >= data.Length) return null;
            int end = Array.IndexOf(data, (byte)'\n', position);
            if (end < 0) end = data.Length;
            string text = Encoding.UTF8.GetString(data, position, end - position).TrimEnd('\r');
            position = end + 1;
            number++;
            return text;
        }
        if (Line() != Header) throw new InvalidDataException("The file has no DORSANOR project header.");
        ArtifactContentClass contentClass = Kind(Line() ?? "") ?? throw new InvalidDataException("The source kind is unknown.");
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        var solutions = new List<SourceAnalysisSolution>();
        var evidence = new List<SourceAnalysisEvidence>();
        for (string? line = Line(); line is not null; line = Line())
        {
            if (line.Length == 0) continue;
            int split = line.IndexOf('=');
            if (split <= 0) throw new InvalidDataException($"Line {number} is not Field=Value.");
            string key = line[..split], value = line[(split + 1)..];
            if (key != "solution")
            {
                fields[key] = value;
                evidence.Add(new SourceAnalysisEvidence(key, value, EvidenceOrigin.StandardProcedure, SourceEvidenceStatus.Exact, $"line:{number}"));
                continue;
            }
            string[] parts = value.Split('|');
            // The payload must lie wholly in the file; a solution line without a line end has none.
            if (parts.Length != 3 || !long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out long length)
                || length <= 0 || length > data.Length - position)
                throw new InvalidDataException($"Line {number} is not a valid solution.");
            int ordinal = solutions.Count;
            long offset = position;
            string sha256 = Convert.ToHexString(SHA256.HashData(data.AsSpan(position, (int)length)));
            solutions.Add(new SourceAnalysisSolution(ordinal, parts[0], parts[1], offset, length, sha256));
            evidence.Add(new SourceAnalysisEvidence("ProjectVersion", parts[0], EvidenceOrigin.StandardProcedure,
                SourceEvidenceStatus.Exact, $"offset:{offset};ordinal:{ordinal}"));
            position += (int)length;
            if (position < data.Length && data[position++] != (byte)'\n')
                throw new InvalidDataException($"The payload of line {number} does not end its section.");
        }
        string Field(string name) => fields.TryGetValue(name, out string? value) ? value : "";
        var metadata = new SourceArtifactMetadata(Field("EcuFamily"), Field("Hw"), Field("Sw"), Field("FullSoftware"),
            Field("SoftwareVersion"), Field("CalibrationId"), Field("Project"), Field("Engine"));
        return new SourceArtifactAnalysis(filename, file, new ArtifactClassification(contentClass, Format), AnalyzerVersion,
            metadata, solutions, evidence);
    }

    private static ArtifactContentClass? Kind(string line) => line switch
    {
        "kind=ProjectSource" => ArtifactContentClass.ProjectSource,
        "kind=CalibrationSource" => ArtifactContentClass.CalibrationSource,
        _ => null
    };
}

public static class ProjectReaderRegistration
{
    /// <summary>
    /// Registers the stand-in reader as the project-file classifier and as its one analyzer; the
    /// library's composition (AddLocalInfrastructure) needs both.
    /// </summary>
    public static IServiceCollection AddProjectReader(this IServiceCollection services)
    {
        services.AddSingleton<ProjectTextReader>();
        services.AddSingleton<IArtifactClassifier>(sp => sp.GetRequiredService<ProjectTextReader>());
        services.AddSingleton<ISourceArtifactAnalyzer>(sp => sp.GetRequiredService<ProjectTextReader>());
        return services;
    }
}
