using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using TempestLauncher.Core.Configuration;

namespace TempestLauncher.Core.Net;

/// <summary>One news story.</summary>
public sealed class NewsEntry
{
    [JsonPropertyName("id")]    public string Id { get; init; } = "";
    [JsonPropertyName("title")] public string Title { get; init; } = "";
    [JsonPropertyName("date")]  public string Date { get; init; } = "";
    [JsonPropertyName("body")]  public string Body { get; init; } = "";
}

internal sealed class NewsEnvelope
{
    [JsonPropertyName("updated")] public string Updated { get; set; } = "";
    [JsonPropertyName("items")]   public List<NewsEntry> Items { get; set; } = new();
}

/// <summary>
/// Outcome of fetching the news feed. On failure, the last good copy cached in the
/// launcher's config directory is returned with IsStale set.
/// </summary>
public sealed record NewsResult(IReadOnlyList<NewsEntry> Items, bool IsStale, string? Error);

public sealed class NewsClient
{
    /// <summary>
    /// Shared for the process so repeated fetches reuse connections; the 10 second timeout applies
    /// to each request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Last successfully fetched news feed, replayed when the host is unreachable.</summary>
    public static string CachePath => Path.Combine(LauncherConfig.ConfigDirectory, "news-cache.json");

    /// <summary>
    /// Never throws: always returns either fresh items or a cached (stale) copy.
    /// The cache only helps if the launcher has fetched it at least once before going offline.
    /// </summary>
    public async Task<NewsResult> FetchAsync(string url, CancellationToken ct = default)
    {
        try
        {
            var json = await Http.GetStringAsync(url, ct);
            // Any valid JSON object deserializes, so a body without an items key yields an empty
            // list and still counts as a fresh fetch.
            var env = JsonSerializer.Deserialize<NewsEnvelope>(json, JsonOpts)
                      ?? throw new InvalidDataException("News feed was empty.");
            try
            {
                Directory.CreateDirectory(LauncherConfig.ConfigDirectory);
                // The raw response text is cached, not the parsed envelope, so the cache is only
                // written after it has parsed once.
                await File.WriteAllTextAsync(CachePath, json, ct);
            }
            catch
            {
                // A failed cache write shouldn't fail an otherwise-successful fetch.
            }
            return new NewsResult(env.Items, IsStale: false, Error: null);
        }
        catch (Exception ex)
        {
            // Fresh items are never merged with the cache: on any failure the whole cached list is
            // returned instead.
            IReadOnlyList<NewsEntry>? cached = TryLoadCache();
            // With no usable cache the result is an empty list that is still marked stale and
            // carries the error text.
            return new NewsResult(cached ?? Array.Empty<NewsEntry>(), IsStale: true, Error: ex.Message);
        }
    }

    private static List<NewsEntry>? TryLoadCache()
    {
        try
        {
            if (!File.Exists(CachePath)) return null;
            // An unreadable or corrupt cache gives null here, which the caller turns into an empty
            // list.
            return JsonSerializer.Deserialize<NewsEnvelope>(File.ReadAllText(CachePath), JsonOpts)?.Items;
        }
        catch
        {
            return null;
        }
    }
}
