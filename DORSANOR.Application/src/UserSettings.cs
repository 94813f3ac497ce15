/*
 * Holds user preferences as an immutable record with defaults, plus the fixed list of UI cultures
 * the application accepts, with uk-UA as the fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORSANOR.Application;

public sealed record UserSettings
{
    public int SchemaVersion { get; init; } = 1;

    public string UserName { get; init; } = "";
    public string Workshop { get; init; } = "";
    public string Note { get; init; } = "";
    /// <summary>
    /// The default is Fallback, which is also in All, so Contains returns true for a fresh record.
    /// </summary>
    public string UiCulture { get; init; } = SupportedUiCultures.Fallback;

    public WindowStartup WindowStartup { get; init; } = WindowStartup.Normal;
    public bool RememberWindow { get; init; } = true;
    public double Width { get; init; } = 1120;
    public double Height { get; init; } = 720;
    /// <summary>
    /// Left and Top stay null until set, unlike Width and Height, which default to 1120 by 720.
    /// </summary>
    public double? Left { get; init; }
    public double? Top { get; init; }

    public bool AskExportDestination { get; init; } = true;
    public bool CheckUpdates { get; init; } = true;
    public bool GoogleSyncEnabled { get; init; }
    public bool AutomaticSync { get; init; } = true;
}

public static class SupportedUiCultures
{
    public const string Fallback = "uk-UA";

    public static readonly IReadOnlyList<string> All = new[]
    {
        "uk-UA",
        "en-US",
        "es-ES",
        "de-DE",
        "pl-PL",
        "ru-RU",
        "fr-FR",
    };

    /// <summary>
    /// A null culture returns false before the search. Matching is ordinal, so "en-us" is rejected
    /// while "en-US" passes.
    /// </summary>
    public static bool Contains(string culture) => culture is not null && All.Contains(culture, StringComparer.Ordinal);
}
