/*
 * Keeps user settings in a JSON file, serializing loads, saves and read-modify-write updates
 * within one instance through a single-permit semaphore. On first load, when no file exists, it
 * writes a default settings object, taking the UI culture from an injected delegate or, for the
 * default data root only, an installer registry value. Every settings object read or written is
 * checked against fixed rules, and any I/O, JSON or validation failure is logged and reported as
 * InvalidSettings. Writes go to a uniquely named temporary file, which is flushed to disk and then
 * moved or swapped into place.
 */
using DORSANOR.Application;
using Microsoft.Win32;
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DORSANOR.Infrastructure;

public sealed class SettingsStore : ISettingsStore
{
    private readonly AppPaths _paths;
    private readonly IAuditLog _log;
    private readonly Func<string?>? _initialCulture;
    /// <summary>
    /// One permit: no two operations on this instance overlap, but nothing here coordinates with
    /// other processes.
    /// </summary>
    private readonly SemaphoreSlim _gate;

    public SettingsStore(AppPaths paths, IAuditLog log, Func<string?>? initialCulture = null)
    {
        _paths = paths;
        _log = log;
        _initialCulture = initialCulture;
        _gate = new SemaphoreSlim(1, 1);
    }

    public async Task<UserSettings> LoadAsync()
    {
        await _gate.WaitAsync();
        try { return await LoadCoreAsync(); }
        finally { _gate.Release(); }
    }

    public async Task<UserSettings> UpdateAsync(Func<UserSettings, UserSettings> update)
    {
        await _gate.WaitAsync();
        try
        {
            // Load and write happen under one gate acquisition, so no other save can slip between
            // them.
            var current = await LoadCoreAsync();
            var changed = update(current);
            // UserSettings is a record, so != compares values; an update that returns equal values
            // (e.g. s with { Width = s.Width }) skips the write.
            if (changed != current) await SaveCoreAsync(changed);
            return changed;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<UserSettings> LoadCoreAsync()
    {
        try
        {
            AppPaths.RejectReparseAncestors(_paths.Settings);
            if (!File.Exists(_paths.Settings))
            {
                var initialCulture = _initialCulture?.Invoke();
                // The registry is consulted only when the delegate yields null and the root
                // matches a default AppPaths root (case-insensitive), so instances with custom
                // roots never read the installer value.
                if (initialCulture is null && string.Equals(
                        _paths.Root,
                        new AppPaths().Root,
                        StringComparison.OrdinalIgnoreCase))
                    initialCulture = Registry
                        .GetValue(
                            @"HKEY_CURRENT_USER\Software\SelviRia\DORSANOR",
                            "InstallerCulture",
                            null) as string;
                var created = new UserSettings
                {
                    UiCulture = SupportedUiCultures.Contains(initialCulture)
                        ? initialCulture!
                        : SupportedUiCultures.Fallback
                };
                // Unique name beside the settings file; CreateNew throws rather than reuse an
                // existing file.
                var temporary = _paths.Settings + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                                     FileShare.None))
                    {
                        await JsonSerializer.SerializeAsync(output, created);
                        output.Flush(true);
                    }

                    // Move without overwrite throws if a settings file appeared meanwhile; that
                    // IOException is reported as InvalidSettings.
                    File.Move(temporary, _paths.Settings);
                }
                finally
                {
                    if (File.Exists(temporary)) File.Delete(temporary);
                }

                // The created object is returned without passing through Validate.
                return created;
            }

            // A file holding JSON null yields null here; no fallback is logged, and Validate then
            // rejects it.
            var settings = await ReadExistingAsync();
            if (settings is not null && !SupportedUiCultures.Contains(settings.UiCulture))
                _log.Write("SettingsLoad", "UiCultureFallback");
            settings = NormalizeCulture(settings);
            Validate(settings);
            return settings;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException
                                       or OperationFailure)
        {
            // OperationFailure from Validate is caught too, so every failure path logs once and
            // surfaces the same error code.
            _log.Write("SettingsLoad", "InvalidOrUnavailable");
            throw new OperationFailure(ErrorCode.InvalidSettings);
        }
    }

    public async Task SaveAsync(UserSettings settings)
    {
        await _gate.WaitAsync();
        try { await SaveCoreAsync(settings); }
        finally { _gate.Release(); }
    }

    private async Task SaveCoreAsync(UserSettings settings)
    {
        // Reject bad input before touching any file.
        Validate(settings);
        var temporary = Path.Combine(_paths.Root, Guid.NewGuid().ToString("N") + ".settings.tmp");
        try
        {
            AppPaths.RejectReparseAncestors(_paths.Settings);
            // Corrupt JSON is caught below and logged; readable but invalid content throws
            // OperationFailure directly, without the log line.
            if (File.Exists(_paths.Settings))
                // A direct save must never replace an unreadable/corrupt settings file.
                Validate(NormalizeCulture(await ReadExistingAsync()));
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(output, settings);
                output.Flush(true);
            }

            if (File.Exists(_paths.Settings))
                File.Replace(temporary, _paths.Settings, null);
            else
                File.Move(temporary, _paths.Settings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _log.Write("SettingsSave", "Failed");
            throw new OperationFailure(ErrorCode.InvalidSettings);
        }
        finally
        {
            try
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A leftover temporary file is only logged, so the outcome of the save itself is
                // unchanged.
                _log.Write("SettingsCleanup", "TemporarySettingsRemain");
            }
        }
    }

    private async Task<UserSettings?> ReadExistingAsync()
    {
        var json = await File.ReadAllTextAsync(_paths.Settings);
        return JsonSerializer.Deserialize<UserSettings>(json);
    }

    private static UserSettings? NormalizeCulture(UserSettings? settings) =>
        settings is null || SupportedUiCultures.Contains(settings.UiCulture)
            ? settings
            : settings with { UiCulture = SupportedUiCultures.Fallback };

    /// <summary>
    /// Accepted ranges: schema version 1, supported culture, defined startup mode, finite Width
    /// 800–20000 and Height 560–20000, and finite Left/Top when present. For example, a Width of
    /// 799.5 or NaN is rejected.
    /// </summary>
    private static void Validate(UserSettings? s)
    {
        if (s is null || s.SchemaVersion != 1 || !SupportedUiCultures.Contains(s.UiCulture) ||
            !Enum.IsDefined(s.WindowStartup) || !double.IsFinite(s.Width) || !double.IsFinite(s.Height) ||
            s.Width < 800 || s.Height < 560 || s.Width > 20000 || s.Height > 20000 ||
            (s.Left.HasValue && !double.IsFinite(s.Left.Value)) ||
            (s.Top.HasValue && !double.IsFinite(s.Top.Value)))
            throw new OperationFailure(ErrorCode.InvalidSettings);
    }
}
