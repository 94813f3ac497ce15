// Stand-in for the Google Drive v3 API (it replaces https://www.googleapis.com/drive/v3/files and
// https://www.googleapis.com/upload/drive/v3/files) for the files an app keeps in appDataFolder:
// list with a name/trashed query, metadata with its ETag, download (alt=media), and resumable
// create (POST) and update (PATCH, If-Match: 412 when the ETag is not the file's current one)
// whose content comes whole in one PUT to the session URL. Every call but the PUT needs a live
// access token with the drive.appdata scope. Files and their metadata are kept in the data folder.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DORSANOR.Stubs.GoogleDrive;

internal sealed partial class Drive
{
    private const string AppDataScope = "https://www.googleapis.com/auth/drive.appdata";
    private const string AppDataFolder = "appDataFolder";

    public sealed record DriveFile(string Id, string Name, string[] Parents, long Version, DateTimeOffset ModifiedTime, long Size);
    /// <summary>FileId is null for a create; IfMatch is the ETag the update was made against.</summary>
    private sealed record UploadSession(string? FileId, string Name, string[] Parents, string? IfMatch, long? Length, string? Fields);

    private readonly object gate = new();
    /// <summary>
    /// Upload sessions are held only in memory and never expire, so they vanish when the stub
    /// restarts, whereas Drive keeps a resumable session usable for about a week.
    /// </summary>
    private readonly Dictionary<string, UploadSession> sessions = [];
    private readonly string folder;
    private readonly string metadataPath;
    private readonly Dictionary<string, DriveFile> files;
    private readonly OAuth oauth;

    public Drive(string dataDirectory, OAuth oauth)
    {
        folder = Path.Combine(dataDirectory, "drive");
        Directory.CreateDirectory(folder);
        metadataPath = Path.Combine(folder, "files.json");
        files = JsonFile.Load<Dictionary<string, DriveFile>>(metadataPath);
        this.oauth = oauth;
    }

    public void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/drive/v3/files", List);
        app.MapGet("/drive/v3/files/{id}", Get);
        app.MapPost("/upload/drive/v3/files", (HttpRequest request) => BeginAsync(request, null));
        app.MapPatch("/upload/drive/v3/files/{id}", (HttpRequest request, string id) => BeginAsync(request, id));
        app.MapPut("/upload/drive/v3/files", (HttpRequest request) => UploadAsync(request, null));
        app.MapPut("/upload/drive/v3/files/{id}", (HttpRequest request, string id) => UploadAsync(request, id));
    }

    private IResult List(HttpRequest request)
    {
        if (Unauthorized(request) is { } refused) return refused;
        var spaces = request.Query["spaces"].ToString();
        // Without spaces the search covers "drive", where this app (drive.appdata) has no files.
        var appData = spaces.Split(',').Contains(AppDataFolder);
        if (!TryParseQuery(request.Query["q"].ToString(), out var match)) return Error(400, "invalid", "Invalid Value", "q");
        var pageSize = int.TryParse(request.Query["pageSize"], CultureInfo.InvariantCulture, out var size) ? size : 100;
        if (pageSize is < 1 or > 1000) return Error(400, "invalid", "Invalid Value", "pageSize");
        if (!TryFields(request, ["kind", "incompleteSearch", "files(kind,id,name,mimeType)"], out var fields)) return Error(400, "invalidParameter", "Invalid field selection", "fields");
        List<DriveFile> page;
        // Only the first pageSize matching files are returned and no nextPageToken is ever
        // produced; asking for nextPageToken in fields falls to the default case and gives 400,
        // whereas Drive accepts that field and pages through the rest.
        lock (gate) page = files.Values.Where(x => appData && x.Parents.Contains(AppDataFolder) && match(x)).OrderBy(x => x.Id, StringComparer.Ordinal).Take(pageSize).ToList();
        var body = new Dictionary<string, object?>();
        foreach (var field in fields)
        {
            var (name, inner) = SplitNested(field);
            switch (name)
            {
                case "kind": body["kind"] = "drive#fileList"; break;
                case "incompleteSearch": body["incompleteSearch"] = false; break;
                case "files":
                    var projected = new List<Dictionary<string, object?>>();
                    foreach (var file in page)
                        if (Project(file, inner is null ? ["kind", "id", "name", "mimeType"] : SplitFields(inner)) is { } item) projected.Add(item);
                        else return Error(400, "invalidParameter", "Invalid field selection " + field, "fields");
                    body["files"] = projected;
                    break;
                default: return Error(400, "invalidParameter", "Invalid field selection " + field, "fields");
            }
        }
        return Results.Json(body);
    }

    private IResult Get(HttpRequest request, HttpResponse response, string id)
    {
        if (Unauthorized(request) is { } refused) return refused;
        DriveFile? file;
        lock (gate) file = files.GetValueOrDefault(id);
        if (file is null) return Error(404, "notFound", "File not found: " + id + ".", "fileId");
        if (request.Query["alt"] == "media") return Results.File(ContentPath(file.Id), "application/octet-stream");
        if (!TryFields(request, ["kind", "id", "name", "mimeType"], out var fields) || Project(file, fields) is not { } body)
            return Error(400, "invalidParameter", "Invalid field selection", "fields");
        response.Headers.ETag = ETag(file);
        return Results.Json(body);
    }

    private async Task<IResult> BeginAsync(HttpRequest request, string? id)
    {
        if (Unauthorized(request) is { } refused) return refused;
        // Drive also accepts uploadType=media and uploadType=multipart on these endpoints; this
        // stub refuses everything but resumable.
        if (request.Query["uploadType"] != "resumable") return Error(400, "invalid", "Only resumable uploads are served here.", "uploadType");
        long? length = null;
        if (request.Headers.TryGetValue("X-Upload-Content-Length", out var declared))
        {
            if (!long.TryParse(declared, CultureInfo.InvariantCulture, out var value) || value < 0) return Error(400, "invalid", "Invalid X-Upload-Content-Length.", "X-Upload-Content-Length");
            length = value;
        }
        JsonElement metadata;
        try { metadata = request.ContentLength is 0 or null && !request.Headers.TransferEncoding.Any() ? default : (await JsonDocument.ParseAsync(request.Body)).RootElement; }
        catch (JsonException) { return Error(400, "parseError", "Parse Error", null); }
        // Only name and parents are read from the metadata body; a mimeType or other writable
        // field that Drive would store is ignored here.
        var name = metadata.ValueKind == JsonValueKind.Object && metadata.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
        var parents = metadata.ValueKind == JsonValueKind.Object && metadata.TryGetProperty("parents", out var p) && p.ValueKind != JsonValueKind.Null ? p : (JsonElement?)null;
        var ifMatch = request.Headers.IfMatch.ToString();
        string sessionId = OAuth.Random(24);
        lock (gate)
        {
            if (id is null)
            {
                // The drive.appdata scope reaches appDataFolder only.
                var parentIds = parents?.ValueKind == JsonValueKind.Array ? parents.Value.EnumerateArray().Select(x => x.GetString() ?? "").ToArray() : [];
                if (!parentIds.SequenceEqual([AppDataFolder])) return Error(403, "insufficientScopes", "Insufficient Permission: Request had insufficient authentication scopes.", null);
                sessions[sessionId] = new UploadSession(null, name ?? "Untitled", parentIds, null, length, request.Query["fields"]);
            }
            else
            {
                if (!files.TryGetValue(id, out var file)) return Error(404, "notFound", "File not found: " + id + ".", "fileId");
                // Parents change through addParents/removeParents, not the body of an update.
                if (parents is not null) return Error(403, "fieldNotWritable", "The resource body includes fields which are not directly writable.", null);
                if (ifMatch.Length > 0 && ifMatch != ETag(file)) return PreconditionFailed();
                sessions[sessionId] = new UploadSession(id, name ?? file.Name, file.Parents, ifMatch.Length > 0 ? ifMatch : null, length, request.Query["fields"]);
            }
        }
        var location = $"{request.Scheme}://{request.Host}{request.Path}?uploadType=resumable&upload_id={sessionId}";
        return new Created(location);
    }

    private async Task<IResult> UploadAsync(HttpRequest request, string? id)
    {
        UploadSession? session;
        var sessionId = request.Query["upload_id"].ToString();
        lock (gate) session = sessions.GetValueOrDefault(sessionId);
        if (session is null || session.FileId != id) return Error(404, "notFound", "Upload session not found.", "upload_id");
        var temporary = Path.Combine(folder, sessionId + ".upload");
        try
        {
            // The request body is taken as the whole content in a single PUT and Content-Range is
            // never read, so a chunked upload that Drive would answer with 308 Resume Incomplete
            // is completed here on its first chunk.
            await using (var output = File.Create(temporary)) await request.Body.CopyToAsync(output);
            var size = new FileInfo(temporary).Length;
            if (session.Length is { } declared && declared != size) return Error(400, "badContent", "The uploaded length does not match X-Upload-Content-Length.", null);
            DriveFile stored;
            lock (gate)
            {
                if (!sessions.Remove(sessionId)) return Error(404, "notFound", "Upload session not found.", "upload_id");
                var current = session.FileId is null ? null : files.GetValueOrDefault(session.FileId);
                if (session.FileId is not null && current is null) return Error(404, "notFound", "File not found: " + session.FileId + ".", "fileId");
                // The precondition holds for the whole session: a write that landed since it began
                // fails this one.
                if (current is not null && session.IfMatch is not null && session.IfMatch != ETag(current)) return PreconditionFailed();
                stored = new DriveFile(current?.Id ?? OAuth.Random(24), session.Name, session.Parents, (current?.Version ?? 0) + 1, DateTimeOffset.UtcNow, size);
                File.Move(temporary, ContentPath(stored.Id), true);
                files[stored.Id] = stored;
                JsonFile.Save(metadataPath, files);
            }
            return Project(stored, session.Fields is { Length: > 0 } fields ? SplitFields(fields) : ["kind", "id", "name", "mimeType"]) is { } body
                ? Results.Json(body)
                : Error(400, "invalidParameter", "Invalid field selection", "fields");
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private IResult? Unauthorized(HttpRequest request)
    {
        var token = oauth.Bearer(request);
        if (token is null) return Error(401, "authError", "Request had invalid authentication credentials.", "Authorization");
        return token.Scope.Split(' ').Contains(AppDataScope) ? null
            : Error(403, "insufficientScopes", "Request had insufficient authentication scopes.", null);
    }

    private string ContentPath(string id) => Path.Combine(folder, id + ".content");

    /// <summary>Changes with every version of the file.</summary>
    private static string ETag(DriveFile file)
        => "\"" + Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(file.Id + ":" + file.Version.ToString(CultureInfo.InvariantCulture))))[..22] + "\"";

    /// <summary>The file's resource with the fields asked for (Drive sends int64 values as strings); null for an unknown field.</summary>
    private static Dictionary<string, object?>? Project(DriveFile file, IEnumerable<string> fields)
    {
        var body = new Dictionary<string, object?>();
        foreach (var field in fields)
        {
            object? value = field switch
            {
                "kind" => "drive#file",
                "id" => file.Id,
                "name" => file.Name,
                "mimeType" => "application/octet-stream",
                "parents" => file.Parents,
                "size" => file.Size.ToString(CultureInfo.InvariantCulture),
                "version" => file.Version.ToString(CultureInfo.InvariantCulture),
                "modifiedTime" => file.ModifiedTime.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                "trashed" => false,
                _ => null,
            };
            if (value is null) return null;
            body[field] = value;
        }
        return body;
    }

    private static bool TryFields(HttpRequest request, string[] defaults, out List<string> fields)
    {
        var text = request.Query["fields"].ToString();
        fields = text.Length == 0 ? [.. defaults] : SplitFields(text);
        return fields.Count > 0 && fields.All(x => x.Length > 0);
    }

    /// <summary>Splits "a,files(b,c)" at the commas outside parentheses.</summary>
    private static List<string> SplitFields(string text)
    {
        var result = new List<string>();
        int depth = 0, start = 0;
        for (var i = 0; i <= text.Length; i++)
        {
            if (i == text.Length || text[i] == ',' && depth == 0) { result.Add(text[start..i].Trim()); start = i + 1; }
            else if (text[i] == '(') depth++;
            else if (text[i] == ')') depth--;
        }
        return result;
    }

    private static (string Name, string? Inner) SplitNested(string field)
    {
        var open = field.IndexOf('(');
        return open < 0 || !field.EndsWith(')') ? (field, null) : (field[..open], field[(open + 1)..^1]);
    }

    /// <summary>
    /// The query language as far as the name and trashed terms joined by "and"; other terms are
    /// refused as Drive refuses what it cannot parse. No query matches every file.
    /// </summary>
    private static bool TryParseQuery(string q, out Func<DriveFile, bool> match)
    {
        var terms = new List<Func<DriveFile, bool>>();
        match = file => terms.All(term => term(file));
        if (string.IsNullOrWhiteSpace(q)) return true;
        foreach (var term in AndPattern().Split(q.Trim()))
        {
            if (NamePattern().Match(term) is { Success: true } name)
            {
                var value = name.Groups[1].Value.Replace("\\'", "'").Replace("\\\\", "\\");
                terms.Add(file => file.Name == value);
            }
            else if (TrashedPattern().Match(term) is { Success: true } trashed)
            {
                var wanted = trashed.Groups[1].Value == "true";
                // Nothing is ever trashed here.
                terms.Add(_ => !wanted);
            }
            else return false;
        }
        return true;
    }

    [GeneratedRegex(@"\s+and\s+", RegexOptions.IgnoreCase)] private static partial Regex AndPattern();
    [GeneratedRegex(@"^name\s*=\s*'((?:[^'\\]|\\.)*)'$")] private static partial Regex NamePattern();
    [GeneratedRegex(@"^trashed\s*=\s*(true|false)$")] private static partial Regex TrashedPattern();

    private static IResult PreconditionFailed() => Error(412, "conditionNotMet", "Precondition Failed", "If-Match");

    private static IResult Error(int status, string reason, string message, string? location)
    {
        var detail = new Dictionary<string, object> { ["domain"] = "global", ["reason"] = reason, ["message"] = message };
        if (location is not null) detail["location"] = location;
        return Results.Json(new { error = new { code = status, message, errors = new[] { detail } } }, statusCode: status);
    }

    /// <summary>A resumable session starts with 200 and the session URL in Location, as Drive answers.</summary>
    private sealed class Created(string location) : IResult
    {
        public Task ExecuteAsync(HttpContext context)
        {
            context.Response.StatusCode = StatusCodes.Status200OK;
            context.Response.Headers.Location = location;
            context.Response.ContentLength = 0;
            return Task.CompletedTask;
        }
    }
}
