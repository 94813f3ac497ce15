/*
 * Appends one JSON object per line to the audit log file for ordinary events, startup phases and
 * unhandled exceptions. All three writers share one lock so lines from threads of this process do
 * not interleave. Each one passes the path to AppPaths.RejectReparseAncestors before appending. It
 * swallows IOException, UnauthorizedAccessException and OperationFailure, emitting only a fixed
 * trace message, so those never reach callers. Exception text is cut to fixed lengths by Limit.
 */
namespace DORSANOR.Infrastructure;

using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using DORSANOR.Application;

/// <summary>Writes bounded sanitised JSONL diagnostics.</summary>
public sealed class JsonAuditLog(AppPaths paths) : IAuditLog
{
    AppPaths _paths = paths;
    private readonly object gate = new();

    public void Write(string eventName, string outcome, string? objectId = null)
    {
        lock (this.gate)
        {
            try
            {
                var file = this._paths.AuditLog;
                // An OperationFailure thrown here is caught below, so the record is skipped and
                // nothing is appended.
                AppPaths.RejectReparseAncestors(file);
                var rec = new
                {
                    utc = DateTimeOffset.UtcNow,
                    @event = eventName,
                    outcome,
                    objectId
                };
                var line = JsonSerializer.Serialize(rec);
                // The path is re-read on every call, and the file is opened and closed for each
                // line rather than kept open.
                File.AppendAllText(file, line + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationFailure)
            {
                // The caught exception's details are not traced, only this fixed message.
                Trace.TraceError("DORSANOR audit sink unavailable.");
            }
        }
    }

    public void WriteStartup(string phase, string outcome, Exception? error = null)
    {
        lock (this.gate)
        {
            try
            {
                var file = this._paths.AuditLog;
                AppPaths.RejectReparseAncestors(file);
                // Null when no exception is given, so the serialized line carries "error":null
                // rather than omitting the field.
                var errorRecord = error is null
                    ? null
                    : new
                    {
                        type = error.GetType().FullName,
                        message = Limit(error.Message, 2_048),
                        innerType = error.InnerException?.GetType().FullName,
                        innerMessage = Limit(error.InnerException?.Message, 2_048),
                        stack = Limit(error.StackTrace, 8_192)
                    };
                var rec = new
                {
                    utc = DateTimeOffset.UtcNow,
                    @event = "Startup",
                    phase,
                    outcome,
                    version = System.Reflection.Assembly.GetEntryAssembly()
                        ?.GetCustomAttributesData()
                        .FirstOrDefault(x => x.AttributeType == typeof(AssemblyInformationalVersionAttribute))
                        ?.ConstructorArguments
                        .FirstOrDefault()
                        .Value?.ToString(),
                    baseDirectory = AppContext.BaseDirectory,
                    appData = this._paths.Root,
                    error = errorRecord
                };
                var line = JsonSerializer.Serialize(rec);
                File.AppendAllText(file, line + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationFailure)
            {
                Trace.TraceError("DORSANOR startup diagnostics unavailable.");
            }
        }
    }

    public void WriteUnhandled(string origin, Exception error)
    {
        lock (this.gate)
        {
            try
            {
                var file = this._paths.AuditLog;
                AppPaths.RejectReparseAncestors(file);
                var rec = new
                {
                    utc = DateTimeOffset.UtcNow,
                    @event = "UnhandledException",
                    origin,
                    error = new
                    {
                        type = error.GetType().FullName,
                        hResult = error.HResult,
                        message = Limit(error.Message, 2_048),
                        innerType = error.InnerException?.GetType().FullName,
                        innerMessage = Limit(error.InnerException?.Message, 2_048),
                        stack = Limit(error.StackTrace, 8_192)
                    }
                };
                var line = JsonSerializer.Serialize(rec);
                File.AppendAllText(file, line + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationFailure)
            {
                Trace.TraceError("DORSANOR runtime diagnostics unavailable.");
            }
        }
    }

    /// <summary>
    /// Returns null or empty input unchanged and cuts only longer strings, so a 3,000-character
    /// message keeps its first 2,048 characters.
    /// </summary>
    private static string? Limit(string? value, int maximum) =>
        !string.IsNullOrEmpty(value) && value.Length > maximum ? value[..maximum] : value;
}
