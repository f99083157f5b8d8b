using System;
using System.Reflection;

namespace TempestLauncher.Core;

/// <summary>
/// Single source of truth for the launcher's version (shown in the UI and used by the
/// updater). Resolution order:
///   1. The assembly's AssemblyInformationalVersion (set by csproj <Version> /
///      <InformationalVersion>), with any "+<sha>" build-metadata suffix stripped —
///      that part matches a release tag like "v1.4.2").
///   2. The assembly version attribute.
///   3. 0.0.0 as a last resort.
///
/// So to cut a release you just bump <Version> in the csproj and push a matching tag
/// (e.g. "v1.4.2"); the About dialog and auto-updater both pick it up automatically.
/// </summary>
public static class VersionInfo
{
    /// <summary>The current launcher version.</summary>
    public static Version Current { get; } = Resolve();

    /// <summary>Human-readable version string, e.g. "v1.4.2".</summary>
    public static string Display => $"v{Current.ToString(3)}";

    /// <summary>
    /// Any failure falls through to 0.0.0, so Current is never null and reading it never throws.
    /// </summary>
    private static Version Resolve()
    {
        try
        {
            // The entry assembly can be null when hosted by unmanaged code or a test runner, so
            // the executing assembly stands in.
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            string? info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
            {
                // Only the part before the first '+' is kept, so "1.4.2+abc123" parses as 1.4.2.
                int plus = info.IndexOf('+');
                if (plus >= 0) info = info.Substring(0, plus);          // drop "+<sha>"
                // A prerelease string like "1.4.2-beta" fails TryParse and drops to the assembly
                // version instead.
                // A two-part "1.4" gets build 0, so Display's three fields and the update
                // comparison with a "1.4.0" manifest both hold.
                if (Version.TryParse(info, out var parsed))
                    return parsed.Build < 0 ? new Version(parsed.Major, parsed.Minor, 0) : parsed;
            }

            if (asm.GetName().Version is { } ver)
                return ver;
        }
        catch
        {
            // fall through to default
        }
        return new Version(0, 0, 0);
    }
}
