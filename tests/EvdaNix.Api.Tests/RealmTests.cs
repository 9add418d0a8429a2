/*
 * Checks the realm list, status and lookup endpoints. The seed has three realmlist rows and a
 * wotlk characters table with one soft-deleted character: Outland is hidden and Broken Isles has
 * project_enabled set to 0. Before each test the constructor clears realmlist and every
 * expansion's characters table, so the counts depend only on these rows. The status tests also
 * read the SOAP log file kept by ApiFixture to see whether the world server was contacted.
 */
using System.Net;
using System.Text.Json;

namespace EvdaNix.Api.Tests;

[Collection("api")]
public sealed class RealmTests
{
    private readonly ApiFixture _api;

    public RealmTests(ApiFixture api)
    {
        _api = api;
        // This blocks synchronously because a constructor cannot await. It runs again for every
        // test instance.
        SeedAsync().GetAwaiter().GetResult();
    }

    private static async Task SeedAsync()
    {
        // All realm rows are cleared, so the totals asserted below count exactly these three.
        await ApiFixture.SqlAsync("auth", "DELETE FROM realmlist");
        await ApiFixture.SqlAsync("auth", """
            INSERT INTO realmlist (id, name, project_shortname, gamebuild, project_enabled, project_hidden) VALUES
              (1, 'Northrend', 'nr', 12340, 1, 0),
              (2, 'Outland', '', 8606, 1, 1),
              (3, 'Broken Isles', 'bi', 26972, 0, 0);
            """);
        // Every expansion's characters table is emptied, so realm character counts come only from
        // the wotlk rows inserted next.
        foreach (var slug in ApiFixture.Slugs)
            await ApiFixture.SqlAsync($"{slug}_characters", "DELETE FROM characters");
        // Gone has a deleteDate set, and the expected count of 2 shows that such characters are
        // excluded. Only Arthas is online, which gives playersOnline 1.
        await ApiFixture.SqlAsync("wotlk_characters", """
            INSERT INTO characters (guid, account, name, online, deleteDate) VALUES
              (1, 1, 'Arthas', 1, NULL), (2, 1, 'Jaina', 0, NULL), (3, 1, 'Gone', 0, 1700000000);
            """);
    }

    [Fact]
    public async Task ListsRealmsWithHiddenAndCountsOnBothRoutes()
    {
        var (status, body) = await _api.GetAsync("/api/realms");
        Assert.Equal(HttpStatusCode.OK, status);
        var data = body.GetProperty("data");
        // The total is 3, yet only two realms are listed. Hidden Outland is counted but left out
        // of the default list, while Broken Isles is listed even though project_enabled is 0.
        Assert.Equal(3, data.GetProperty("total").GetInt32());
        var realms = data.GetProperty("realms").EnumerateArray().ToList();
        Assert.Equal(["Northrend", "Broken Isles"], realms.Select(r => r.GetProperty("name").GetString()));
        Assert.Equal(2, realms[0].GetProperty("characters").GetInt32());
        Assert.Equal(1, realms[0].GetProperty("playersOnline").GetInt32());
        // missingRealms names the expansion slugs that have no realm row.
        Assert.Equal(["cata", "mop"], data.GetProperty("missingRealms").EnumerateArray().Select(e => e.GetString()));

        (status, body) = await _api.GetAsync("/api/armory/realms?includeHidden=true&includeCounts=false");
        // The armory route with includeHidden returns all three rows. With includeCounts=false the
        // characters field is JSON null, not 0.
        Assert.Equal(HttpStatusCode.OK, status);
        realms = body.GetProperty("data").GetProperty("realms").EnumerateArray().ToList();
        Assert.Equal(3, realms.Count);
        Assert.All(realms, r => Assert.Equal(JsonValueKind.Null, r.GetProperty("characters").ValueKind));
    }

    [Fact]
    public async Task StatusProbesTheWorldServerOnlyWhenAsked()
    {
        // Without the query parameter, status probes the world server.
        var (status, body) = await _api.GetAsync("/api/realms/status");
        Assert.Equal(HttpStatusCode.OK, status);
        var first = body.GetProperty("data")[0];
        Assert.True(first.GetProperty("databaseReachable").GetBoolean());
        Assert.True(first.GetProperty("worldServerReachable").GetBoolean());
        // The reported player count is 0 although Arthas is online in the database, so it differs
        // from the database's online count.
        Assert.Equal(0, first.GetProperty("playersOnlineReported").GetInt32());
        // The probe shows up as a wotlk "server info" line in the SOAP log.
        Assert.Contains("/wotlk server info", await File.ReadAllTextAsync(_api.SoapLog));

        (status, body) = await _api.GetAsync("/api/realms/status?probeWorldServer=false");
        Assert.Equal(HttpStatusCode.OK, status);
        // Turning the probe off is reported as worldServerChecked false, not as unreachable.
        Assert.False(body.GetProperty("data")[0].GetProperty("worldServerChecked").GetBoolean());
    }

    [Fact]
    public async Task StatusOfOneRealm()
    {
        var (status, body) = await _api.GetAsync("/api/realms/1/status?probeWorldServer=true");
        Assert.Equal(HttpStatusCode.OK, status);
        var data = body.GetProperty("data");
        Assert.Equal("Northrend", data.GetProperty("realm").GetProperty("name").GetString());
        Assert.True(data.GetProperty("worldServerChecked").GetBoolean());
        Assert.True(data.GetProperty("worldServerReachable").GetBoolean());

        (status, body) = await _api.GetAsync("/api/realms/2/status?probeWorldServer=false");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(body.GetProperty("data").GetProperty("worldServerChecked").GetBoolean());

        (status, body) = await _api.GetAsync("/api/realms/99/status");
        Assert.Equal(HttpStatusCode.NotFound, status);
        Assert.Equal("REALM_NOT_FOUND", body.GetProperty("code").GetString());
    }

    /// <summary>
    /// Each row pairs a route that finds a realm with a miss on the same kind of route. Hidden
    /// Outland is found through its expansion route. A known expansion with no realm (cata) is
    /// REALM_NOT_FOUND, while an unknown slug on the armory route is EXPANSION_UNKNOWN. "NR"
    /// matches Northrend's lowercase short name "nr".
    /// </summary>
    [Theory]
    [InlineData("/api/realms/1", "Northrend", "/api/realms/42", "REALM_NOT_FOUND")]
    [InlineData("/api/realms/expansion/tbc", "Outland", "/api/realms/expansion/cata", "REALM_NOT_FOUND")]
    [InlineData("/api/armory/legion/realms", "Broken Isles", "/api/armory/classic/realms", "EXPANSION_UNKNOWN")]
    [InlineData("/api/realms/name/NR", "Northrend", "/api/realms/name/Nowhere", "REALM_NOT_FOUND")]
    public async Task FindsOneRealmOrAnswers404(string url, string name, string missingUrl, string code)
    {
        var (status, body) = await _api.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(name, body.GetProperty("data").GetProperty("name").GetString());

        (status, body) = await _api.GetAsync(missingUrl);
        Assert.Equal(HttpStatusCode.NotFound, status);
        Assert.Equal(code, body.GetProperty("code").GetString());
    }
}
