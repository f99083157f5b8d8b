/*
 * Tests AccountApiClient against one HttpResponder per test, which answers every request with a
 * fixed status and body and records the path, the X-Launcher-Token header and the JSON body. Each
 * of the three calls is checked for the endpoint path it posts to, the token, the fields it sends
 * and the record it builds from the reply. Failures are checked to come back as results with Ok
 * false and an error text rather than as exceptions: a JSON error body, a body that is not JSON,
 * and a port where nothing listens.
 */
using TempestLauncher.Core.Net;

namespace TempestLauncher.Core.Tests;

/// <summary>AccountApiClient against an HTTP responder standing for the account server.</summary>
public sealed class AccountApiClientTests
{
    [Fact]
    public async Task RegisterPostsTheAccountWithTheToken()
    {
        using var server = new HttpResponder(
            """{"ok":true,"account_id":7,"email_verified":false,"message":"Created."}""");
        // The responder's Url ends in "/", so a base of Url + "accounts/" gives the path
        // "/accounts/register-api", while the later tests pass the bare Url and get
        // "/account-status-api".
        var result = await new AccountApiClient(server.Url + "accounts/", "tok")
            .RegisterAsync("alice", "a@example.test", "pw");

        Assert.Equal("/accounts/register-api", server.Path);
        // The token passed as the constructor's second argument is read by the responder from the
        // X-Launcher-Token header.
        Assert.Equal("tok", server.Token);
        Assert.Equal("alice", server.Request.GetProperty("username").GetString());
        Assert.Equal("a@example.test", server.Request.GetProperty("email").GetString());
        Assert.Equal("pw", server.Request.GetProperty("password").GetString());
        // Record equality compares every positional value, so this also proves that Error stays
        // null on success.
        Assert.Equal(new RegisterResult(true, 7, false, "Created.", null), result);
    }

    [Fact]
    public async Task GetStatusPostsTheNameAndReadsTheFlags()
    {
        using var server = new HttpResponder(
            """{"ok":true,"exists":true,"has_email":true,"email_verified":true}""");
        var result = await new AccountApiClient(server.Url, "tok").GetStatusAsync("alice");

        Assert.Equal("/account-status-api", server.Path);
        Assert.Equal("tok", server.Token);
        Assert.Equal("alice", server.Request.GetProperty("username").GetString());
        Assert.Equal(new AccountStatus(true, true, true, true, null), result);
    }

    [Fact]
    public async Task ResendPostsTheCredentialsAndReadsSent()
    {
        using var server = new HttpResponder(
            """{"ok":true,"email_verified":false,"sent":true,"message":"Mail sent."}""");
        var result = await new AccountApiClient(server.Url, "tok").ResendVerificationAsync("alice", "pw");

        Assert.Equal("/resend-verification-api", server.Path);
        Assert.Equal("tok", server.Token);
        Assert.Equal("pw", server.Request.GetProperty("password").GetString());
        Assert.Equal(new ResendResult(true, false, true, "Mail sent.", null), result);
    }

    [Fact]
    public async Task FailuresComeBackAsResultsWithTheirError()
    {
        // A 409 whose body is still JSON gives the body's own error text, not a generic message.
        using var server = new HttpResponder("""{"ok":false,"error":"Name taken."}""") { Status = 409 };
        var client = new AccountApiClient(server.Url);
        var taken = await client.RegisterAsync("alice", "a@example.test", "pw");
        Assert.False(taken.Ok);
        Assert.Equal("Name taken.", taken.Error);

        // The responder's Status and Body are read on each request, so changing them here changes
        // the next reply. An HTML body with 502 gives the generic text carrying the status code.
        server.Status = 502;
        server.Body = "<html>Bad gateway</html>";
        var garbled = await client.GetStatusAsync("alice");
        Assert.False(garbled.Ok);
        Assert.Equal("Unexpected server response (502).", garbled.Error);

        // FreePort's port has no listener, so the connection fails; only the fixed prefix is
        // checked because the rest comes from the failure itself.
        var unreachable = await new AccountApiClient($"http://127.0.0.1:{HttpResponder.FreePort()}")
            .ResendVerificationAsync("alice", "pw");
        Assert.False(unreachable.Ok);
        Assert.StartsWith("Couldn't reach the server: ", unreachable.Error);
    }
}
