/*
 * Tests the four launcher web clients against an HttpResponder or a port with no listener. The
 * constructor points XDG_CONFIG_HOME at a new temporary folder, which LauncherConfig's folder
 * comes from on Linux, so every test starts with no news or realm cache. Health tests check how
 * each flag is read and which replies count as unreachable. The news and realms tests drive one
 * client through a cold failure, a good fetch that writes the cache, and a failure that falls back
 * to that cache. The update tests compare the manifest version with VersionInfo.Current.
 */
using TempestLauncher.Core.Net;

namespace TempestLauncher.Core.Tests;

/// <summary>
/// The launcher web clients against an HTTP responder. The tests of a class run one at a time, so
/// each points the config directory, and with it the caches, at a new temporary folder.
/// </summary>
public sealed class WebClientTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so this runs once per test and each test gets
    /// its own folder.
    /// </summary>
    public WebClientTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
        Directory.CreateTempSubdirectory("tempest-tests").FullName);

    /// <summary>
    /// The port is freed before any request is made, so the fetch fails to connect and the client
    /// takes its failure path.
    /// </summary>
    private static string Unreachable => $"http://127.0.0.1:{HttpResponder.FreePort()}/";

    [Fact]
    public async Task HealthReadsEachServiceFlag()
    {
        using var server = new HttpResponder("""{"login":true,"search":false,"game":true}""");
        var health = await new HealthClient().CheckAsync(server.Url + "health");
        // The positional order is Reachable, Login, Search, Game. Search being down still allows
        // CanPlay but sets SearchDown.
        Assert.Equal(new HealthResult(true, true, false, true), health);
        Assert.True(health.CanPlay);
        Assert.True(health.SearchDown);
    }

    [Fact]
    public async Task HealthCountsAStringTrueAsDown()
    {
        // The string "true" is not the JSON value true, so Login reads false and CanPlay is false
        // even though search and game are up. The bare Url works because the responder answers any
        // path.
        using var server = new HttpResponder("""{"login":"true","search":true,"game":true}""");
        var health = await new HealthClient().CheckAsync(server.Url);
        Assert.True(health.Reachable);
        Assert.False(health.Login);
        Assert.False(health.CanPlay);
    }

    [Theory]
    [InlineData(500, """{"login":true,"search":true,"game":true}""")]
    [InlineData(200, "<html>maintenance</html>")]
    public async Task HealthIsUnreachableOnAnErrorOrABodyThatIsNotJson(int status, string body)
    {
        using var server = new HttpResponder(body) { Status = status };
        // Assert.Same requires the shared Unreachable instance itself: a 500 with valid JSON and a
        // 200 with HTML both give it.
        Assert.Same(HealthResult.Unreachable, await new HealthClient().CheckAsync(server.Url));
    }

    [Fact]
    public async Task NewsFallsBackToTheCacheOfTheLastGoodFetch()
    {
        // One client serves all three fetches, so the cache written by the good fetch is the one
        // read when the server later fails.
        var client = new NewsClient();
        // The temporary folder is new, so there is no cache yet: the result is empty, stale and
        // carries an error.
        var cold = await client.FetchAsync(Unreachable);
        Assert.Empty(cold.Items);
        Assert.True(cold.IsStale);
        Assert.NotNull(cold.Error);

        using var server = new HttpResponder(
            """{"updated":"2026-12-01","items":[{"id":"1","title":"Patch 1.1","date":"2026-12-01","body":"Notes"}]}""");
        var fresh = await client.FetchAsync(server.Url + "news");
        Assert.False(fresh.IsStale);
        Assert.Equal("Patch 1.1", Assert.Single(fresh.Items).Title);
        Assert.True(File.Exists(NewsClient.CachePath));

        // A 503 makes the client fall back to the cached "Patch 1.1", marked stale with an error.
        server.Status = 503;
        var stale = await client.FetchAsync(server.Url + "news");
        Assert.True(stale.IsStale);
        Assert.NotNull(stale.Error);
        Assert.Equal("Patch 1.1", Assert.Single(stale.Items).Title);
    }

    [Fact]
    public async Task RealmsFallBackToTheCacheOfTheLastGoodFetch()
    {
        var client = new RealmsClient();
        var cold = await client.FetchAsync(Unreachable);
        Assert.Empty(cold.Realms);
        Assert.True(cold.IsStale);
        Assert.NotNull(cold.Error);

        using var server = new HttpResponder(
            """{"realms":[{"name":"Tempest","host":"localhost","auth_port":5443}]}""");
        var fresh = await client.FetchAsync(server.Url + "realms");
        Assert.False(fresh.IsStale);
        var realm = Assert.Single(fresh.Realms);
        Assert.Equal(("Tempest", "localhost", 5443), (realm.Name, realm.Host, realm.AuthPort));
        Assert.True(File.Exists(RealmsClient.CachePath));

        // A body that is not JSON fails the same way as an error status and falls back to the
        // cached realm.
        server.Body = "not json";
        var stale = await client.FetchAsync(server.Url + "realms");
        Assert.True(stale.IsStale);
        Assert.NotNull(stale.Error);
        Assert.Equal("Tempest", Assert.Single(stale.Realms).Name);
    }

    [Fact]
    public async Task UpdateComparesTheManifestWithTheCurrentVersion()
    {
        var current = VersionInfo.Current;
        // Raising only Build gives a strictly newer three-part version, for example 1.2.3 becoming
        // 1.2.4, and Latest must equal it exactly.
        var newer = new Version(current.Major, current.Minor, current.Build + 1);
        using var server = new HttpResponder($$"""{"version":"{{newer}}","mandatory":true}""");
        var update = await new UpdateClient().FetchAsync(server.Url + "update");
        Assert.True(update.UpdateAvailable);
        Assert.True(update.Mandatory);
        Assert.Equal(newer, update.Latest);

        // An equal version is no update and, with Error null, not a failure either.
        server.Body = $$"""{"version":"{{current.ToString(3)}}"}""";
        var same = await new UpdateClient().FetchAsync(server.Url);
        Assert.False(same.UpdateAvailable);
        Assert.Null(same.Error);
    }

    [Fact]
    public async Task UpdateReportsNoUpdateOnABadManifestOrNoServer()
    {
        // Even with mandatory true, the one-part version "2" is rejected, so no update is offered.
        using var server = new HttpResponder("""{"version":"2","mandatory":true}""");
        var invalid = await new UpdateClient().FetchAsync(server.Url);
        Assert.False(invalid.UpdateAvailable);
        Assert.Equal("Invalid update manifest.", invalid.Error);

        // When the server cannot be reached, Mandatory is false as well, so a launcher is not
        // forced to update while offline.
        var offline = await new UpdateClient().FetchAsync(Unreachable);
        Assert.False(offline.UpdateAvailable);
        Assert.False(offline.Mandatory);
        Assert.NotNull(offline.Error);
    }
}
