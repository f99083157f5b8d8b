namespace TempestLauncher.Core.Models;

/// <summary>What a request to the auth server asks for; sent as its integer value.</summary>
public enum LoginCommand
{
    Login,
    CreateAccount,
    ChangePassword,
}

/// <summary>
/// The auth server's "result" codes. A reply without "result" reads as 0, so 0 is Unknown and
/// never a success; codes with no member here are reported as unexpected.
/// </summary>
public enum LoginResultCode
{
    Unknown = 0,
    LoginSuccess = 0x01,
    LoginError = 0x02,
    AlreadyLoggedIn = 0x03,
    VersionMismatch = 0x04,
    CreateSuccess = 0x10,
    CreateError = 0x11,
    PasswordChanged = 0x20,
    PasswordChangeFailed = 0x21,
}

/// <summary>Outcome of one auth server exchange, with the text to show the user.</summary>
public sealed class LoginResult
{
    public bool Success { get; init; }
    public LoginResultCode Code { get; init; }
    public string Message { get; init; } = "";
    public uint AccountId { get; init; }
    /// <summary>Null when a successful login's reply carried no session_hash array.</summary>
    public byte[]? SessionHash { get; init; }
    public string? TrustToken { get; init; }

    public static LoginResult Ok(LoginResultCode code, string message)
        => new() { Success = true, Code = code, Message = message };

    public static LoginResult Fail(LoginResultCode code, string message)
        => new() { Success = false, Code = code, Message = message };
}
