// Stand-in for Google OAuth and Google Drive (see GoogleDriveHost.cs), for runs by hand. Command line:
//   dotnet run --project stubs/GoogleDrive -- --data <dir> [--port N]
// Serves until Ctrl+C. The caller's HttpClient must send accounts.google.com,
// oauth2.googleapis.com and www.googleapis.com to the printed address.
using DORSANOR.Stubs.GoogleDrive;

string? data = null;
var port = 0;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--data": data = args[i + 1]; break;
        case "--port": port = int.Parse(args[i + 1]); break;
        default: return Usage();
    }
}
if (data is null || args.Length % 2 != 0) return Usage();

await using var host = await GoogleDriveHost.StartAsync(data, port);
Console.WriteLine($"Google stand-in at {host.BaseUri} (accounts.google.com, oauth2.googleapis.com, www.googleapis.com)");
Console.WriteLine("Serving; Ctrl+C stops.");
await host.WaitForShutdownAsync();
return 0;

static int Usage()
{
    Console.Error.WriteLine("usage: GoogleDrive --data <dir> [--port N]");
    return 2;
}
