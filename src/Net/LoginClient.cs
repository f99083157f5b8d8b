/*
 * Runs one request/response exchange with the auth server for logging in, creating an account or
 * changing a password. The three public methods differ only in the command and which fields they
 * fill, and all go through SendAsync. SendAsync connects over TCP, completes a TLS handshake,
 * writes one JSON object and reads back bytes until they form a complete JSON document. Parse then
 * turns that reply into a LoginResult. No exception leaves the class, because every failure
 * becomes a failed LoginResult with an explanatory message.
 */
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using TempestLauncher.Core.Models;

namespace TempestLauncher.Core.Net;

/// <summary>
/// Talks to the auth server: TLS, then a JSON request, then a JSON response, over the auth port.
/// The server certificate is validated by the platform against the server's host name.
/// </summary>
public sealed class LoginClient
{
    /// <summary>
    /// Budget for one whole exchange, from connect through reading the reply, not for each network
    /// call separately.
    /// </summary>
    private readonly TimeSpan _timeout;

    public LoginClient(TimeSpan? timeout = null) => _timeout = timeout ?? TimeSpan.FromSeconds(10);

    public Task<LoginResult> LoginAsync(ServerProfile server, string username, string password,
        string otp = "", CancellationToken ct = default)
        => SendAsync(server, LoginCommand.Login, username, password, otp, "", ct);

    public Task<LoginResult> CreateAccountAsync(ServerProfile server, string username, string password,
        CancellationToken ct = default)
        => SendAsync(server, LoginCommand.CreateAccount, username, password, "", "", ct);

    public Task<LoginResult> ChangePasswordAsync(ServerProfile server, string username,
        string currentPassword, string newPassword, CancellationToken ct = default)
        => SendAsync(server, LoginCommand.ChangePassword, username, currentPassword, "", newPassword, ct);

    /// <summary>
    /// Unused fields are sent as empty strings rather than left out, so every request has the same
    /// set of keys; only the trust fields vary by command.
    /// </summary>
    private async Task<LoginResult> SendAsync(ServerProfile server, LoginCommand command,
        string username, string password, string otp, string newPassword, CancellationToken ct)
    {
        // The linked source cancels when either the caller's token fires or the timeout elapses,
        // and one token then covers connect, handshake, write and read.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_timeout);
        var token = cts.Token;

        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(server.Host, server.AuthPort, token);

            // With leaveInnerStreamOpen false, disposing the TLS stream also closes the socket's
            // network stream; the usings dispose ssl before tcp.
            await using var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = server.Host
            }, token);

            var payload = new Dictionary<string, object>
            {
                ["username"] = username,
                ["password"] = password,
                ["otp"] = otp ?? "",
                ["new_password"] = newPassword ?? "",
                ["version"] = server.Version,
                ["command"] = (int)command,
            };
            // The trust fields go only with Login, and always as an empty token with trust turned
            // off.
            if (command == LoginCommand.Login)
            {
                payload["trust_token"] = "";
                payload["trust_this_computer"] = false;
            }

            // The JSON goes out with no length prefix or terminator, so the reply is framed only
            // by ReadJsonAsync waiting until its bytes parse.
            var json = JsonSerializer.SerializeToUtf8Bytes(payload);
            await ssl.WriteAsync(json, token);
            await ssl.FlushAsync(token);

            using var doc = await ReadJsonAsync(ssl, token);
            return Parse(doc);
        }
        catch (OperationCanceledException)
        {
            return LoginResult.Fail(LoginResultCode.Unknown, "Connection or login timed out.");
        }
        catch (Exception ex)
        {
            return LoginResult.Fail(LoginResultCode.Unknown, $"Connection error: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads from the TLS stream until the bytes received so far parse as a JSON document,
    /// so a short read doesn't truncate the response.
    /// </summary>
    private static async Task<JsonDocument> ReadJsonAsync(SslStream ssl, CancellationToken ct)
    {
        // Each read appends to ms, and the whole buffer is parsed again after every chunk. For
        // example, if a reply arrives in two reads, the first parse fails and the second succeeds.
        var buffer = new byte[8192];
        using var ms = new MemoryStream();
        while (true)
        {
            var n = await ssl.ReadAsync(buffer.AsMemory(), ct);
            // A zero-byte read means the server closed the connection; any bytes still unparsed
            // then go to one last parse, which throws if they are incomplete.
            if (n <= 0) break;
            ms.Write(buffer, 0, n);
            if (TryParse(ms, out var doc)) return doc;
        }
        // Final attempt with whatever we have.
        return JsonDocument.Parse(ms.ToArray());
    }

    private static bool TryParse(MemoryStream ms, out JsonDocument doc)
    {
        try
        {
            doc = JsonDocument.Parse(ms.ToArray());
            return true;
        }
        catch (JsonException)
        {
            // Placeholder only; callers use doc only when the method returns true.
            doc = null!;
            return false;
        }
    }

    private static LoginResult Parse(JsonDocument doc)
    {
        var root = doc.RootElement;

        // A non-empty error_message takes precedence over the result code.
        if (root.TryGetProperty("error_message", out var emEl) && emEl.ValueKind == JsonValueKind.String)
        {
            var text = emEl.GetString() ?? "";
            if (!string.IsNullOrWhiteSpace(text))
                return LoginResult.Fail(LoginResultCode.Unknown, text);
        }

        // A missing result becomes 0, and any integer is cast to the enum without a check, so
        // unknown values fall to the default case.
        var resultInt = root.TryGetProperty("result", out var r) ? r.GetInt32() : 0;
        var code = (LoginResultCode)resultInt;

        switch (code)
        {
            case LoginResultCode.LoginSuccess:
                // A missing account_id gives 0 and a missing session_hash gives null, so a success
                // reply can still lack both.
                var accountId = root.TryGetProperty("account_id", out var ai) ? ai.GetUInt32() : 0;
                var sessionHash = ReadByteArray(root, "session_hash");
                var trustToken = root.TryGetProperty("trust_token", out var tt) && tt.ValueKind == JsonValueKind.String
                    ? tt.GetString()
                    : null;
                return new LoginResult
                {
                    Success = true,
                    Code = code,
                    Message = "Login successful.",
                    AccountId = accountId,
                    SessionHash = sessionHash,
                    TrustToken = trustToken,
                };

            case LoginResultCode.LoginError:
                return LoginResult.Fail(code, "Incorrect account name or password.");
            case LoginResultCode.AlreadyLoggedIn:
                return LoginResult.Fail(code, "That account is already logged in.");
            case LoginResultCode.VersionMismatch:
                return LoginResult.Fail(code, "Loader version mismatch; check with your provider.");
            // Create/ChangePassword use the same response parser as Login, but their own result codes.
            case LoginResultCode.CreateSuccess:
                return LoginResult.Ok(code, "Account created successfully.");
            case LoginResultCode.CreateError:
                return LoginResult.Fail(code, "That account name is already taken.");
            case LoginResultCode.PasswordChanged:
                return LoginResult.Ok(code, "Password changed successfully.");
            case LoginResultCode.PasswordChangeFailed:
                return LoginResult.Fail(code, "Password change failed.");

            default:
                // X2 formats at least two hex digits, so 5 shows as 0x05 and 26 as 0x1A.
                return LoginResult.Fail(code, $"Unexpected server response (result=0x{resultInt:X2}).");
        }
    }

    /// <summary>
    /// Returns null when the property is absent or not an array. Each element goes through GetInt32
    /// and is then cast to a byte.
    /// </summary>
    private static byte[]? ReadByteArray(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Array) return null;
        var bytes = new byte[el.GetArrayLength()];
        var i = 0;
        foreach (var v in el.EnumerateArray()) bytes[i++] = (byte)v.GetInt32();
        return bytes;
    }
}
