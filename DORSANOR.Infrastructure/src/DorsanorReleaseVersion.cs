/*
 * Gives the running build's release version, read once from the assembly's informational version
 * with any '+' build metadata removed. If that is missing it uses the first three parts of the
 * assembly version, and "0.0.0" if there is none. Parse throws FormatException on bad input, and
 * TryParse reports failure instead.
 */
using System.Reflection;

namespace DORSANOR.Infrastructure;

public static class DorsanorReleaseVersion
{
    public static Version Parse(string value)
    {
        if (!Version.TryParse(value, out var parsed))
            throw new FormatException("Invalid DORSANOR release version.");
        return parsed;
    }

    public static bool TryParse(string? value, out Version? version)
        => Version.TryParse(value, out version);

    private static string ReadCurrent()
    {
        var attribute = typeof(DorsanorReleaseVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        if (!string.IsNullOrWhiteSpace(attribute?.InformationalVersion))
            return attribute.InformationalVersion.Split('+', 2)[0];
        return typeof(DorsanorReleaseVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    public static string Current { get; } = ReadCurrent();
    /// <summary>
    /// The numeric part of Current: a prerelease suffix such as "-beta.1" is left out.
    /// </summary>
    public static Version NumericCurrent { get; } = Parse(Current.Split('-', 2)[0]);
}
