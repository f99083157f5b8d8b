/*
 * Fetches a JSON update manifest over HTTP and compares its version with the running build.
 * FetchAsync deserializes the manifest, rejects it when the version string is missing or does not
 * parse, and otherwise reports whether it is newer. Errors come back in the Error field and are
 * not thrown.
 */
using System.Net.Http;
using System.Text.Json.Serialization;

namespace TempestLauncher.Core.Net;

public sealed class UpdateManifest
{
    [JsonPropertyName("version")]   public string Version { get; init; } = "";
    [JsonPropertyName("mandatory")] public bool Mandatory { get; init; }
    [JsonPropertyName("url")]       public string Url { get; init; } = "";
    [JsonPropertyName("sha256")]    public string Sha256 { get; init; } = "";
    [JsonPropertyName("notes")]     public string Notes { get; init; } = "";
}

public sealed record UpdateCheckResult(
    bool UpdateAvailable,
    UpdateManifest? Manifest,
    Version? Latest,
    bool Mandatory,
    string? Error);

public sealed class UpdateClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts =
        new() { PropertyNameCaseInsensitive = true };

    public async Task<UpdateCheckResult> FetchAsync(string url, CancellationToken ct = default)
    {
        try
        {
            var json = await Http.GetStringAsync(url, ct);
            var manifest = System.Text.Json.JsonSerializer.Deserialize<UpdateManifest>(json, JsonOpts);

            // Version.TryParse needs two to four numeric components, so "1.4.2" is accepted while
            // "1" or "1.4.2-beta" gives the invalid-manifest result.
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version) ||
                !Version.TryParse(manifest.Version, out var latest))
            {
                return new UpdateCheckResult(false, null, null, false, "Invalid update manifest.");
            }

            var current = VersionInfo.Current;
            // Versions compare component by component, so 1.4.10 counts as newer than 1.4.9.
            // Mandatory is copied from the manifest even when no update is available.
            return new UpdateCheckResult(latest > current, manifest, latest, manifest.Mandatory, null);
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult(false, null, null, false, ex.Message);
        }
    }
}
