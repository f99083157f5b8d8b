// Stand-in for the account database behind the account and auth servers: in memory, gone when
// the stand-in stops.
namespace TempestLauncher.Stubs;

/// <summary>One account; mail is never verified here, as no mail is really sent.</summary>
public sealed class Account
{
    public int Id { get; init; }
    public string Username { get; init; } = "";
    public string Email { get; init; } = "";
    public string Password { get; set; } = "";
    public bool EmailVerified { get; init; }
}

/// <summary>The accounts that the account API and the auth server share, by name.</summary>
public sealed class Accounts
{
    private readonly Dictionary<string, Account> _byName = new();

    public Account? Find(string name)
    {
        lock (_byName) return _byName.GetValueOrDefault(name);
    }

    /// <summary>Null when the name is empty or taken.</summary>
    public Account? Create(string name, string email, string password)
    {
        lock (_byName)
        {
            if (name.Length == 0 || _byName.ContainsKey(name)) return null;
            var account = new Account { Id = _byName.Count + 1, Username = name, Email = email, Password = password };
            _byName[name] = account;
            return account;
        }
    }

    /// <summary>The account when the name exists and the password matches, else null.</summary>
    public Account? Check(string name, string password)
        => Find(name) is { } a && a.Password == password ? a : null;
}
