/*
 * Wraps three account-server endpoints. Each public method sends a JSON body through PostAsync and
 * maps the reply into its own result record. PostAsync adds the token header, posts to the base
 * URL plus path, and reads every reply into one flat ApiResponse, so fields an endpoint omits keep
 * their defaults (false, 0, null). Network errors, cancellation and unparseable bodies come back
 * as results with Ok false and an Error message, not as exceptions.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace TempestLauncher.Core.Net;

public sealed record RegisterResult(bool Ok, int AccountId, bool EmailVerified,
                                    string Message, string? Error);

public sealed record AccountStatus(bool Ok, bool Exists, bool HasEmail,
                                   bool EmailVerified, string? Error);

public sealed record ResendResult(bool Ok, bool EmailVerified, bool Sent,
                                  string Message, string? Error);

/// <summary>
/// Client for the account server's JSON endpoints. Create/status/resend only.
/// </summary>
public sealed class AccountApiClient
{
    /// <summary>
    /// Shared static client used by every instance; hitting the 15-second timeout raises an
    /// exception that PostAsync catches and turns into an error result.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly JsonSerializerOptions JsonOpts =
        new() { PropertyNameCaseInsensitive = true };

    // Wire shape — a flat union of the fields any of the three endpoints can return.
    private sealed class ApiResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("account_id")] public int AccountId { get; set; }
        [JsonPropertyName("email_verified")] public bool EmailVerified { get; set; }
        [JsonPropertyName("exists")] public bool Exists { get; set; }
        [JsonPropertyName("has_email")] public bool HasEmail { get; set; }
        [JsonPropertyName("sent")] public bool Sent { get; set; }
    }

    private readonly string _baseUrl;
    private readonly string _token;

    public AccountApiClient(string? baseUrl = null, string? token = null)
    {
        _baseUrl = (baseUrl ?? "https://accounts.example/accounts").TrimEnd('/');
        _token = token ?? "YOUR_LAUNCHER_TOKEN";
    }

    public async Task<RegisterResult> RegisterAsync(string username, string email,
                                                    string password, CancellationToken ct = default)
    {
        var r = await PostAsync("register-api", new { username, email, password }, ct);
        // A missing message becomes "" so Message is never null; Error stays nullable.
        return new RegisterResult(r.Ok, r.AccountId, r.EmailVerified, r.Message ?? "", r.Error);
    }

    public async Task<AccountStatus> GetStatusAsync(string username, CancellationToken ct = default)
    {
        var r = await PostAsync("account-status-api", new { username }, ct);
        return new AccountStatus(r.Ok, r.Exists, r.HasEmail, r.EmailVerified, r.Error);
    }

    public async Task<ResendResult> ResendVerificationAsync(string username, string password,
                                                             CancellationToken ct = default)
    {
        var r = await PostAsync("resend-verification-api", new { username, password }, ct);
        return new ResendResult(r.Ok, r.EmailVerified, r.Sent, r.Message ?? "", r.Error);
    }

    private async Task<ApiResponse> PostAsync(string path, object payload, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/" + path);
            req.Headers.Add("X-Launcher-Token", _token);
            req.Content = JsonContent.Create(payload);

            using var resp = await Http.SendAsync(req, ct);
            string body = await resp.Content.ReadAsStringAsync(ct);
            // Any parseable JSON body is returned whatever the HTTP status, so a server's own
            // error text in a 4xx reply reaches the caller.
            var parsed = TryParse(body);
            if (parsed is not null) return parsed;

            // Reached only when the body is not usable JSON; the numeric status code is the only
            // detail kept.
            return new ApiResponse { Ok = false, Error = $"Unexpected server response ({(int)resp.StatusCode})." };
        }
        catch (Exception ex)
        {
            // Cancellation through ct also lands here, as an error result rather than a thrown
            // exception.
            return new ApiResponse { Ok = false, Error = "Couldn't reach the server: " + ex.Message };
        }
    }

    private static ApiResponse? TryParse(string body)
    {
        // A literal "null" body deserializes to null and so is handled like an unparseable body.
        try { return JsonSerializer.Deserialize<ApiResponse>(body, JsonOpts); }
        catch { return null; }
    }
}
