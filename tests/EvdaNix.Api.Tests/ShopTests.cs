/*
 * Drives the shop endpoints end to end on one Cataclysm realm (id 10). It covers listing,
 * single-product lookup, the category tree, purchases through every delivery route, refusals,
 * quantity and faction rules, refunds, concurrent buying and purchase history. The constructor
 * signs in a buyer and a stranger, then reseeds the catalogue, wallets and characters before every
 * test: the buyer's balance is 5000 and the stranger's is 0. A product's price on realm 10 is its
 * id times 10, except product 1, which is halved to 5 by a 50% discount. Some tests need the
 * world-server console turned on or off for CATA; they build a derived host with
 * WithWebHostBuilder. Outcomes are checked through balances, wallet and history rows, and either
 * the SOAP log or rows written straight into cata_characters.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace EvdaNix.Api.Tests;

[Collection("api")]
public sealed class ShopTests
{
    /// <summary>
    /// This is the expansion number sent in purchase bodies and echoed back in history items. The
    /// boost-pack rows are seeded under the same number.
    /// </summary>
    private const int Cata = 3;
    private readonly ApiFixture _api;
    private readonly string _token, _strangerToken;
    private readonly int _id;

    public ShopTests(ApiFixture api)
    {
        _api = api;
        (_token, _id) = api.SignInAsync("shopper").GetAwaiter().GetResult();
        int stranger;
        (_strangerToken, stranger) = api.SignInAsync("shopstranger").GetAwaiter().GetResult();
        // The seed needs both account ids, so it runs after both sign-ins.
        SeedAsync(_id, stranger).GetAwaiter().GetResult();
    }

    /// <summary>A realm for Cataclysm with a catalogue on it, and the buyer's characters and guild.</summary>
    private static async Task SeedAsync(int id, int stranger)
    {
        // Seeds the store tables for realm 10. Category 2 is a child of 1, and category 4 has no
        // products. store_product_realms sets each token price to id * 10. Product 2 is faction 1
        // and product 13 is faction 2; the mismatch messages below show that 1 is Alliance and 2
        // is Horde. The wallet update gives the buyer 5000 and the stranger 0.
        await ApiFixture.SqlAsync("auth", """
            DELETE FROM realmlist WHERE id = 10;
            INSERT INTO realmlist (id, name, gamebuild) VALUES (10, 'Cata Shop', 15595);
            DELETE FROM store_categories; DELETE FROM store_category_locales; DELETE FROM store_products;
            DELETE FROM store_product_locales; DELETE FROM store_product_realms; DELETE FROM store_discounts;
            DELETE FROM store_boost_pack; DELETE FROM store_statistics;
            DELETE FROM store_history WHERE account IN (@id, @stranger); DELETE FROM store_purchase_history WHERE account IN (@id, @stranger);
            DELETE FROM wallet_transactions WHERE account IN (@id, @stranger);
            UPDATE battlenet_accounts b JOIN account a ON a.battlenet_account = b.id
               SET b.balans = IF(a.id = @id, 5000, 0) WHERE a.id IN (@id, @stranger);
            INSERT INTO store_categories (id, pid, sort) VALUES (1, 0, 1), (2, 1, 1), (3, 0, 2), (4, 0, 3);
            INSERT INTO store_category_locales (category, name_us, name_fa) VALUES
              (1, 'Items', 'Ashya'), (2, 'Mounts', ''), (3, 'Services', ''), (4, 'Empty', '');
            INSERT INTO store_products (id, category, item, bonus, payload, type, faction) VALUES
              (1, 1, 50000, '', '', 0, 0), (2, 2, 50001, '', '', 4, 1), (3, 1, 0, '', '10000000', 1, 0),
              (4, 3, 0, 'l', '', 2, 0), (5, 3, 0, 'a', 'alchemy:450', 8, 0), (6, 3, 0, 'n', 'rename', 3, 0),
              (7, 3, 0, 'r', 'racechange', 3, 0), (8, 3, 0, 'f', 'factionchange', 3, 0), (9, 3, 0, 'c', 'customize', 3, 0),
              (10, 3, 0, 'u', 'unstuck', 3, 0), (11, 3, 0, 'g', 'guildrename', 3, 0), (12, 3, 0, 'g1c1', '85', 9, 0),
              (13, 1, 50002, '', '', 0, 2);
            INSERT INTO store_product_locales (product, us, fa) VALUES
              (1, 'Frostmourne', 'Shamshir'), (2, 'Swift Mount', ''), (3, 'Gold', ''), (4, 'Level Boost', ''),
              (5, 'Alchemy', ''), (6, 'Rename', ''), (7, 'Race Change', ''), (8, 'Faction Change', ''),
              (9, 'Customize', ''), (10, 'Unstuck', ''), (11, 'Guild Rename', ''), (12, 'Boost Pack', ''),
              (13, 'Horde Potion', '');
            INSERT INTO store_product_realms (product, realm, token) SELECT id, 10, id * 10 FROM store_products;
            INSERT INTO store_discounts (realm, product, rate) VALUES (10, 1, 50);
            INSERT INTO store_boost_pack (expansion, tier, class, slot, item) VALUES (3, 1, 1, 0, 50003), (3, 1, 1, 1, 50004);
            """, new { id, stranger });
        // Varian (race 1) and Garrosh (race 2) let the faction rules be tested. Onliner is online,
        // Stranger belongs to the other account, and Nobody is the character whose delivery fails.
        // Varian leads the guild Lions and has a homebind in zone 1519, which the direct unstuck
        // later writes into his zone.
        await ApiFixture.SqlAsync("cata_characters", """
            DELETE FROM characters; DELETE FROM guild; DELETE FROM character_homebind; DELETE FROM character_skills;
            DELETE FROM character_spell; DELETE FROM mail; DELETE FROM mail_items; DELETE FROM item_instance;
            INSERT INTO characters (guid, account, name, race, class, level, online) VALUES
              (1, @id, 'Varian', 1, 1, 60, 0), (2, @id, 'Garrosh', 2, 1, 60, 0), (3, @id, 'Onliner', 1, 1, 60, 1),
              (4, @stranger, 'Stranger', 1, 1, 60, 0), (5, @id, 'Nobody', 1, 1, 60, 0);
            INSERT INTO guild (guildid, name, leaderguid) VALUES (1, 'Lions', 1);
            INSERT INTO character_homebind (guid, mapId, zoneId) VALUES (1, 0, 1519);
            """, new { id, stranger });
        // The Potion stacks to 20, so buying 25 is split into two stacks. The other items stack to
        // 1.
        await ApiFixture.SqlAsync("cata_world", """
            DELETE FROM item_template;
            INSERT INTO item_template (entry, name, stackable) VALUES
              (50000, 'Frostmourne', 1), (50001, 'Swift Mount', 1), (50002, 'Potion', 20), (50003, 'Helm', 1), (50004, 'Chest', 1);
            """);
    }

    /// <summary>
    /// Returns the status and parsed body whatever the status, so refusal tests can read the error
    /// code. The caller picks the client, which lets it use a host with overridden settings.
    /// </summary>
    private static async Task<(HttpStatusCode Status, JsonElement Body)> BuyAsync(HttpClient client, string token, object body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/shop/purchase") { Content = JsonContent.Create(body) };
        request.Headers.Authorization = new("Bearer", token);
        using var response = await client.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    /// <summary>
    /// This overload uses a client from the fixture's own host with its default settings, and the
    /// buyer's token.
    /// </summary>
    private Task<(HttpStatusCode Status, JsonElement Body)> BuyAsync(int product, int guid, int quantity = 1) =>
        BuyAsync(_api.CreateClient(), _token, new { expansion = Cata, productId = product, characterGuid = guid, quantity });

    /// <summary>
    /// Reads the buyer's wallet from battlenet_accounts.balans through the account's battlenet
    /// link.
    /// </summary>
    private Task<int> BalanceAsync() => ApiFixture.ScalarAsync<int>("auth",
        "SELECT b.balans FROM battlenet_accounts b JOIN account a ON a.battlenet_account = b.id WHERE a.id = @_id", new { _id });

    private static string[] Names(JsonElement items) => items.EnumerateArray().Select(i => i.GetProperty("name").GetString()!).ToArray();

    [Fact]
    public async Task ProductsFilterSortPageAndLocalize()
    {
        // The response body becomes the assertion message, so a failing status shows the server's
        // error.
        async Task<JsonElement> Data(string query)
        {
            var (status, body) = await _api.GetAsync("/api/shop/products?expansion=cata&locale=us" + query);
            Assert.True(status == HttpStatusCode.OK, body.ToString());
            return body.GetProperty("data");
        }

        var all = await Data("&category=1");
        // category=1 also returns Swift Mount from child category 2. Products come back in name
        // order: their prices are 5, 30, 130 and 20.
        Assert.Equal(["Frostmourne", "Gold", "Horde Potion", "Swift Mount"], Names(all.GetProperty("products")));
        // Empty category 4 is left out, and Mounts appears nested under Items rather than at the
        // top level.
        Assert.Equal(["Items", "Services"], Names(all.GetProperty("categories")));
        Assert.Equal(["Mounts"], Names(all.GetProperty("categories")[0].GetProperty("children")));
        var frost = all.GetProperty("products")[0];
        // The list price is 1 * 10 = 10, and the 50% discount gives the price of 5.
        Assert.Equal((5, 10, 50, "mail"), (frost.GetProperty("price").GetInt32(), frost.GetProperty("listPrice").GetInt32(),
            frost.GetProperty("discountPercent").GetInt32(), frost.GetProperty("delivery").GetString()));

        // Type 3 matches products 6 to 11, priced 60 to 110. Sorted by price descending, the order
        // is 110, 100, 90, 80, 70, 60, so page 2 of size 2 holds 90 (Customize) and 80 (Faction
        // Change).
        Assert.Equal(["Customize", "Faction Change"], Names((await Data("&type=3&sort=price_desc&page=2&pageSize=2")).GetProperty("products")));
        // faction=2 drops the faction-1 Swift Mount and keeps the faction-0 products next to the
        // faction-2 potion.
        Assert.Equal(["Frostmourne", "Gold", "Horde Potion"], Names((await Data("&category=1&faction=2")).GetProperty("products")));
        var search = await Data("&search=mount&includeCategories=false");
        // The lowercase "mount" matches "Swift Mount", and includeCategories=false still returns
        // an empty categories array.
        Assert.Equal((1L, 0), (search.GetProperty("totalProducts").GetInt64(), search.GetProperty("categories").GetArrayLength()));
        Assert.Equal("Swift Mount", search.GetProperty("products")[0].GetProperty("name").GetString());
        // With locale=fa, names come from the fa columns: Frostmourne reads as "Shamshir" and
        // Items as "Ashya".
        var fa = (await _api.GetAsync("/api/shop/products?expansion=cata&locale=fa&category=1&pageSize=1")).Body.GetProperty("data");
        Assert.Equal(("Shamshir", "Ashya"), (fa.GetProperty("products")[0].GetProperty("name").GetString(), fa.GetProperty("categories")[0].GetProperty("name").GetString()));

        var (unknown, body) = await _api.GetAsync("/api/shop/products?expansion=classic");
        // In the shop an unknown expansion is a 404 with EXPANSION_UNKNOWN.
        Assert.Equal((HttpStatusCode.NotFound, "EXPANSION_UNKNOWN"), (unknown, body.GetProperty("code").GetString()));
    }

    [Fact]
    public async Task ProductReadsOneOr404()
    {
        var (status, body) = await _api.GetAsync("/api/shop/products/12?expansion=cata&locale=us");
        Assert.Equal(HttpStatusCode.OK, status);
        // Product 12 (type 9) is a bundle delivered directly, priced 12 * 10 = 120.
        Assert.Equal(("Boost Pack", "bundle", "direct", 120), (body.GetProperty("data").GetProperty("name").GetString(),
            body.GetProperty("data").GetProperty("kind").GetString(), body.GetProperty("data").GetProperty("delivery").GetString(),
            body.GetProperty("data").GetProperty("price").GetInt32()));
        (status, body) = await _api.GetAsync("/api/shop/products/999?expansion=cata");
        Assert.Equal((HttpStatusCode.NotFound, "SHOP_PRODUCT_NOT_FOUND"), (status, body.GetProperty("code").GetString()));
    }

    [Fact]
    public async Task CategoriesFormATreeOfTheNonEmptyOnes()
    {
        var (status, body) = await _api.GetAsync("/api/shop/categories?expansion=cata&locale=us");
        Assert.Equal(HttpStatusCode.OK, status);
        var tree = body.GetProperty("data");
        Assert.Equal(["Items", "Services"], Names(tree));
        // productCount covers only a category's own products. Items has products 1, 3 and 13 and
        // excludes Swift Mount in Mounts; Services has products 4 to 12.
        Assert.Equal((3, 9), (tree[0].GetProperty("productCount").GetInt32(), tree[1].GetProperty("productCount").GetInt32()));
    }

    /// <summary>
    /// Every delivery route, once through the world server's console and once with it off (mail
    /// and services written into the characters database).
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task PurchaseDebitsRecordsAndDeliversEveryRoute(bool soap)
    {
        // Only the CATA console setting changes. The host is disposed at the end of the test.
        using var host = _api.WithWebHostBuilder(b => b.UseSetting("EvdaNix:Expansions:CATA:Soap:Enabled", soap ? "true" : "false"));
        var client = host.CreateClient();
        // The number of existing log lines is noted so that only the lines this test adds are
        // compared later.
        var logged = File.Exists(_api.SoapLog) ? File.ReadAllLines(_api.SoapLog).Length : 0;
        var balance = 5000;
        // Eleven purchases in order. Guild rename passes guild 1 with character 0. The character
        // rename comes last, so every earlier console command still names Varian. The
        // faction-bound products 2 and 13 are left out.
        foreach (var (product, guid, guildId, newName) in new (int, int, int, string?)[]
        {
            (1, 1, 0, null), (3, 1, 0, null), (4, 1, 0, null), (5, 1, 0, null), (7, 1, 0, null), (8, 1, 0, null),
            (9, 1, 0, null), (10, 1, 0, null), (12, 1, 0, null), (11, 0, 1, "Lion Guard"), (6, 1, 0, "Anduin"),
        })
        {
            var (status, reply) = await BuyAsync(client, _token,
                new { expansion = Cata, productId = product, characterGuid = guid, guildId, newName });
            Assert.True(status == HttpStatusCode.OK, $"{product}: {reply}");
            var data = reply.GetProperty("data");
            // Running total: 5 + 30 + 40 + 50 + 70 + 80 + 90 + 100 + 120 + 110 + 60 = 755, so the
            // balance ends at 4245. Each reply must report the balance before and after its own
            // debit.
            var price = product == 1 ? 5 : product * 10;
            Assert.Equal(("delivered", price, balance, balance - price), (data.GetProperty("status").GetString(),
                data.GetProperty("charged").GetInt32(), data.GetProperty("balanceBefore").GetInt32(), data.GetProperty("balanceAfter").GetInt32()));
            balance -= price;
        }

        Assert.Equal(balance, await BalanceAsync());
        // Each of the eleven purchases leaves exactly one debit, one store_history row with status
        // 1 and one purchase-history row.
        Assert.Equal(11, await ApiFixture.ScalarAsync<long>("auth", "SELECT COUNT(*) FROM wallet_transactions WHERE account = @_id AND reason = 'purchase' AND direction = 'debit'", new { _id }));
        Assert.Equal(11, await ApiFixture.ScalarAsync<long>("auth", "SELECT COUNT(*) FROM store_history WHERE account = @_id AND `status` = 1", new { _id }));
        Assert.Equal(11, await ApiFixture.ScalarAsync<long>("auth", "SELECT COUNT(*) FROM store_purchase_history WHERE account = @_id", new { _id }));

        if (soap)
        {
            // The console lines appear in purchase order. The level boost and the boost pack each
            // send "level Varian 85", and the pack also mails both of its items in one command.
            // Alchemy adds no line.
            Assert.Equal([
                "/cata .send items Varian \"EvdaNix Store\" \"Thank you for your purchase. Enjoy!\" 50000:1",
                "/cata .send money Varian \"EvdaNix Store\" \"Thank you for your purchase. Enjoy!\" 10000000",
                "/cata .character level Varian 85", "/cata .character changerace Varian",
                "/cata .character changefaction Varian", "/cata .character customize Varian", "/cata .unstuck Varian inn",
                "/cata .send items Varian \"EvdaNix Store\" \"Thank you for your purchase. Enjoy!\" 50003:1 50004:1",
                "/cata .character level Varian 85", "/cata .guild rename \"Lions\" \"Lion Guard\"", "/cata .character rename Varian Anduin",
            ], File.ReadAllLines(_api.SoapLog).Skip(logged));
            // With the console on, nothing is written to the mail tables.
            Assert.Equal(0, await ApiFixture.ScalarAsync<long>("cata_characters", "SELECT COUNT(*) FROM mail"));
        }
        else
        {
            // With the console off, no new log lines appear.
            Assert.Equal(logged, File.ReadAllLines(_api.SoapLog).Length);
            // The direct route gives Varian the new name, level 85, the at_login value 200 and the
            // homebind zone 1519.
            Assert.Equal("Anduin 85 200 1519", await ApiFixture.ScalarAsync<string>("cata_characters", "SELECT CONCAT_WS(' ', name, level, at_login, zone) FROM characters WHERE guid = 1"));
            // Varian gets three mails in id order: the item mail, the money-only mail carrying
            // 10000000, and the boost-pack mail with items.
            Assert.Equal("1:0 0:10000000 1:0", await ApiFixture.ScalarAsync<string>("cata_characters", "SELECT GROUP_CONCAT(CONCAT(has_items, ':', money) ORDER BY id SEPARATOR ' ') FROM mail WHERE receiver = 1"));
            // Mail 1 holds Frostmourne, and mail 3 holds both boost-pack items.
            Assert.Equal("1 50000, 3 50003, 3 50004", await ApiFixture.ScalarAsync<string>("cata_characters",
                "SELECT GROUP_CONCAT(CONCAT(m.mail_id, ' ', i.itemEntry) ORDER BY i.guid SEPARATOR ', ') FROM mail_items m JOIN item_instance i ON i.guid = m.item_guid WHERE i.owner_guid = 1"));
            Assert.Equal("Lion Guard", await ApiFixture.ScalarAsync<string>("cata_characters", "SELECT name FROM guild WHERE guildid = 1"));
        }
        // A profession is always written directly: the console has no command for another character's skill.
        Assert.Equal("171 450 2259", await ApiFixture.ScalarAsync<string>("cata_characters",
            "SELECT CONCAT_WS(' ', s.skill, s.value, p.spell) FROM character_skills s JOIN character_spell p ON p.guid = s.guid WHERE s.guid = 1"));
    }

    [Fact]
    public async Task PurchaseRefusesWithoutFundsOwnershipOfflineProductOrAFreeName()
    {
        // The console is off here, so a rename is written directly. That is why a name clash makes
        // the delivery fail.
        using var direct = _api.WithWebHostBuilder(b => b.UseSetting("EvdaNix:Expansions:CATA:Soap:Enabled", "false"));
        var client = direct.CreateClient();
        // newName "Garrosh" goes with every row but matters only for the rename. The stranger,
        // with no funds, gets 402 before ownership is checked. The buyer naming the stranger's
        // character 4 gets 403.
        foreach (var (token, product, guid, status, code) in new[]
        {
            (_strangerToken, 1, 4, HttpStatusCode.PaymentRequired, "SHOP_INSUFFICIENT_FUNDS"),
            (_token, 1, 4, HttpStatusCode.Forbidden, "SHOP_CHARACTER_NOT_OWNED"),
            (_token, 4, 3, HttpStatusCode.Conflict, "SHOP_CHARACTER_ONLINE"),
            (_token, 999, 1, HttpStatusCode.BadRequest, "SHOP_PRODUCT_UNAVAILABLE"),
            // A direct rename onto another character's name changes nothing: the delivery fails and is refunded.
            (_token, 6, 1, HttpStatusCode.InternalServerError, "SHOP_DELIVERY_FAILED"),
        })
        {
            var (actual, body) = await BuyAsync(client, token, new { expansion = Cata, productId = product, characterGuid = guid, newName = "Garrosh" });
            Assert.Equal((status, code), (actual, body.GetProperty("code").GetString()));
        }
        // The refusals charged nothing, and the failed rename was refunded, so the balance is back
        // at 5000.
        Assert.Equal(5000, await BalanceAsync());
        // The name Garrosh still belongs to one character only.
        Assert.Equal(1, await ApiFixture.ScalarAsync<long>("cata_characters", "SELECT COUNT(*) FROM characters WHERE name = 'Garrosh'"));
        // The single history row for this account is the failed rename, with status 2; delivered
        // purchases above have status 1.
        Assert.Equal(2, await ApiFixture.ScalarAsync<int>("auth", "SELECT `status` FROM store_history WHERE account = @_id", new { _id }));
    }

    [Fact]
    public async Task QuantityIsBoundedAndSplitIntoStacksAndFactionsMustMatch()
    {
        // A quantity of 100 is refused. A quantity of 0 is taken as 1 and charged 5.
        var (status, body) = await BuyAsync(13, 2, 100);
        Assert.Equal((HttpStatusCode.BadRequest, "SHOP_QUANTITY_INVALID"), (status, body.GetProperty("code").GetString()));
        (status, body) = await BuyAsync(1, 1, 0);
        Assert.Equal((HttpStatusCode.OK, 1, 5), (status, body.GetProperty("data").GetProperty("quantity").GetInt32(), body.GetProperty("data").GetProperty("charged").GetInt32()));
        (status, body) = await BuyAsync(13, 2, 25);
        // 25 potions at 13 * 10 = 130 each cost 3250. The fixture's default host delivers through
        // the console, and the items arrive as stacks of 20 and 5 because the item stacks to 20.
        Assert.Equal((HttpStatusCode.OK, 25 * 130), (status, body.GetProperty("data").GetProperty("charged").GetInt32()));
        Assert.EndsWith("/cata .send items Garrosh \"EvdaNix Store\" \"Thank you for your purchase. Enjoy!\" 50002:20 50002:5", File.ReadAllLines(_api.SoapLog)[^1]);

        // Garrosh (race 2) cannot buy the Alliance mount, and Varian (race 1) cannot buy the Horde
        // potion.
        foreach (var (product, guid, message) in new[] { (2, 2, "This product is for Alliance characters."), (13, 1, "This product is for Horde characters.") })
        {
            (status, body) = await BuyAsync(product, guid);
            Assert.Equal((HttpStatusCode.BadRequest, "SHOP_FACTION_MISMATCH", message),
                (status, body.GetProperty("code").GetString(), body.GetProperty("message").GetString()));
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AFailedDeliveryIsRefundedAsTheSettingSays(bool refund)
    {
        // Only the refund setting changes. Delivery to Nobody fails in both cases.
        using var host = _api.WithWebHostBuilder(b => b.UseSetting("EvdaNix:Shop:RefundOnDeliveryFailure", refund ? "true" : "false"));
        var (status, body) = await BuyAsync(host.CreateClient(), _token, new { expansion = Cata, productId = 1, characterGuid = 5 });
        Assert.Equal((HttpStatusCode.InternalServerError, "SHOP_DELIVERY_FAILED"), (status, body.GetProperty("code").GetString()));
        Assert.Equal(refund, body.GetProperty("message").GetString()!.EndsWith("Your Pars Coin has been returned."));
        // Without the refund, the 5 stays debited and no credit row is written.
        Assert.Equal(refund ? 5000 : 4995, await BalanceAsync());
        Assert.Equal(refund ? "debit purchase,credit refund" : "debit purchase", await ApiFixture.ScalarAsync<string>("auth",
            "SELECT GROUP_CONCAT(CONCAT(direction, ' ', reason) ORDER BY id) FROM wallet_transactions WHERE account = @_id", new { _id }));
        // Either way, the history row records status 2.
        Assert.Equal(2, await ApiFixture.ScalarAsync<int>("auth", "SELECT `status` FROM store_history WHERE account = @_id", new { _id }));
    }

    [Fact]
    public async Task ConcurrentDirectMailPurchasesAllArriveEachWithTheBalanceItLeft()
    {
        using var direct = _api.WithWebHostBuilder(b => b.UseSetting("EvdaNix:Expansions:CATA:Soap:Enabled", "false"));
        var client = direct.CreateClient();
        // Eight identical purchases run at once on one client with the console off.
        var replies = await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => BuyAsync(client, _token, new { expansion = Cata, productId = 1, characterGuid = 1 })));
        Assert.All(replies, r => Assert.True(r.Status == HttpStatusCode.OK, r.Body.ToString()));
        // Each purchase gets its own mail.
        Assert.Equal(8, await ApiFixture.ScalarAsync<long>("cata_characters", "SELECT COUNT(DISTINCT mail_id) FROM mail_items"));
        // After sorting, the balance pairs must be exactly (5000, 4995), (4995, 4990) … (4965,
        // 4960). No two purchases saw the same starting balance, and none was lost.
        Assert.Equal(Enumerable.Range(1, 8).Select(i => (5000 - 5 * i + 5, 5000 - 5 * i)), replies.Select(r =>
            (r.Body.GetProperty("data").GetProperty("balanceBefore").GetInt32(), r.Body.GetProperty("data").GetProperty("balanceAfter").GetInt32())).OrderDescending());
    }

    [Fact]
    public async Task HistoryIsPagedNewestFirst()
    {
        // The three purchases are made one after another, so their history order is Frostmourne,
        // Gold, Customize.
        foreach (var product in new[] { 1, 3, 9 }) Assert.Equal(HttpStatusCode.OK, (await BuyAsync(product, 1)).Status);
        var (status, body) = await _api.GetAsync("/api/shop/history?locale=us&page=1&pageSize=2", _token);
        Assert.Equal(HttpStatusCode.OK, status);
        var page = body.GetProperty("data");
        // Three rows at two per page make two pages.
        Assert.Equal((3L, 2), (page.GetProperty("total").GetInt64(), page.GetProperty("totalPages").GetInt32()));
        // Newest first, so page 1 holds Customize and then Gold.
        Assert.Equal(["Customize", "Gold"], page.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("productName").GetString()));
        var last = Assert.Single((await _api.GetAsync("/api/shop/history?locale=us&page=2&pageSize=2", _token)).Body.GetProperty("data").GetProperty("items").EnumerateArray());
        Assert.Equal(("Frostmourne", Cata, 5, "delivered"), (last.GetProperty("productName").GetString(), last.GetProperty("expansion").GetInt32(),
            last.GetProperty("charged").GetInt32(), last.GetProperty("status").GetString()));
        // Without a token, history answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _api.GetAsync("/api/shop/history")).Status);
    }
}
