// The library's one short example: composes the library (AddLocalInfrastructure, with the licence
// gate in force, and the stand-in project-file reader), imports the file named on the command line
// as an Original and lists the library, printing each outcome. Without a lease from the DORSANOR
// server the gate refuses both calls, and the refusal is what is printed.
//
//   dotnet run --project examples/DORSANOR.Example -- <file to import> [library folder]
//
// The library folder defaults to the user's (AppPaths()).
using DORSANOR.Application;
using DORSANOR.Domain;
using DORSANOR.Infrastructure;
using DORSANOR.Stubs.ProjectReader;
using Microsoft.Extensions.DependencyInjection;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: DORSANOR.Example <file to import> [library folder]");
    return 2;
}
var paths = args.Length == 2 ? new AppPaths(args[1]) : new AppPaths();
paths.Initialize();
await using var provider = new ServiceCollection().AddLocalInfrastructure(paths).AddProjectReader().BuildServiceProvider();
await provider.GetRequiredService<IMetadataRepository>().InitializeAsync();
var firmware = provider.GetRequiredService<IFirmwareService>();

var file = Path.GetFullPath(args[0]);
FileAnalysis expected;
await using (var input = File.OpenRead(file))
    expected = await provider.GetRequiredService<IFileAnalyzer>().AnalyzeAsync(input);
var import = await firmware.ImportAsync(new ImportRequest(file, expected, new UserMetadata(), FirmwareState.Original,
    Path.GetFileNameWithoutExtension(file), "", "DORSANOR example", DateTimeOffset.UtcNow, ""));
Console.WriteLine(import.Succeeded
    ? $"Import {Path.GetFileName(file)}: stored as variant {import.Value.VariantId}{(import.Value.Reused ? " (content already stored)" : "")}"
    : $"Import {Path.GetFileName(file)}: refused, {import.Error}");

var library = await firmware.LibraryAsync();
Console.WriteLine(library.Succeeded ? $"Library: {library.Value.Count} entries" : $"Library: refused, {library.Error}");
if (library.Succeeded)
    foreach (var entry in library.Value)
        Console.WriteLine($"  {entry.Variant.State,-10} {entry.Variant.Label}  {entry.Binary.Size} bytes  SHA-256 {entry.Binary.Sha256}");
return import.Succeeded && library.Succeeded ? 0 : 1;
