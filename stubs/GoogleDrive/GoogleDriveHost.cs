// Stand-in for Google's OAuth 2.0 endpoints (accounts.google.com, oauth2.googleapis.com) and the
// Google Drive v3 API (www.googleapis.com/drive/v3 and /upload/drive/v3), for the one Google
// account it knows. It serves every host's paths on one plain-HTTP port on 127.0.0.1: the caller's
// HttpClient handler sends the Google hosts to it. OAuth.cs holds the sign-in, Drive.cs the files.
// Tests start it in-process.
using System.Net;
using System.Text.Json;

namespace DORSANOR.Stubs.GoogleDrive;

public sealed class GoogleDriveHost : IAsyncDisposable
{
    private readonly WebApplication app;
    private readonly OAuth oauth;

    private GoogleDriveHost(WebApplication app, OAuth oauth, Uri baseUri)
    {
        this.app = app;
        this.oauth = oauth;
        BaseUri = baseUri;
    }

    /// <summary>The stand-in's address (http://127.0.0.1:port/), with a trailing slash.</summary>
    public Uri BaseUri { get; }

    /// <summary>The lifetime of the access tokens it issues from now on (Google's is an hour).</summary>
    public TimeSpan AccessTokenLifetime { get => oauth.AccessTokenLifetime; set => oauth.AccessTokenLifetime = value; }

    /// <summary>Starts the stand-in on 127.0.0.1; port 0 takes any free port. State lives in dataDirectory.</summary>
    public static async Task<GoogleDriveHost> StartAsync(string dataDirectory, int port = 0)
    {
        dataDirectory = Path.GetFullPath(dataDirectory);
        Directory.CreateDirectory(dataDirectory);
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = dataDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        var oauth = new OAuth(dataDirectory);
        oauth.Map(app);
        new Drive(dataDirectory, oauth).Map(app);
        await app.StartAsync();
        return new GoogleDriveHost(app, oauth, new Uri(app.Urls.Single().TrimEnd('/') + "/"));
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}

/// <summary>State files: read whole, written whole through a temporary file and a rename.</summary>
internal static class JsonFile
{
    public static T Load<T>(string path) where T : new()
        => File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(path)) ?? new T() : new T();

    public static void Save<T>(string path, T value)
    {
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(value));
        File.Move(temporary, path, true);
    }
}
