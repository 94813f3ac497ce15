// Stand-in for the DORSANOR server (it replaces the real server at DORSANOR_SERVER_BASE_URL for
// runs by hand). Command line:
//   dotnet run --project stubs/DorsanorServer -- --data <dir> [--port N] [--publish <setup file> --version <v>]
// Starts the server, publishes the setup file when given, prints the environment to export and
// serves until Ctrl+C.
using DORSANOR.Stubs.DorsanorServer;

string? data = null, publish = null, version = null;
var port = 0;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--data": data = args[i + 1]; break;
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--publish": publish = args[i + 1]; break;
        case "--version": version = args[i + 1]; break;
        default: return Usage();
    }
}
if (data is null || args.Length % 2 != 0 || (publish is null) != (version is null)) return Usage();

await using var host = await DorsanorServerHost.StartAsync(data, port);
if (publish is not null) Console.WriteLine($"Published {version} as release {host.PublishRelease(publish, version!)}");
Console.WriteLine($"Base URL:               {host.BaseUri}");
Console.WriteLine($"Certificate PEM:        {host.CertificatePemPath}");
Console.WriteLine($"Update public key PEM:  {host.UpdatePublicKeyPemPath}");
Console.WriteLine($"Recovery key PEM:       {host.RecoveryPublicKeyPemPath}");
Console.WriteLine($"Registration codes:     {Path.Combine(Path.GetFullPath(data), "mail")}/<email>.txt (recovery credentials: <email>.recovery.txt)");
Console.WriteLine();
Console.WriteLine($"export DORSANOR_SERVER_BASE_URL='{host.BaseUri}'");
Console.WriteLine($"export SSL_CERT_FILE='{host.CertificatePemPath}'");
Console.WriteLine($"export DORSANOR_UPDATE_PUBLIC_KEY_PEM='{File.ReadAllText(host.UpdatePublicKeyPemPath).Trim()}'");
Console.WriteLine($"export DORSANOR_RECOVERY_PUBLIC_KEY_PEM='{File.ReadAllText(host.RecoveryPublicKeyPemPath).Trim()}'");
Console.WriteLine();
Console.WriteLine("Serving; Ctrl+C stops.");
await host.WaitForShutdownAsync();
return 0;

static int Usage()
{
    Console.Error.WriteLine("usage: DorsanorServer --data <dir> [--port N] [--publish <setup file> --version <v>]");
    return 2;
}
