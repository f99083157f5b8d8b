// Stand-in for the launcher web server (health, news, realms, update manifest, served from the
// files in data/) and for the account server's JSON API, over the in-memory accounts.
using System.Net;
using System.Text;
using System.Text.Json;

namespace TempestLauncher.Stubs;

/// <summary>Answers the GETs and POSTs that the library's HTTP clients send.</summary>
public sealed class WebServer(Accounts accounts, int port)
{
    private static readonly string[] Files = ["health", "news", "realms", "update"];

    public async Task RunAsync()
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        while (true)
        {
            var ctx = await listener.GetContextAsync();
            _ = Task.Run(() => Answer(ctx));
        }
    }

    private async Task Answer(HttpListenerContext ctx)
    {
        string path = ctx.Request.Url!.AbsolutePath.Trim('/');
        string reply;
        if (ctx.Request.HttpMethod == "GET" && Files.Contains(path))
        {
            // The build copies stubs/data beside the program, so an edit there shows after a restart.
            reply = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "data", path + ".json"));
        }
        else if (ctx.Request.HttpMethod == "POST" && path.StartsWith("accounts/"))
        {
            using var body = await JsonDocument.ParseAsync(ctx.Request.InputStream);
            reply = JsonSerializer.Serialize(AccountApi(path["accounts/".Length..], body.RootElement));
        }
        else
        {
            ctx.Response.StatusCode = 404;
            reply = """{"ok":false,"error":"Not found."}""";
        }
        Console.WriteLine($"{ctx.Request.HttpMethod} /{path} -> {ctx.Response.StatusCode}");
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
        ctx.Response.Close();
    }

    private object AccountApi(string endpoint, JsonElement req)
    {
        string Field(string name) => req.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
        string name = Field("username");
        switch (endpoint)
        {
            case "register-api":
                return accounts.Create(name, Field("email"), Field("password")) is { } created
                    ? new { ok = true, account_id = created.Id, email_verified = false, message = "Account created." }
                    : new { ok = false, error = name.Length == 0 ? "A name is required." : "That name is taken." };
            case "account-status-api":
                var found = accounts.Find(name);
                return new { ok = true, exists = found is not null, has_email = found?.Email.Length > 0,
                             email_verified = found?.EmailVerified ?? false };
            case "resend-verification-api":
                if (accounts.Check(name, Field("password")) is not { } account)
                    return new { ok = false, error = "Incorrect account name or password." };
                // There is no mail service: the mail goes to the console.
                Console.WriteLine($"Mail to {account.Email}: verify the account {account.Username}.");
                return new { ok = true, email_verified = account.EmailVerified, sent = true, message = "Verification mail sent." };
            default:
                return new { ok = false, error = "Unknown endpoint." };
        }
    }
}
