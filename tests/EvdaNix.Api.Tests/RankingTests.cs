/*
 * Exercises the ranking endpoints over HTTP against data that ArmorySeed writes. The tests cover
 * which metrics each expansion offers, character rankings per metric, filters and paging, guild
 * and arena-team rankings, and the cross-expansion top list. They also check the status codes and
 * error codes for a bad expansion, metric or bracket. Each test reads the JSON payload through
 * DataAsync, imported statically from ArmoryTests. Ranked then flattens the entries into one
 * string, so a single Assert.Equal checks order, rank, name and formatted value together.
 */
using System.Net;
using System.Text.Json;
using static EvdaNix.Api.Tests.ArmoryTests;

namespace EvdaNix.Api.Tests;

[Collection("api")]
public sealed class RankingTests
{
    private readonly HttpClient _client;

    public RankingTests(ApiFixture api)
    {
        _client = api.CreateClient();
        // xUnit builds a new instance for every test, so the seed runs before each test. It blocks
        // because a constructor cannot await.
        ArmorySeed.RunAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Each entry becomes "rank:name=valueText", and the entries are joined by commas. For example,
    /// rank 1, character Arthas and valueText "80" give "1:Arthas=80". The entity argument names
    /// the nested object that holds the name, such as "guild" or "team". An empty entries array
    /// gives "", which the top-list test relies on.
    /// </summary>
    private static string Ranked(JsonElement ranking, string entity = "character") => string.Join(",",
        ranking.GetProperty("entries").EnumerateArray().Select(e =>
            $"{e.GetProperty("rank").GetInt32()}:{e.GetProperty(entity).GetProperty("name").GetString()}={e.GetProperty("valueText").GetString()}"));

    [Fact]
    public async Task MetricsMarkWhatEachExpansionLacks()
    {
        // This maps each metric key to its available flag. ToDictionary throws on a repeated key,
        // so a duplicated metric would fail the test.
        static Dictionary<string, bool> Available(JsonElement d) => d.GetProperty("metrics").EnumerateArray()
            .ToDictionary(m => m.GetProperty("key").GetString()!, m => m.GetProperty("available").GetBoolean());

        var wotlk = Available(await DataAsync(_client, "/api/rankings/wotlk/metrics"));
        // Wotlk lists nine metrics, and every one is available.
        Assert.Equal(9, wotlk.Count);
        Assert.All(wotlk.Values, Assert.True);
        var legion = Available(await DataAsync(_client, "/api/rankings/legion/metrics"));
        // Only these three metrics are marked unavailable for legion. Every other listed metric is
        // available.
        Assert.Equal(["honor", "arena-points", "arena"], legion.Where(m => !m.Value).Select(m => m.Key));
        // An expansion slug outside the known set answers 400 with EXPANSION_INVALID rather than
        // an empty list.
        await FailsAsync(_client, "/api/rankings/classic/metrics", HttpStatusCode.BadRequest, "EXPANSION_INVALID");
    }

    /// <summary>
    /// Tied values still get consecutive ranks, as "1:Arthas=80,2:Jaina=80" shows. Values come back
    /// as server-formatted text, such as "5d 18h", "1m" and "9,999g 99s 99c". The wotlk
    /// achievements ranking lists only two of the three characters.
    /// </summary>
    [Theory]
    [InlineData("wotlk", "level", "1:Arthas=80,2:Jaina=80,3:Thrall=78")]
    [InlineData("wotlk", "kills", "1:Thrall=900,2:Arthas=500,3:Jaina=10")]
    [InlineData("wotlk", "playtime", "1:Thrall=5d 18h,2:Arthas=2d 7h,3:Jaina=1m")]
    [InlineData("wotlk", "money", "1:Jaina=9,999g 99s 99c,2:Arthas=1,234g 56s 78c,3:Thrall=0g 1s 0c")]
    [InlineData("wotlk", "honor", "1:Arthas=30,000,2:Thrall=1,000,3:Jaina=0")]
    [InlineData("wotlk", "arena-points", "1:Thrall=2,000,2:Arthas=1,200,3:Jaina=0")]
    [InlineData("wotlk", "achievements", "1:Arthas=2,2:Jaina=1")]
    [InlineData("legion", "level", "1:Illidan=110,2:Sylvanas=105")]
    public async Task RanksCharactersByEachMetric(string expansion, string metric, string expected) =>
        Assert.Equal(expected, Ranked(await DataAsync(_client, $"/api/rankings/{expansion}/characters/{metric}")));

    /// <summary>
    /// Ranks restart at 1 inside a filtered set, so faction=horde shows "1:Thrall". Paging keeps
    /// the overall rank, so page 2 of size 1 shows "2:Jaina".
    /// </summary>
    [Theory]
    [InlineData("?faction=horde", "1:Thrall=78")]
    [InlineData("?faction=alliance", "1:Arthas=80,2:Jaina=80")]
    [InlineData("?classId=8", "1:Jaina=80")]
    [InlineData("?raceId=2", "1:Thrall=78")]
    [InlineData("?minLevel=80", "1:Arthas=80,2:Jaina=80")]
    [InlineData("?onlineOnly=true", "1:Arthas=80")]
    [InlineData("?page=2&pageSize=1", "2:Jaina=80")]
    public async Task FiltersAndPagesACharacterRanking(string query, string expected) =>
        Assert.Equal(expected, Ranked(await DataAsync(_client, "/api/rankings/wotlk/characters/level" + query)));

    [Fact]
    public async Task RefusesAMetricTheExpansionLacksOrDoesNotKnow()
    {
        // Paging is bounded: page 0 reads as 1, and a page size over 200 as 200.
        var page = await DataAsync(_client, "/api/rankings/wotlk/characters/level?page=0&pageSize=1000");
        // Out-of-range paging is clamped rather than refused.
        Assert.Equal([1, 200], new[] { "page", "pageSize" }.Select(p => page.GetProperty(p).GetInt32()));

        // A metric the expansion lacks answers 501 NOT_SUPPORTED. A name outside the
        // character-metric set answers 400 RANKING_METRIC_UNKNOWN, and that includes "guilds",
        // which has its own route.
        await FailsAsync(_client, "/api/rankings/legion/characters/honor", HttpStatusCode.NotImplemented, "NOT_SUPPORTED");
        await FailsAsync(_client, "/api/rankings/tbc/characters/achievements", HttpStatusCode.NotImplemented, "NOT_SUPPORTED");
        await FailsAsync(_client, "/api/rankings/wotlk/characters/guilds", HttpStatusCode.BadRequest, "RANKING_METRIC_UNKNOWN");
        await FailsAsync(_client, "/api/rankings/wotlk/characters/bogus", HttpStatusCode.BadRequest, "RANKING_METRIC_UNKNOWN");
        await FailsAsync(_client, "/api/rankings/classic/characters/level", HttpStatusCode.BadRequest, "EXPANSION_INVALID");
    }

    [Fact]
    public async Task RanksGuildsAndArenaTeams()
    {
        // Guild rankings nest the name under "guild", so Ranked is told to look there.
        Assert.Equal("1:Knights=2,2:Warband=1", Ranked(await DataAsync(_client, "/api/rankings/wotlk/guilds"), "guild"));
        Assert.Equal("1:Illidari=1", Ranked(await DataAsync(_client, "/api/rankings/legion/guilds"), "guild"));
        var arena = await DataAsync(_client, "/api/rankings/wotlk/arena/2");
        Assert.Equal("1:Wolves=1,750,2:Bears=1,500", Ranked(arena, "team"));
        // The wotlk arena ranking flags its rating as derived.
        Assert.True(arena.GetProperty("ratingIsDerived").GetBoolean());

        // A bracket outside the allowed set is a 400. A legion arena ranking is refused as a whole
        // with 501, whatever the bracket.
        await FailsAsync(_client, "/api/rankings/wotlk/arena/4", HttpStatusCode.BadRequest, "ARENA_BRACKET_INVALID");
        await FailsAsync(_client, "/api/rankings/legion/arena/3", HttpStatusCode.NotImplemented, "NOT_SUPPORTED");
        await FailsAsync(_client, "/api/rankings/classic/guilds", HttpStatusCode.BadRequest, "EXPANSION_INVALID");
    }

    [Fact]
    public async Task TopListsEveryExpansion()
    {
        // take=1 caps each expansion's block at one entry.
        var top = await DataAsync(_client, "/api/rankings/top/kills?take=1");
        // The top list has one block per expansion, in the same order as ApiFixture.Slugs.
        Assert.Equal(ApiFixture.Slugs, Names(top.GetProperty("realms"), "expansion"));
        // An empty string marks an expansion block with no entries for this metric. The fifth
        // block is legion.
        Assert.Equal(["", "1:Thrall=900", "", "", "1:Sylvanas=80"], top.GetProperty("realms").EnumerateArray().Select(r => Ranked(r)));
        // Legion stores no honour points, so its block stays empty.
        Assert.Equal("", Ranked((await DataAsync(_client, "/api/rankings/top/honor")).GetProperty("realms")[4]));

        // Guilds are not a valid metric for the top list either.
        await FailsAsync(_client, "/api/rankings/top/guilds", HttpStatusCode.BadRequest, "RANKING_METRIC_UNKNOWN");
    }
}
