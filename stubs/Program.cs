// Stand-in for the launcher's servers, not a rebuild of them: the launcher web server, the
// account server's JSON API and the TLS auth server, on localhost, over one set of in-memory
// accounts, so that the library's clients and the example can run on this machine.
using TempestLauncher.Stubs;

int httpPort = args.Length > 0 ? int.Parse(args[0]) : 5080;
int authPort = args.Length > 1 ? int.Parse(args[1]) : 5443;
string version = args.Length > 2 ? args[2] : "1.0.0";

var accounts = new Accounts();
var web = new WebServer(accounts, httpPort);
var auth = new AuthServer(accounts, authPort, version);
Console.WriteLine($"Launcher web and account API on http://localhost:{httpPort}/ (accounts under /accounts)");
Console.WriteLine($"Auth server on localhost:{authPort} (TLS), expecting version {version}. Ctrl+C stops.");
await Task.WhenAll(web.RunAsync(), auth.RunAsync());
