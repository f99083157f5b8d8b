using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TempestLauncher.Core.Net;

/// <summary>
/// Per-service health from the launcher's /health endpoint: the launcher always answers,
/// and login/search/game report their own reachability independently.
/// </summary>
public sealed record HealthResult(bool Reachable, bool Login, bool Search, bool Game)
{
    /// <summary>True only when the launcher is up AND login and the game server both are.</summary>
    public bool CanPlay => Reachable && Login && Game;

    /// <summary>True when play is possible but the search/lookup service is down (degraded mode).</summary>
    public bool SearchDown => CanPlay && !Search;

    /// <summary>Fully unreachable (launcher /health didn't answer).</summary>
    public static readonly HealthResult Unreachable = new(false, false, false, false);
}

public sealed class HealthClient
{
    /// <summary>
    /// Each HealthClient owns its own client with an 8-second timeout; a timeout counts as
    /// unreachable.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };

    // A service counts as up only when its field is a bare JSON true.
    private static bool Flag(string name, JsonElement root)
    {
        // A missing field counts as down, the same as false.
        if (!root.TryGetProperty(name, out var el)) return false;
        // Strings such as "true" or numbers such as 1 count as down.
        return el.ValueKind == JsonValueKind.True;
    }

    /// <summary>Never throws — treats any failure as "launcher unreachable".</summary>
    public async Task<HealthResult> CheckAsync(string url, CancellationToken ct = default)
    {
        try
        {
            // A non-success status makes GetStringAsync throw, so any error response is reported
            // as fully unreachable.
            string json = await _http.GetStringAsync(url, ct);
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // Once the body parses as JSON, Reachable is true even if every service flag is false.
            return new HealthResult(
                Reachable: true,
                Login: Flag("login", root),
                Search: Flag("search", root),
                Game: Flag("game", root));
        }
        catch
        {
            return HealthResult.Unreachable;
        }
    }
}
