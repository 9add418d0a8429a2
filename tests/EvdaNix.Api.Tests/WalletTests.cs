/*
 * Integration tests that drive the wallet and payment routes over HTTP through the shared API
 * fixture, then query the auth database directly with Dapper to check what each request left
 * behind. Small helpers set a balance or start a payment order, and the tests build on them. A
 * balance set by SQL must show on the wallet route, ledger rows written through the wallet service
 * must page back newest first, and an initiated order is then verified against unpaid and paid
 * gateway replies. Tests that need other settings or gateway replies build a derived host from the
 * fixture with WithWebHostBuilder.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using EvdaNix.Api.Application.Abstractions.Services;

namespace EvdaNix.Api.Tests;

/// <summary>
/// The tests in the "api" collection share one ApiFixture, so each test signs in under its own user
/// name to keep its rows apart from the others'.
/// </summary>
[Collection("api")]
public sealed class WalletTests
{
    private readonly ApiFixture _api;

    public WalletTests(ApiFixture api) => _api = api;

    /// <summary>
    /// Runs one query on a fresh auth connection and returns its first column. A null result, such
    /// as a string query that matches no row, throws with the SQL as the message, so it is never
    /// read as a default value.
    /// </summary>
    private static async Task<T> ScalarAsync<T>(string sql, object? args = null)
    {
        await using var conn = new MySqlConnection(ApiFixture.Connection("auth"));
        return await conn.ExecuteScalarAsync<T>(sql, args) ?? throw new InvalidOperationException(sql);
    }

    /// <summary>
    /// The balance is stored on the battlenet account linked to the game account, so the update
    /// joins through account.battlenet_account; an account with no link is left unchanged.
    /// </summary>
    private static Task SetBalanceAsync(int accountId, int balance) => ApiFixture.SqlAsync("auth",
        "UPDATE battlenet_accounts b JOIN account a ON a.battlenet_account = b.id SET b.balans = @balance WHERE a.id = @accountId",
        new { accountId, balance });

    /// <summary>
    /// Starts a top-up and returns the authority that the verify route later takes; a non-OK reply
    /// fails with the response body as the assertion message.
    /// </summary>
    private async Task<string> InitiateAsync(string token, int coins)
    {
        var (status, body) = await _api.SendAsync(HttpMethod.Post, "/api/payment/initiate", new { coins }, token);
        Assert.True(status == HttpStatusCode.OK, body.ToString());
        return body.GetProperty("data").GetProperty("authority").GetString()!;
    }

    [Fact]
    public async Task WalletShowsTheBalanceOrAnswers409WithoutAWallet()
    {
        var (token, id) = await _api.SignInAsync("walletrich");
        await SetBalanceAsync(id, 120);
        var (status, body) = await _api.GetAsync("/api/wallet", token);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(120, body.GetProperty("data").GetProperty("balance").GetInt32());
        Assert.Equal("Pars Coin", body.GetProperty("data").GetProperty("currency").GetString());

        (token, id) = await _api.SignInAsync("walletless");
        // Clearing the link leaves the account without a wallet, which the route reports as 409
        // with SHOP_WALLET_MISSING instead of a zero balance.
        await ApiFixture.SqlAsync("auth", "UPDATE account SET battlenet_account = NULL WHERE id = @id", new { id });
        (status, body) = await _api.GetAsync("/api/wallet", token);
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Equal("SHOP_WALLET_MISSING", body.GetProperty("code").GetString());
    }

    [Fact]
    public async Task LedgerIsPagedNewestFirstOnBothRoutes()
    {
        var (token, id) = await _api.SignInAsync("ledgeruser");
        // Three ledger rows are written straight through the wallet service: +30 from 0 to 30, -10
        // to 20, then +5 to 25.
        using (var scope = _api.Services.CreateScope())
        {
            var wallets = scope.ServiceProvider.GetRequiredService<IWalletService>();
            Assert.True((await wallets.CreditAsync(id, 30, "gift", "g1", "welcome", false)).IsSuccess);
            Assert.True((await wallets.DebitAsync(id, 10, "purchase", "p1", "mount")).IsSuccess);
            Assert.True((await wallets.CreditAsync(id, 5, "refund", "p1", "mount", false)).IsSuccess);
        }

        var (status, body) = await _api.GetAsync("/api/wallet/transactions?page=1&pageSize=2", token);
        Assert.Equal(HttpStatusCode.OK, status);
        var page = body.GetProperty("data");
        // With three rows and a page size of 2, the page count is 2.
        Assert.Equal((3, 2), (page.GetProperty("total").GetInt32(), page.GetProperty("totalPages").GetInt32()));
        // Page 1 holds the two newest rows, refund first.
        Assert.Equal(["refund", "purchase"], page.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("reason").GetString()));
        // The newest row's balanceAfter is 30 - 10 + 5 = 25.
        Assert.Equal(25, page.GetProperty("items")[0].GetProperty("balanceAfter").GetInt32());

        (status, body) = await _api.GetAsync("/api/account/transactions?page=2&pageSize=2", token);
        Assert.Equal(HttpStatusCode.OK, status);
        // Page 2 on the account route holds only the oldest row, so both routes page over the same
        // newest-first ordering.
        var last = Assert.Single(body.GetProperty("data").GetProperty("items").EnumerateArray());
        Assert.Equal(("credit", 30, 0, 30), (last.GetProperty("direction").GetString(), last.GetProperty("amount").GetInt32(),
            last.GetProperty("balanceBefore").GetInt32(), last.GetProperty("balanceAfter").GetInt32()));
    }

    [Fact]
    public async Task ConcurrentCreditsEachRecordTheBalanceTheyLeft()
    {
        var (_, id) = await _api.SignInAsync("creditracer");
        await SetBalanceAsync(id, 0);
        using var scope = _api.Services.CreateScope();
        var wallets = scope.ServiceProvider.GetRequiredService<IWalletService>();
        // Eight credits of 10 start together on one scoped service.
        var moves = await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => wallets.CreditAsync(id, 10, "gift", "g", "race", false)));
        // Whatever order the credits land in, the sorted (before, after) pairs must run (0,10),
        // (10,20) … (70,80), so no two credits record the same starting balance.
        Assert.Equal(Enumerable.Range(1, 8).Select(i => (10 * i - 10, 10 * i)), moves.Select(m => (m.Value!.BalanceBefore, m.Value.BalanceAfter)).Order());
    }

    [Fact]
    public async Task InitiateStoresAnOrderAndReturnsThePayAddress()
    {
        var (token, id) = await _api.SignInAsync("payer");
        var (status, body) = await _api.SendAsync(HttpMethod.Post, "/api/payment/initiate", new { coins = 3 }, token);
        Assert.Equal(HttpStatusCode.OK, status);
        var data = body.GetProperty("data");
        var authority = data.GetProperty("authority").GetString();
        // The pay address is the configured start URL with the authority appended.
        Assert.Equal(_api.Settings["EvdaNix:Shop:Payment:ZarinPal:StartPayUrl"] + authority, data.GetProperty("paymentUrl").GetString());
        // Three coins cost 30000 rial, which is 10000 rial per coin in this case.
        Assert.Equal(30000, data.GetProperty("amountRial").GetInt64());
        // The stored order is pending, belongs to the caller's account and carries the same coins
        // and amount.
        Assert.Equal("pending 3 30000", await ScalarAsync<string>(
            "SELECT CONCAT(`status`, ' ', coins, ' ', amount_rial) FROM payment_orders WHERE authority = @authority AND account = @id",
            new { authority, id }));

        (status, body) = await _api.SendAsync(HttpMethod.Post, "/api/payment/initiate", new { amount = 999 }, token);
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("SHOP_AMOUNT_INVALID", body.GetProperty("code").GetString());
    }

    [Fact]
    public async Task UnpaidVerificationFailsTheOrderOnceAndCreditsNothing()
    {
        var (token, id) = await _api.SignInAsync("unpaid");
        var authority = await InitiateAsync(token, 2);

        // Under the default gateway reply, verification fails, the order turns failed, no ledger
        // row is written and the wallet still reads 0.
        var (status, body) = await _api.SendAsync(HttpMethod.Post, "/api/payment/verify", new { authority }, token);
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("SHOP_PAYMENT_NOT_VERIFIED", body.GetProperty("code").GetString());
        Assert.Equal("failed", await ScalarAsync<string>("SELECT `status` FROM payment_orders WHERE authority = @authority", new { authority }));
        Assert.Equal(0, await ScalarAsync<long>("SELECT COUNT(*) FROM wallet_transactions WHERE account = @id", new { id }));
        Assert.Equal(0, (await _api.GetAsync("/api/wallet", token)).Body.GetProperty("data").GetProperty("balance").GetInt32());

        (status, body) = await _api.SendAsync(HttpMethod.Post, "/api/payment/verify", new { authority }, token);
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Equal("SHOP_ORDER_ALREADY_SETTLED", body.GetProperty("code").GetString());

        (status, body) = await _api.SendAsync(HttpMethod.Post, "/api/payment/verify", new { authority = "A-unknown" }, token);
        Assert.Equal((HttpStatusCode.NotFound, "SHOP_ORDER_NOT_FOUND"), (status, body.GetProperty("code").GetString()));
        var (other, _) = await _api.SignInAsync("unpaid-other");
        (status, body) = await _api.SendAsync(HttpMethod.Post, "/api/payment/verify", new { authority = await InitiateAsync(token, 1) }, other);
        Assert.Equal((HttpStatusCode.NotFound, "SHOP_ORDER_NOT_FOUND"), (status, body.GetProperty("code").GetString()));
    }

    [Fact]
    public async Task StatusFollowsThePaymentSetting()
    {
        // The status route is called without a token.
        var (status, body) = await _api.GetAsync("/api/payment/status");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body.GetProperty("data").GetProperty("enabled").GetBoolean());

        // The derived host overrides only the Enabled setting, and the route then reports false.
        using var off = _api.WithWebHostBuilder(b => b.UseSetting("EvdaNix:Shop:Payment:Enabled", "false"));
        var reply = await off.CreateClient().GetFromJsonAsync<JsonElement>("/api/payment/status");
        Assert.False(reply.GetProperty("data").GetProperty("enabled").GetBoolean());
    }

    /// <summary>The gateway's paid answer, which only this test gives: the stand-in never does.</summary>
    private sealed class PaidGateway : HttpMessageHandler
    {
        /// <summary>
        /// Every request gets the same verified reply, with code 100 and ref_id 987654, whatever
        /// was sent.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("""{"data":{"code":100,"message":"Verified","ref_id":987654,"card_pan":"6037******1234"},"errors":[]}"""),
            });
    }

    [Fact]
    public async Task PaidVerificationCreditsOnceWithALedgerRow()
    {
        var (token, id) = await _api.SignInAsync("paid");
        await SetBalanceAsync(id, 5);
        var authority = await InitiateAsync(token, 2);

        // The derived host replaces the primary handler of the named client "zarinpal" with
        // PaidGateway. The order was created on the shared host and is found here through the same
        // database.
        using var paid = _api.WithWebHostBuilder(b => b.ConfigureTestServices(s =>
            s.AddHttpClient("zarinpal").ConfigurePrimaryHttpMessageHandler(() => new PaidGateway())));
        var client = paid.CreateClient();
        client.DefaultRequestHeaders.Authorization = new("Bearer", token);
        // Both verifies must return paid, ref 987654 and balance 7 (5 + 2 coins); only the message
        // tells the first credit apart from the repeat.
        foreach (var message in new[] { "Payment verified.", "This top-up was already credited." })
        {
            using var response = await client.PostAsJsonAsync("/api/payment/verify", new { authority });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var data = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data");
            Assert.Equal(("paid", "987654", 7, message), (data.GetProperty("status").GetString(), data.GetProperty("refId").GetString(),
                data.GetProperty("balance").GetInt32(), data.GetProperty("message").GetString()));
        }

        Assert.Equal("paid 987654", await ScalarAsync<string>("SELECT CONCAT(`status`, ' ', ref_id) FROM payment_orders WHERE authority = @authority", new { authority }));
        // GROUP_CONCAT would join a second row with a comma, so this single string shows that
        // exactly one credit row exists and the repeat verify wrote nothing.
        Assert.Equal("credit 2 5 7 topup 987654", await ScalarAsync<string>(
            "SELECT GROUP_CONCAT(CONCAT_WS(' ', direction, amount, balance_before, balance_after, reason, reference)) FROM wallet_transactions WHERE account = @id",
            new { id }));
        // The donate column on the linked battlenet account holds 2, the coins of this top-up,
        // while the balance moved from 5 to 7.
        Assert.Equal(2, await ScalarAsync<int>(
            "SELECT b.donate FROM battlenet_accounts b JOIN account a ON a.battlenet_account = b.id WHERE a.id = @id", new { id }));
    }
}
