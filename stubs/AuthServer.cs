// Stand-in for the TLS auth server: one JSON request, one JSON reply, over the in-memory
// accounts, with the self-signed certificate localhost.pem and its key localhost.key.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using TempestLauncher.Core.Models;

namespace TempestLauncher.Stubs;

/// <summary>Answers LoginClient's login, create-account and change-password requests.</summary>
public sealed class AuthServer(Accounts accounts, int port, string version)
{
    private readonly X509Certificate2 _cert = X509Certificate2.CreateFromPemFile(
        Path.Combine(AppContext.BaseDirectory, "localhost.pem"),
        Path.Combine(AppContext.BaseDirectory, "localhost.key"));

    public async Task RunAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        while (true)
        {
            var tcp = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(tcp));
        }
    }

    private async Task Serve(TcpClient tcp)
    {
        try
        {
            using (tcp)
            await using (var ssl = new SslStream(tcp.GetStream()))
            {
                await ssl.AuthenticateAsServerAsync(_cert);
                using var req = await ReadJsonAsync(ssl);
                await ssl.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(Answer(req.RootElement)));
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"auth connection failed: {ex.Message}");
        }
    }

    /// <summary>Reads until the bytes so far parse, as the request may come in several records.</summary>
    private static async Task<JsonDocument> ReadJsonAsync(SslStream ssl)
    {
        var buffer = new byte[8192];
        using var ms = new MemoryStream();
        while (true)
        {
            int n = await ssl.ReadAsync(buffer);
            if (n == 0) return JsonDocument.Parse(ms.ToArray());
            ms.Write(buffer, 0, n);
            try { return JsonDocument.Parse(ms.ToArray()); }
            catch (JsonException) { }
        }
    }

    private Dictionary<string, object> Answer(JsonElement req)
    {
        string Field(string name) => req.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
        string name = Field("username");
        var command = (LoginCommand)req.GetProperty("command").GetInt32();
        var account = accounts.Check(name, Field("password"));
        var reply = new Dictionary<string, object>();
        LoginResultCode code;
        switch (command)
        {
            case LoginCommand.Login:
                code = Field("version") != version ? LoginResultCode.VersionMismatch
                     : account is null ? LoginResultCode.LoginError : LoginResultCode.LoginSuccess;
                if (code == LoginResultCode.LoginSuccess)
                {
                    reply["account_id"] = account!.Id;
                    // byte[] would serialize as base64; the client reads an array of byte values.
                    reply["session_hash"] = RandomNumberGenerator.GetBytes(16).Select(b => (int)b).ToArray();
                }
                break;
            case LoginCommand.CreateAccount:
                code = accounts.Create(name, "", Field("password")) is null
                    ? LoginResultCode.CreateError : LoginResultCode.CreateSuccess;
                break;
            case LoginCommand.ChangePassword:
                if (account is not null) account.Password = Field("new_password");
                code = account is null ? LoginResultCode.PasswordChangeFailed : LoginResultCode.PasswordChanged;
                break;
            default:
                code = LoginResultCode.Unknown;
                break;
        }
        Console.WriteLine($"auth {command} {name} -> {code}");
        reply["result"] = (int)code;
        return reply;
    }
}
