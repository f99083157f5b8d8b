using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using TempestLauncher.Core.Configuration;
using TempestLauncher.Core.Models;

namespace TempestLauncher.Core.Net;

internal sealed class RealmsEnvelope
{
    [JsonPropertyName("realms")] public List<Realm> Realms { get; set; } = new();
}

/// <summary>
/// Outcome of fetching the realm list. Mirrors NewsResult: on failure, the last good copy
/// cached in the launcher's config directory is returned with IsStale set.
/// </summary>
public sealed record RealmsResult(IReadOnlyList<Realm> Realms, bool IsStale, string? Error);

public sealed class RealmsClient
{
    /// <summary>
    /// Each client keeps its own shared HttpClient with the same 10 second request timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Last successfully fetched realm list, replayed when the host is unreachable.</summary>
    public static string CachePath => Path.Combine(LauncherConfig.ConfigDirectory, "realms-cache.json");

    /// <summary>
    /// Never throws: always returns either fresh realms or a cached (stale) copy. Same caveat
    /// as NewsClient.FetchAsync - the cache only helps if the launcher has fetched the realms at
    /// least once before going offline; a brand-new cold start offline can still show empty.
    /// </summary>
    public async Task<RealmsResult> FetchAsync(string url, CancellationToken ct = default)
    {
        try
        {
            // Network errors, non-success status codes and the timeout all throw here and fall
            // through to the cached copy.
            var json = await Http.GetStringAsync(url, ct);
            // An empty realm list is valid, so a missing key is not a failure - only a body
            // that isn't valid JSON or is null counts as a failed fetch.
            var env = JsonSerializer.Deserialize<RealmsEnvelope>(json, JsonOpts)
                      ?? throw new InvalidDataException("Realm list was empty.");
            try
            {
                Directory.CreateDirectory(LauncherConfig.ConfigDirectory);
                // Cancelling during this write is swallowed with the other cache errors, so the
                // fresh realms are still returned.
                await File.WriteAllTextAsync(CachePath, json, ct);
            }
            catch
            {
                // A failed cache write shouldn't fail an otherwise-successful fetch.
            }
            return new RealmsResult(env.Realms, IsStale: false, Error: null);
        }
        catch (Exception ex)
        {
            IReadOnlyList<Realm>? cached = TryLoadCache();
            // A missing or corrupt cache still produces a stale, empty realm list rather than an
            // exception.
            return new RealmsResult(cached ?? Array.Empty<Realm>(), IsStale: true, Error: ex.Message);
        }
    }

    private static List<Realm>? TryLoadCache()
    {
        try
        {
            if (!File.Exists(CachePath)) return null;
            // A cache file holding JSON null deserializes to null and is treated the same as no
            // cache.
            return JsonSerializer.Deserialize<RealmsEnvelope>(File.ReadAllText(CachePath), JsonOpts)?.Realms;
        }
        catch
        {
            return null;
        }
    }
}
