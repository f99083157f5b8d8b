// The library's clients, each called once in the order a launcher uses them:
//   dotnet run --project example -- [launcher-url] [username] [password]
using TempestLauncher.Core;
using TempestLauncher.Core.Models;
using TempestLauncher.Core.Net;

string launcher = (args.Length > 0 ? args[0] : "http://localhost:5080").TrimEnd('/');
string username = args.Length > 1 ? args[1] : "sample";
string password = args.Length > 2 ? args[2] : "sample-password";

Console.WriteLine($"Tempest Launcher {VersionInfo.Display}");

var health = await new HealthClient().CheckAsync(launcher + "/health");
Console.WriteLine($"Health: reachable={health.Reachable} login={health.Login} search={health.Search} " +
                  $"game={health.Game} can play={health.CanPlay} search down={health.SearchDown}");

var news = await new NewsClient().FetchAsync(launcher + "/news");
Console.WriteLine($"News (stale={news.IsStale}{(news.Error is null ? "" : ", " + news.Error)}):");
foreach (var item in news.Items) Console.WriteLine($"  {item.Date} {item.Title}");

var realms = await new RealmsClient().FetchAsync(launcher + "/realms");
Console.WriteLine($"Realms (stale={realms.IsStale}{(realms.Error is null ? "" : ", " + realms.Error)}):");
foreach (var realm in realms.Realms) Console.WriteLine($"  {realm.Name} at {realm.Host}:{realm.AuthPort}");

var update = await new UpdateClient().FetchAsync(launcher + "/update");
Console.WriteLine(update.UpdateAvailable
    ? $"Update: {update.Latest} is available{(update.Mandatory ? " and mandatory" : "")}: {update.Manifest!.Url}"
    : $"Update: none{(update.Error is null ? "" : " (" + update.Error + ")")}");

var accounts = new AccountApiClient(launcher + "/accounts");
var status = await accounts.GetStatusAsync(username);
// Registration is tried only when the status call succeeded and the name is free; a failed status
// call skips it and is reported below.
if (status.Ok && !status.Exists)
{
    var registered = await accounts.RegisterAsync(username, $"{username}@example.test", password);
    Console.WriteLine($"Register {username}: {(registered.Ok ? registered.Message : registered.Error)}");
    // The status is asked again so that the flags printed next describe the account just created.
    status = await accounts.GetStatusAsync(username);
}
Console.WriteLine(status.Ok
    ? $"Account {username}: exists={status.Exists} has email={status.HasEmail} verified={status.EmailVerified}"
    : $"Account {username}: {status.Error}");
if (status.Ok && status.Exists && !status.EmailVerified)
{
    var resend = await accounts.ResendVerificationAsync(username, password);
    Console.WriteLine($"Resend verification: {(resend.Ok ? resend.Message : resend.Error)}");
}

// With no realm there is no host or port for a ServerProfile, so the sign-in step stops here.
if (realms.Realms.Count == 0)
{
    Console.WriteLine("Sign in: no realm to sign in to.");
    return;
}
var first = realms.Realms[0];
var server = new ServerProfile { Host = first.Host, AuthPort = first.AuthPort, Version = VersionInfo.Current.ToString(3) };
var login = await new LoginClient().LoginAsync(server, username, password);
Console.WriteLine($"Sign in to {first.Name}: {login.Message} (account id {login.AccountId})");
