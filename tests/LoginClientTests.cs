/*
 * Tests LoginClient over TLS against a TlsResponder, which completes Request with the JSON it
 * received and then writes the scripted reply pieces, 50 ms apart. The tests check which fields
 * each command sends, how result codes map to Success, Code and Message, and that error_message
 * overrides the code. They also check that a reply split across two writes still parses and that a
 * silent server ends in the timeout message.
 */
using System.Text.Json;
using TempestLauncher.Core.Models;
using TempestLauncher.Core.Net;

namespace TempestLauncher.Core.Tests;

/// <summary>LoginClient against a TLS responder; the test host trusts it through SSL_CERT_FILE.</summary>
public sealed class LoginClientTests
{
    /// <summary>
    /// Every test uses the responder's own loopback port; "1.0.0" is what goes out as "version".
    /// </summary>
    private static ServerProfile Profile(TlsResponder server)
        => new() { Host = "localhost", AuthPort = server.Port, Version = "1.0.0" };

    [Fact]
    public async Task LoginSendsTheTrustFieldsAndReadsTheSession()
    {
        using var server = new TlsResponder(
            """{"result":1,"account_id":42,"session_hash":[1,2,255],"trust_token":"tt"}""");
        // The fourth argument is sent as "otp".
        var result = await new LoginClient().LoginAsync(Profile(server), "alice", "pw", "123456");

        Assert.True(result.Success, result.Message);
        // By the time LoginAsync has returned, the responder has parsed the request, so this await
        // does not block.
        JsonElement sent = await server.Request.Task;
        Assert.Equal("alice", sent.GetProperty("username").GetString());
        Assert.Equal("pw", sent.GetProperty("password").GetString());
        Assert.Equal("123456", sent.GetProperty("otp").GetString());
        Assert.Equal("", sent.GetProperty("new_password").GetString());
        Assert.Equal("1.0.0", sent.GetProperty("version").GetString());
        // The commands go out as the enum's integer values: Login 0, CreateAccount 1,
        // ChangePassword 2.
        Assert.Equal(0, sent.GetProperty("command").GetInt32());
        Assert.Equal("", sent.GetProperty("trust_token").GetString());
        // A login with no trust token sends "" and false rather than leaving the trust fields out.
        Assert.False(sent.GetProperty("trust_this_computer").GetBoolean());

        Assert.Equal(LoginResultCode.LoginSuccess, result.Code);
        Assert.Equal("Login successful.", result.Message);
        Assert.Equal(42u, result.AccountId);
        // The session_hash array of numbers [1,2,255] becomes the bytes 1, 2 and 255.
        Assert.Equal(new byte[] { 1, 2, 255 }, result.SessionHash);
        Assert.Equal("tt", result.TrustToken);
    }

    [Fact]
    public async Task CreateAccountSendsItsCommandWithoutTrustFields()
    {
        // A result of 16 is 0x10, CreateSuccess.
        using var server = new TlsResponder("""{"result":16}""");
        var result = await new LoginClient().CreateAccountAsync(Profile(server), "bob", "pw");

        Assert.True(result.Success, result.Message);
        JsonElement sent = await server.Request.Task;
        Assert.Equal(1, sent.GetProperty("command").GetInt32());
        Assert.Equal("bob", sent.GetProperty("username").GetString());
        // Unlike a login, creating an account sends no trust fields at all.
        Assert.False(sent.TryGetProperty("trust_token", out _));
        Assert.Equal("Account created successfully.", result.Message);
    }

    [Fact]
    public async Task ChangePasswordSendsTheCurrentAndNewPasswords()
    {
        // A result of 32 is 0x20, PasswordChanged.
        using var server = new TlsResponder("""{"result":32}""");
        var result = await new LoginClient().ChangePasswordAsync(Profile(server), "bob", "old", "new");

        Assert.True(result.Success, result.Message);
        JsonElement sent = await server.Request.Task;
        Assert.Equal(2, sent.GetProperty("command").GetInt32());
        Assert.Equal("old", sent.GetProperty("password").GetString());
        Assert.Equal("new", sent.GetProperty("new_password").GetString());
        Assert.False(sent.TryGetProperty("trust_this_computer", out _));
        Assert.Equal(LoginResultCode.PasswordChanged, result.Code);
        Assert.Equal("Password changed successfully.", result.Message);
    }

    /// <summary>
    /// All cases go through LoginAsync, so the create and change-password codes 17 (0x11) and 33
    /// (0x21) still get their own messages after a login. A code of 7 has no enum member and is
    /// shown in hex. A null code sends "{}", whose missing result reads as 0.
    /// </summary>
    [Theory]
    [InlineData(2, "Incorrect account name or password.")]
    [InlineData(3, "That account is already logged in.")]
    [InlineData(4, "Loader version mismatch; check with your provider.")]
    [InlineData(17, "That account name is already taken.")]
    [InlineData(33, "Password change failed.")]
    [InlineData(7, "Unexpected server response (result=0x07).")]
    [InlineData(null, "Unexpected server response (result=0x00).")]
    public async Task EachFailureCodeHasItsMessage(int? code, string message)
    {
        // In the $$ raw string, {{code}} is interpolated and the single braces are literal, so 17
        // gives {"result":17}.
        using var server = new TlsResponder(code is null ? "{}" : $$"""{"result":{{code}}}""");
        var result = await new LoginClient().LoginAsync(Profile(server), "alice", "pw");
        Assert.False(result.Success);
        Assert.Equal(message, result.Message);
    }

    [Fact]
    public async Task AnErrorMessageWinsOverTheCode()
    {
        // A result of 1 alone would be LoginSuccess, but an error_message turns the reply into a
        // failure carrying that text.
        using var server = new TlsResponder("""{"result":1,"error_message":"Banned."}""");
        var result = await new LoginClient().LoginAsync(Profile(server), "alice", "pw");
        Assert.False(result.Success);
        Assert.Equal("Banned.", result.Message);
    }

    [Fact]
    public async Task AReplyInTwoPiecesStillParses()
    {
        // The reply is split inside the key "account_id", so the client has to keep reading until
        // the JSON is complete; AccountId 9 proves that both pieces were joined.
        using var server = new TlsResponder("""{"result":1,"acc""", """ount_id":9}""");
        var result = await new LoginClient().LoginAsync(Profile(server), "alice", "pw");
        Assert.True(result.Success, result.Message);
        Assert.Equal(9u, result.AccountId);
    }

    [Fact]
    public async Task AServerThatNeverAnswersTimesOut()
    {
        using var server = new TlsResponder();
        // With no reply pieces, the responder holds the connection open after reading the request,
        // so only the one-second timeout ends the call.
        var result = await new LoginClient(TimeSpan.FromSeconds(1)).LoginAsync(Profile(server), "alice", "pw");
        Assert.False(result.Success);
        Assert.Equal("Connection or login timed out.", result.Message);
    }
}
