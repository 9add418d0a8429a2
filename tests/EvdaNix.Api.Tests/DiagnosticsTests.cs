/*
 * Exercises the diagnostics endpoints and the DBC stack beneath them: health, DBC status, the
 * database status probe with optional counts, the WDBC reader, several expansion schemas and the
 * provider load rules. Test data comes from DbcFiles, which writes WDBC files from given rows or
 * builds a sample root, so readers, schemas and providers run without real client data. Tests that
 * need another DBC root build a derived host with WithWebHostBuilder. Provider tests construct
 * providers directly from Options.Create and a null logger.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Application.Configuration;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Infrastructure.Dbc;
using EvdaNix.Api.Infrastructure.Dbc.Engine;
using EvdaNix.Api.Infrastructure.Dbc.Providers;
using EvdaNix.Api.Infrastructure.Dbc.Schemas.CATA;
using EvdaNix.Api.Infrastructure.Dbc.Schemas.LEGION;
using EvdaNix.Api.Infrastructure.Dbc.Schemas.MOP;
using EvdaNix.Api.Infrastructure.Dbc.Schemas.TBC;
using EvdaNix.Api.Infrastructure.Dbc.Schemas.WOTLK;

namespace EvdaNix.Api.Tests;

[Collection("api")]
public sealed class DiagnosticsTests
{
    private readonly ApiFixture _api;

    public DiagnosticsTests(ApiFixture api) => _api = api;

    [Fact]
    public async Task HealthListsTheEnabledExpansions()
    {
        var (status, body) = await _api.GetAsync("/api/diagnostics/health");
        // Providers are named in upper case in expansion order, and all five are enabled in the
        // fixture.
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("ok", body.GetProperty("status").GetString());
        Assert.Equal(["TBC", "WOTLK", "CATA", "MOP", "LEGION"],
            body.GetProperty("providers").EnumerateArray().Select(p => p.GetString()));
    }

    [Fact]
    public async Task DbcStatusListsEveryProviderAndUnloadsOneMissingARequiredFile()
    {
        var (status, body) = await _api.GetAsync("/api/diagnostics/dbc/status");
        Assert.Equal(HttpStatusCode.OK, status);
        var providers = body.GetProperty("providers").EnumerateArray().ToList();
        // Provider slugs follow the order of ApiFixture.Slugs, and every provider loads under the
        // fixture's DBC root.
        Assert.Equal(ApiFixture.Slugs, providers.Select(p => p.GetProperty("slug").GetString()));
        Assert.All(providers, p => Assert.True(p.GetProperty("isLoaded").GetBoolean()));
        var tbc = providers[0].GetProperty("requiredFiles").EnumerateArray().Select(f => f.GetString()).ToList();
        Assert.Equal(15, tbc.Count); // TBC's Achievement.dbc is not required
        Assert.Contains("Item.dbc", tbc);
        // providers[4] is Legion in that order, and it requires four files.
        Assert.Equal(4, providers[4].GetProperty("requiredFiles").GetArrayLength());

        // Builds a fresh sample root and removes Cata's Item.dbc, a required file, before pointing
        // a derived host at it.
        var root = DbcFiles.SampleRoot();
        File.Delete(Path.Combine(root, "cata", "Item.dbc"));
        using var broken = _api.WithWebHostBuilder(b => b.UseSetting("EvdaNix:Dbc:RootPath", root));
        var json = await broken.CreateClient().GetFromJsonAsync<JsonElement>("/api/diagnostics/dbc/status");
        // Only the third provider, Cata, reports not loaded, while the others still load from the
        // same root.
        Assert.Equal([true, true, false, true, true],
            json.GetProperty("providers").EnumerateArray().Select(p => p.GetProperty("isLoaded").GetBoolean()));
    }

    [Fact]
    public async Task StatusProbesTheDatabasesWithAndWithoutCounts()
    {
        // Replaces every battlenet account with two rows so the expected count is exactly 2
        // whatever earlier tests inserted; the WotLK database gets one online character.
        await ApiFixture.SqlAsync("auth", "DELETE FROM battlenet_accounts; INSERT INTO battlenet_accounts (id, email) VALUES (1, 'a@x.org'), (2, 'b@x.org');");
        await ApiFixture.SqlAsync("wotlk_characters", "DELETE FROM characters; INSERT INTO characters (guid, name, online) VALUES (1, 'Arthas', 1);");

        var (status, body) = await _api.GetAsync("/api/diagnostics/status?counts=true");
        Assert.Equal(HttpStatusCode.OK, status);
        var data = body.GetProperty("data");
        Assert.Equal("ok", data.GetProperty("status").GetString());
        Assert.True(data.GetProperty("auth").GetProperty("reachable").GetBoolean());
        Assert.Equal(2, data.GetProperty("accountCount").GetInt64());
        var expansions = data.GetProperty("expansions").EnumerateArray().ToList();
        Assert.Equal(ApiFixture.Slugs, expansions.Select(e => e.GetProperty("expansion").GetString()));
        Assert.All(expansions, e =>
        {
            Assert.True(e.GetProperty("dbcLoaded").GetBoolean());
            Assert.All(e.GetProperty("databases").EnumerateArray(), d => Assert.True(d.GetProperty("reachable").GetBoolean()));
        });
        // expansions[1] is WotLK, with one character that is also online.
        Assert.Equal(1, expansions[1].GetProperty("characterCount").GetInt64());
        Assert.Equal(1, expansions[1].GetProperty("onlineCount").GetInt64());

        (_, body) = await _api.GetAsync("/api/diagnostics/status?counts=false");
        data = body.GetProperty("data");
        Assert.Equal("ok", data.GetProperty("status").GetString());
        // With counts=false the count fields come back as JSON null rather than zero, while status
        // stays ok.
        Assert.Equal(JsonValueKind.Null, data.GetProperty("accountCount").ValueKind);
        Assert.Equal(JsonValueKind.Null, data.GetProperty("expansions")[1].GetProperty("characterCount").ValueKind);
    }

    [Fact]
    public void ReaderReadsIntFloatAndStringFieldsAndDefaultsPastTheRecord()
    {
        var path = Path.GetTempFileName();
        // Writes two rows of int, float and string, the second with an empty string.
        DbcFiles.Write(path, [7, 1.5f, "Sample Sword"], [8, 2.5f, ""]);
        var records = DbcReader.Read(path);

        Assert.Equal(2, records.Count);
        Assert.Equal(7, records[0].GetInt32OrDefault(0, -1));
        Assert.Equal(1.5f, records[0].GetFloatOrDefault(1, 0f));
        Assert.Equal("Sample Sword", records[0].GetStringOrDefault(2, "none"));
        Assert.Equal(8, records[1].GetInt32OrDefault(0, -1));
        // Field 3 lies past the three-field record, so each getter returns the default it was
        // given.
        Assert.Equal(-1, records[1].GetInt32OrDefault(3, -1));
        Assert.Equal(9f, records[1].GetFloatOrDefault(3, 9f));
        Assert.Equal("none", records[1].GetStringOrDefault(3, "none"));

        File.WriteAllText(path, "not client data");
        // A file without the WDBC layout makes Read throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => DbcReader.Read(path));
        File.Delete(path);
    }

    [Fact]
    public void EnchantmentsNameTheirSpellAndLegionAreasTheirFlags()
    {
        var path = Path.GetTempFileName();
        // Id, charges, three effects, three minimum and three maximum amounts, then three spell arguments.
        DbcFiles.Write(path, [701, 0, 5, 0, 0, 10, 0, 0, 10, 0, 0, 3001]);
        // Projecting the same row through the TBC, WotLK and Cata schemas must give spell 3001 and
        // amount 10.
        var row = DbcReader.Read(path)[0];
        foreach (var schema in new DbcSchemaBase<ItemEnchantmentRecord>[] { new TbcEnchantmentSchema(), new WotlkEnchantmentSchema(), new CataEnchantmentSchema() })
            Assert.Equal((3001, 10), (schema.ProjectTyped(row).EffectSpellId, schema.ProjectTyped(row).EffectAmount));
        // MoP's file has no maximum amounts, so the spell arguments follow the minimums.
        DbcFiles.Write(path, [701, 0, 5, 0, 0, 10, 0, 0, 3001]);
        var mop = new MopEnchantmentSchema().ProjectTyped(DbcReader.Read(path)[0]);
        Assert.Equal((3001, 10), (mop.EffectSpellId, mop.EffectAmount));
        // Legion area row: the schema takes the fourth field as AreaBit and the fifth as Flags,
        // here 7 and 64.
        DbcFiles.Write(path, [12, 0, 0, 7, 64]);
        var area = new LegionAreaTableSchema().ProjectTyped(DbcReader.Read(path)[0]);
        Assert.Equal((7, 64), (area.AreaBit, area.Flags));
        File.Delete(path);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void MissingRequiredFileUnloadsOnlyWhenFailingFast(bool failFast)
    {
        // Removes WotLK's required Spell.dbc and TBC's Achievement.dbc, which is not required,
        // then sets the fail-fast switch under test.
        var root = DbcFiles.SampleRoot();
        File.Delete(Path.Combine(root, "wotlk", "Spell.dbc"));
        File.Delete(Path.Combine(root, "tbc", "Achievement.dbc"));
        var options = Options.Create(new EvdaNixOptions { Dbc = new DbcOptions { RootPath = root, FailFastOnMissing = failFast } });

        var wotlk = new WotlkDbcProvider(DbcSchemaBundles.For(ExpansionKind.WOTLK), options, NullLogger<WotlkDbcProvider>.Instance);
        // With fail-fast the WotLK provider stays unloaded; without it the provider loads anyway.
        Assert.Equal(!failFast, wotlk.IsLoaded);
        if (!failFast)
        {
            // Each sample file holds one row whose only field is 1, so item 1 is found, while
            // spell 1 is not because Spell.dbc was removed.
            Assert.NotNull(wotlk.GetItem(1));
            Assert.Null(wotlk.GetSpell(1));
        }
        // A missing file that is not required never stops the load.
        Assert.True(new TbcDbcProvider(DbcSchemaBundles.For(ExpansionKind.TBC), options, NullLogger<TbcDbcProvider>.Instance).IsLoaded);
    }
}
