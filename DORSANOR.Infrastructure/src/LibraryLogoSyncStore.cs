/*
 * Keeps library logo images in a "library-logos" folder under the app root, with mappings.json
 * linking each "Kind:Name" key to a file that is named by its SHA-256 hash. ExportAsync reads that
 * map and describes each valid logo for sync, and MissingAsync and CopyAsync find local payloads
 * by hash, size and extension. For incoming logos, StageAsync writes and verifies each payload in
 * a staging folder. ApplyAsync then takes the staged paths keyed by AssetId, installs them,
 * rewrites the map and deletes image files that are no longer referenced. DiscardAsync removes
 * staged files instead when they will not be applied.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DORSANOR.Sync;

namespace DORSANOR.Infrastructure;

internal sealed class LibraryLogoSyncStore
{
    private const long MaxBytes = 5 * 1024 * 1024;
    private readonly string directory;
    private readonly string mappingPath;
    private readonly string stagingDirectory;
    /// <summary>
    /// Taken only by ApplyAsync, so two applies cannot interleave file moves, map writes and
    /// cleanup.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    public LibraryLogoSyncStore(AppPaths paths)
    {
        directory = Path.Combine(paths.Root, "library-logos");
        mappingPath = Path.Combine(directory, "mappings.json");
        stagingDirectory = Path.Combine(directory, ".sync-staging");
    }
    public async Task<IReadOnlyList<SyncLibraryLogo>> ExportAsync(CancellationToken ct)
    {
        Dictionary<string,string> mappings=await LoadMappingsAsync(ct);
        List<SyncLibraryLogo> result=[];
        // Ordinal key order keeps the export list the same from run to run for the same map.
        foreach(KeyValuePair<string,string> pair in mappings.OrderBy(x=>x.Key,StringComparer.Ordinal))
        {
            // The key is split at its first colon, so "a:b:c" gives kind "a" and name "b:c"; keys
            // with no colon, a leading colon or a trailing colon are skipped.
            int separator=pair.Key.IndexOf(':');
            if(separator<=0 || separator==pair.Key.Length-1)continue;
            // Only the file-name part of the stored value is used, so the path stays inside the
            // logo folder, and values without an image extension are dropped.
            string? path=ManagedPath(pair.Value);
            if(path is null || !File.Exists(path))continue;
            FileInfo info=new(path);
            // Empty files and files over 5 MiB are left out, which matches the limits that
            // Validate checks on the receiving side.
            if(info.Length<=0 || info.Length>MaxBytes)continue;
            result.Add(new(pair.Key[..separator],pair.Key[(separator+1)..],StableId(pair.Key),await HashAsync(path,ct),info.Length,NormalizeExtension(Path.GetExtension(path))));
        }
        return result;
    }
    public async Task<IReadOnlyList<SyncLibraryLogo>> MissingAsync(IReadOnlyList<SyncLibraryLogo> logos,CancellationToken ct)
    {
        List<SyncLibraryLogo> result=[];
        foreach(SyncLibraryLogo logo in logos)
            if(!await HasPayloadAsync(logo,ct))result.Add(logo);
        return result;
    }
    public async Task CopyAsync(SyncLibraryLogo logo,Stream destination,CancellationToken ct)
    {
        // Only a file that passes the full hash check is sent. The caller owns the destination
        // stream.
        string path=await FindPayloadAsync(logo,ct)??throw new InvalidDataException("A required Library logo payload is missing.");
        await using FileStream input=new(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.SequentialScan|FileOptions.Asynchronous);
        await input.CopyToAsync(destination,ct);
    }
    public async Task<string> StageAsync(SyncLibraryLogo logo,Stream plaintext,CancellationToken ct)
    {
        Validate(logo);Directory.CreateDirectory(stagingDirectory);
        string path=Path.Combine(stagingDirectory,Guid.NewGuid().ToString("N")+".tmp");
        try
        {
            await using FileStream output=new(path,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.SequentialScan|FileOptions.Asynchronous);
            using IncrementalHash hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);byte[] buffer=new byte[65536];long size=0;
            while(true)
            {
                int count=await plaintext.ReadAsync(buffer,ct);if(count==0)break;
                size+=count;
                // Reading stops as soon as the byte count passes the declared size or the cap, so
                // an oversized stream is never fully written.
                if(size>MaxBytes || size>logo.Size)throw new InvalidDataException("Invalid Library logo payload size.");
                hash.AppendData(buffer,0,count);
                await output.WriteAsync(buffer.AsMemory(0,count),ct);
            }
            await output.FlushAsync(ct);
            // This check catches a short payload and a hash mismatch. Case is ignored because
            // ToHexString returns uppercase hex.
            if(size!=logo.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(logo.Sha256,StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Library logo payload integrity check failed.");
            return path;
        }
        catch{TryDelete(path);throw;}
    }
    public async Task ApplyAsync(IReadOnlyList<SyncLibraryLogo> logos,IReadOnlyDictionary<Guid,string> staged,CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(directory);
            Dictionary<string,string> next=new(StringComparer.Ordinal);
            foreach(SyncLibraryLogo logo in logos)
            {
                Validate(logo);
                string filename=logo.Sha256.ToLowerInvariant()+logo.Extension;
                string destination=Path.Combine(directory,filename);
                if(staged.TryGetValue(logo.AssetId,out string? source))
                {
                    // The staged copy is verified, so it replaces whatever file stands under the
                    // hash-based name, which may be damaged.
                    File.Move(source,destination,true);
                }
                else
                {
                    string? existing=await FindPayloadAsync(logo,ct);
                    // A logo that was not staged must already have a verified local file. Its
                    // actual name is kept, so an existing ".jpeg" copy still matches a ".jpg"
                    // entry.
                    filename=Path.GetFileName(existing??throw new InvalidDataException("A synchronized Library logo payload is missing."));
                }
                // If two logos have the same kind and name, the later one in the list wins.
                next[logo.Kind+":"+logo.Name]=filename;
            }
            // The map is written to a side file and then moved over mappings.json, so readers see
            // either the old map or the new one, never a partly written file.
            string temporaryMap=mappingPath+".tmp";
            await File.WriteAllTextAsync(temporaryMap,JsonSerializer.Serialize(next,Json),ct);
            File.Move(temporaryMap,mappingPath,true);
            // Cleanup only touches top-level image files. The map itself, temp files and the
            // staging subfolder are left alone.
            HashSet<string> keep=next.Values.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach(string file in Directory.EnumerateFiles(directory))
                if(!Path.GetFileName(file).Equals("mappings.json",StringComparison.OrdinalIgnoreCase) && IsImageExtension(Path.GetExtension(file)) && !keep.Contains(Path.GetFileName(file)))TryDelete(file);
        }
        finally{gate.Release();}
    }
    public Task DiscardAsync(IReadOnlyDictionary<Guid,string> staged,CancellationToken ct)
    {
        foreach(string path in staged.Values)TryDelete(path);
        return Task.CompletedTask;
    }
    private async Task<bool> HasPayloadAsync(SyncLibraryLogo logo,CancellationToken ct)
        => await FindPayloadAsync(logo,ct)!=null;
    private async Task<string?> FindPayloadAsync(SyncLibraryLogo logo,CancellationToken ct)
    {
        if(!Directory.Exists(directory))return null;
        // Every file named by the lowercase hash is checked, whatever its extension, and each one
        // is rehashed, so a damaged file under the right name is not accepted.
        foreach(string path in Directory.EnumerateFiles(directory,logo.Sha256.ToLowerInvariant()+".*"))
        {
            FileInfo info=new(path);
            if(info.Length==logo.Size && IsImageExtension(info.Extension) && (await HashAsync(path,ct)).Equals(logo.Sha256,StringComparison.OrdinalIgnoreCase))return path;
        }
        return null;
    }
    private async Task<Dictionary<string,string>> LoadMappingsAsync(CancellationToken ct)
    {
        if(!File.Exists(mappingPath))return new(StringComparer.Ordinal);
        // A missing or malformed map gives an empty map, so export yields nothing instead of
        // failing. The result is rebuilt with an ordinal comparer.
        try{await using FileStream input=File.OpenRead(mappingPath);return (await JsonSerializer.DeserializeAsync<Dictionary<string,string>>(input,Json,ct))?.ToDictionary(x=>x.Key,x=>x.Value,StringComparer.Ordinal)??new(StringComparer.Ordinal);}
        catch(JsonException){return new(StringComparer.Ordinal);}
    }
    private string? ManagedPath(string filename)
    {
        filename=Path.GetFileName(filename);
        if(!IsImageExtension(Path.GetExtension(filename)))return null;
        return Path.Combine(directory,filename);
    }
    private static Guid StableId(string key)
    {
        // The first 16 bytes of SHA-256 over a fixed prefix, a NUL byte and the key form the Guid,
        // so the same key gives the same AssetId on every device.
        byte[] hash=SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("DORSANOR.LibraryLogo\0"+key));return new(hash[..16]);
    }
    private static string NormalizeExtension(string extension)
        => extension.Equals(".png",StringComparison.OrdinalIgnoreCase)?".png":".jpg";
    private static bool IsImageExtension(string extension)
        => extension.Equals(".png",StringComparison.OrdinalIgnoreCase)||extension.Equals(".jpg",StringComparison.OrdinalIgnoreCase)||extension.Equals(".jpeg",StringComparison.OrdinalIgnoreCase);
    private static void Validate(SyncLibraryLogo logo)
    {
        // The extension must be exactly lowercase ".png" or ".jpg", which is the form
        // NormalizeExtension produces.
        if(string.IsNullOrWhiteSpace(logo.Kind)||string.IsNullOrWhiteSpace(logo.Name)||logo.Sha256.Length!=64||logo.Size<=0||logo.Size>MaxBytes||logo.Extension is not(".png"or".jpg"))
            throw new InvalidDataException("Invalid Library logo metadata.");
    }
    private static async Task<string> HashAsync(string path,CancellationToken ct)
    {
        await using FileStream input=new(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.SequentialScan|FileOptions.Asynchronous);
        return Convert.ToHexString(await SHA256.HashDataAsync(input,ct));
    }
    /// <summary>
    /// IO and access errors are swallowed, so a locked file does not abort cleanup or discard.
    /// Other exceptions still propagate.
    /// </summary>
    private static void TryDelete(string path){try{if(File.Exists(path))File.Delete(path);}catch(IOException){}catch(UnauthorizedAccessException){}}
    private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
}
