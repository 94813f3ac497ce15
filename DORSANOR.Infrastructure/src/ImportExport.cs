/*
 * Opens external files for reading and writes exports to external destinations, validating each
 * path through AppPaths. Writing streams into a uniquely named temporary file beside the
 * destination, flushes it to disk, then moves it into place without overwriting; a leftover
 * temporary file is deleted, and a failed deletion is audited.
 */
using DORSANOR.Application;
using DORSANOR.Domain;
using System.IO.Compression;
using System.Text.Json;

namespace DORSANOR.Infrastructure;

public sealed class SafeFileSource : ISafeFileSource
{
    private readonly AppPaths _paths;
    public SafeFileSource(AppPaths paths) { _paths=paths; }
    public Stream OpenRead(string externalPath){
        _paths.ValidateExternal(externalPath);
        var s=new FileStream(externalPath,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.SequentialScan|FileOptions.Asynchronous);
        // Zero-length files are disposed and rejected as invalid input.
        if(s.Length<=0){s.Dispose();throw new OperationFailure(ErrorCode.InvalidInput);}
        return s;
    }
}
public sealed class ExternalExportWriter : IExternalExportWriter
{
    private readonly AppPaths _paths;private readonly IAuditLog _log;
    public ExternalExportWriter(AppPaths paths,IAuditLog log){_paths=paths;_log=log;}
    public async Task WriteAsync(string destination,Func<Stream,Task> write,CancellationToken ct=default)
    {
        _paths.ValidateExternal(destination);
        var full=Path.GetFullPath(destination);
        // Move with overwrite false also refuses a destination created after this check.
        if(File.Exists(full))throw new OperationFailure(ErrorCode.DestinationExists);
        var dir=Path.GetDirectoryName(full) ?? throw new OperationFailure(ErrorCode.InvalidInput);
        var temp=Path.Combine(dir,".dorsanor-export-"+Guid.NewGuid().ToString("N")+".tmp");
        try{
            await using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.Asynchronous)){
                await write(output);await output.FlushAsync(ct);output.Flush(flushToDisk:true);
            }
            // Checking cancellation here keeps a cancelled export from being published; finally
            // then removes the temporary file.
            ct.ThrowIfCancellationRequested();File.Move(temp,full,overwrite:false);
        }finally{if(File.Exists(temp)){try{File.Delete(temp);}catch(IOException){_log.Write("ExportCleanup","ExternalTemporaryFileRequiresRemoval",null);}catch(UnauthorizedAccessException){_log.Write("ExportCleanup","ExternalTemporaryFileRequiresRemoval",null);}}}
    }
}
