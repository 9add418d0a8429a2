/*
 * Drives the authentication and account endpoints end to end through the shared ApiFixture. Its
 * HTTP helpers return the status with the parsed JSON body, and its SQL helpers seed or inspect
 * the auth and per-expansion character databases directly. The "api" collection shares one
 * fixture, and so one set of databases, across test classes, so each test works under its own
 * usernames and emails. Configuration variants come from WithWebHostBuilder and are disposed by
 * using, leaving the shared host's settings untouched. One theory calls PasswordVerifier directly,
 * without HTTP, once for each password scheme.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using EvdaNix.Api.Application.Abstractions.Persistence;
using EvdaNix.Api.Application.Configuration;
using EvdaNix.Api.Infrastructure.Auth;

namespace EvdaNix.Api.Tests;

[Collection("api")]
public sealed class AuthTests
{
    private readonly ApiFixture _api;

    public AuthTests(ApiFixture api) => _api = api;

    /// <summary>
    /// Shorthand for a POST through the fixture, returning status and body as a tuple so a test can
    /// deconstruct both in one assignment.
    /// </summary>
    private Task<(HttpStatusCode Status, System.Text.Json.JsonElement Body)> PostAsync(string url, object body) =>
        _api.SendAsync(HttpMethod.Post, url, body);

    [Fact]
    public async Task RegistersAndRefusesABlankFieldOrATakenName()
    {
        // A successful registration returns a non-empty access token and the created account under
        // data, including a positive linked battlenet account id.
        var (status, body) = await PostAsync("/api/auth/register", new { username = "Newbie", email = "newbie@example.org", password = "pw" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(string.IsNullOrEmpty(body.GetProperty("data").GetProperty("accessToken").GetString()));
        var account = body.GetProperty("data").GetProperty("account");
        Assert.Equal("Newbie", account.GetProperty("username").GetString());
        // The new account's expansion field is expected to be 2 even though the request names no
        // expansion.
        Assert.Equal(2, account.GetProperty("expansion").GetInt32());
        Assert.True(account.GetProperty("battlenetAccountId").GetInt32() > 0);

        (status, _) = await PostAsync("/api/auth/register", new { username = "Other", email = " ", password = "pw" });
        // A whitespace-only email counts as blank and is refused.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        (status, _) = await PostAsync("/api/auth/register", new { username = new string('a', 33), email = "long@example.org", password = "pw" });
        // A 33-character username is refused, and the count check shows no battlenet_accounts row
        // was written for its email, so the rejection comes before any insert.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal(0, await ApiFixture.ScalarAsync<long>("auth", "SELECT COUNT(*) FROM battlenet_accounts WHERE email = 'long@example.org'"));

        (status, body) = await PostAsync("/api/auth/register", new { username = "NEWBIE", email = "x@example.org", password = "pw" });
        // NEWBIE collides with the earlier Newbie, so the taken-name check ignores case and
        // answers 409 with AUTH_ACCOUNT_TAKEN.
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Equal("AUTH_ACCOUNT_TAKEN", body.GetProperty("code").GetString());
    }

    [Fact]
    public async Task StoresAnIPv4CallerOnADualStackSocketInItsPlainForm()
    {
        // Uses the test server's raw context instead of HttpClient so the remote address can be
        // set to the IPv4-mapped IPv6 form that a dual-stack socket reports.
        var context = await _api.Server.SendAsync(c =>
        {
            c.Request.Method = "POST";
            c.Request.Path = "/api/auth/register";
            c.Request.ContentType = "application/json";
            c.Request.Body = new MemoryStream("""{"username":"Mapped","email":"mapped@example.org","password":"pw"}"""u8.ToArray());
            c.Connection.RemoteIpAddress = IPAddress.Parse("::ffff:127.0.0.1");
        });
        Assert.Equal(StatusCodes.Status200OK, context.Response.StatusCode);
        Assert.Equal("127.0.0.1", await ApiFixture.ScalarAsync<string>("auth", "SELECT last_ip FROM account WHERE username = 'Mapped'"));
    }

    [Fact]
    public async Task LogsInAndRefusesAWrongPassword()
    {
        // Creates loginuser with the password right before the direct login calls.
        await _api.SignInAsync("loginuser", "right");

        // A mixed-case username with an upper-cased password still signs in, and the reply carries
        // the stored lower-case name, so both fields are compared without case.
        var (status, body) = await PostAsync("/api/auth/login", new { username = "LoginUser", password = "RIGHT" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("loginuser", body.GetProperty("data").GetProperty("account").GetProperty("username").GetString());

        (status, body) = await PostAsync("/api/auth/login", new { username = "loginuser", password = "wrong" });
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        Assert.Equal("AUTH_INVALID_CREDENTIALS", body.GetProperty("code").GetString());

        // The default expansion (WotLK) without an auth string signs in through another expansion's.
        using var noAuth = _api.WithWebHostBuilder(b => b.UseSetting("EvdaNix:Connections:WOTLK:Auth", ""));
        // The client comes from the derived factory, whose host has an empty WotLK auth connection
        // string.
        using var reply = await noAuth.CreateClient().PostAsJsonAsync("/api/auth/login", new { username = "loginuser", password = "right" });
        Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
    }

    // Password columns computed outside the code under test (Python hashlib and pow).
    [Theory]
    [InlineData("hexuser", "hexpass",
        "INSERT INTO account (username, sha_pass_hash) VALUES ('HEXUSER', '9AABCCED3B4C88B34961F870E7BB7CB9ACCD8794')")]
    [InlineData("srpuser", "srppass",
        "INSERT INTO account (username, salt, verifier) VALUES ('SRPUSER', UNHEX('0102030405060708090A0B0C0D0E0F101112131415161718191A1B1C1D1E1F20'), UNHEX('EB297DC68A61044FE8C844F60F9863D72B577C45608B46F2A78916A1422BF37F'))")]
    [InlineData("olduser", "oldpass",
        "INSERT INTO account (username, s, v) VALUES ('OLDUSER', '201F1E1D1C1B1A191817161514131211100F0E0D0C0B0A090807060504030201', '24BBD56D66C024B207E6EF6A37EFBC95A70FE53019DF25B8DA17D6FF0925DA6E')")]
    [InlineData("bnet@example.org", "bnetpass",
        "INSERT INTO battlenet_accounts (email, sha_pass_hash) VALUES ('BNET@EXAMPLE.ORG', '63EB7AFEC8E76685F95D73B3404CF39BD2548D46D39C33CA2FBE51EEEF9F631C'); " +
        "INSERT INTO account (username, email, battlenet_account, battlenet_index) VALUES (CONCAT(LAST_INSERT_ID(), '#1'), 'BNET@EXAMPLE.ORG', LAST_INSERT_ID(), 1)")]
    public async Task LogsInToRowsTheGameServerMade(string login, string password, string insert)
    {
        // Seeds a row in the column layout given by the inline data. The inserts use upper-case
        // names while the requests use the lower-case login.
        await ApiFixture.SqlAsync("auth", insert);

        var (status, _) = await PostAsync("/api/auth/login", new { username = login, password });
        // The right password must pass and the same password with a trailing x must fail, so a
        // verifier that accepted any password would not get through.
        Assert.Equal(HttpStatusCode.OK, status);
        (status, _) = await PostAsync("/api/auth/login", new { username = login, password = password + "x" });
        Assert.Equal(HttpStatusCode.Unauthorized, status);
    }

    [Theory]
    [InlineData(EmulatorType.Hex)]
    [InlineData(EmulatorType.Srp6)]
    [InlineData(EmulatorType.OldTrinity)]
    [InlineData(EmulatorType.Bnet)]
    public void GeneratesPasswordColumnsInTheConfiguredScheme(EmulatorType scheme)
    {
        // Builds the verifier with only the password scheme set, so Generate and Verify run
        // without the host.
        var verifier = new PasswordVerifier(Options.Create(new AuthOptions { PasswordScheme = scheme }));
        var account = new AccountRecord { Username = "genuser", Email = "bnet@example.org" };
        verifier.Generate(account, "bnetpass");

        Assert.Equal("63EB7AFEC8E76685F95D73B3404CF39BD2548D46D39C33CA2FBE51EEEF9F631C", account.Password.BnetShaPassHash);
        // The other columns depend on the scheme: a hex hash only for Hex, a Verifier of length 32
        // only for Srp6, and a V of length 64 only for OldTrinity. For the other schemes these are
        // null, so the length checks come out false.
        Assert.Equal(scheme == EmulatorType.Hex ? "F10E2741B237C266E84B56048B9EF00E117B6524" : null, account.Password.ShaPassHash);
        Assert.Equal(scheme == EmulatorType.Srp6, account.Password.Verifier?.Length == 32);
        Assert.Equal(scheme == EmulatorType.OldTrinity, account.Password.V?.Length == 64);
        // Verify accepts the upper-cased username and password against the generated columns and
        // rejects a different password.
        Assert.True(verifier.Verify("GENUSER", "BNETPASS", account));
        Assert.False(verifier.Verify("genuser", "other", account));
    }

    [Fact]
    public async Task AuthorizedActionAnswersWithATokenAnd401Without()
    {
        // SignInAsync yields the access token and the account id that the profile must echo back.
        var (token, id) = await _api.SignInAsync("meuser");

        var (status, body) = await _api.GetAsync("/api/account/me", token);
        Assert.Equal(HttpStatusCode.OK, status);
        var me = body.GetProperty("data");
        Assert.Equal(id, me.GetProperty("id").GetInt32());
        Assert.Equal("meuser@example.org", me.GetProperty("email").GetString());

        (status, _) = await _api.GetAsync("/api/account/me");
        // Without a bearer token the endpoint answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        (status, _) = await _api.GetAsync("/api/account/me", token[..^2] + "xx");
        // Replacing the token's last two characters with xx makes it fail validation, which also
        // gives 401.
        Assert.Equal(HttpStatusCode.Unauthorized, status);
    }

    [Fact]
    public async Task RefreshRotatesAndLogoutRevokes()
    {
        await _api.SignInAsync("refresher");
        // Logs in a second time to take the refresh token from the login reply.
        var (_, body) = await PostAsync("/api/auth/login", new { username = "refresher", password = "secret" });
        var first = body.GetProperty("data").GetProperty("refreshToken").GetString();

        // Exchanging the first refresh token yields a new pair whose access token works on the
        // profile endpoint.
        var (status, refreshed) = await PostAsync("/api/auth/refresh", new { refreshToken = first });
        Assert.Equal(HttpStatusCode.OK, status);
        var second = refreshed.GetProperty("data").GetProperty("refreshToken").GetString();
        (status, _) = await _api.GetAsync("/api/account/me", refreshed.GetProperty("data").GetProperty("accessToken").GetString());
        Assert.Equal(HttpStatusCode.OK, status);
        (status, body) = await PostAsync("/api/auth/refresh", new { refreshToken = first });
        // Reusing the first token after rotation fails with AUTH_REFRESH_INVALID, so each refresh
        // token works once.
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        Assert.Equal("AUTH_REFRESH_INVALID", body.GetProperty("code").GetString());

        (status, _) = await PostAsync("/api/auth/logout", new { refreshToken = second });
        // Logout takes the current refresh token, and after it that token can no longer be
        // refreshed.
        Assert.Equal(HttpStatusCode.OK, status);
        (status, _) = await PostAsync("/api/auth/refresh", new { refreshToken = second });
        Assert.Equal(HttpStatusCode.Unauthorized, status);
    }

    [Fact]
    public async Task DashboardAndCharactersShowWhatTheAccountOwns()
    {
        var (token, id) = await _api.SignInAsync("panel");
        // Sets balans and donate on the battlenet row linked to this account. The dashboard must
        // then report a balance of 250 and the rank Supporter for a donate value of 20000.
        await ApiFixture.SqlAsync("auth",
            "UPDATE battlenet_accounts b JOIN account a ON a.battlenet_account = b.id SET b.balans = 250, b.donate = 20000 WHERE a.id = @id", new { id });
        // Empties characters in every expansion database, which other tests share, so the counts
        // start from zero.
        foreach (var slug in ApiFixture.Slugs) await ApiFixture.SqlAsync($"{slug}_characters", "DELETE FROM characters");
        // Thrall belongs to id + 1, another account, and must not be counted.
        await ApiFixture.SqlAsync("wotlk_characters",
            "INSERT INTO characters (guid, account, name, race, class, level) VALUES (1, @id, 'Uther', 1, 2, 80), (2, @id, 'Varian', 1, 1, 70), (3, @other, 'Thrall', 2, 7, 80)",
            new { id, other = id + 1 });
        await ApiFixture.SqlAsync("legion_characters", "INSERT INTO characters (guid, account, name, race, class, level) VALUES (1, @id, 'Maiev', 4, 4, 110)", new { id });

        var (status, body) = await _api.GetAsync("/api/account/dashboard", token);
        Assert.Equal(HttpStatusCode.OK, status);
        var data = body.GetProperty("data");
        Assert.Equal("panel", data.GetProperty("username").GetString());
        Assert.Equal(250, data.GetProperty("balance").GetInt32());
        Assert.Equal("Supporter", data.GetProperty("rank").GetString());
        // Counts run in the order tbc, wotlk, cata, mop, legion: two WotLK rows and one Legion
        // row, which makes a total of 3.
        Assert.Equal([0, 2, 0, 0, 1], new[] { "tbc", "wotlk", "cata", "mop", "legion" }
            .Select(e => data.GetProperty(e + "Characters").GetInt32()));
        Assert.Equal(3, data.GetProperty("totalCharacters").GetInt32());

        (status, body) = await _api.GetAsync("/api/account/characters/wotlk", token);
        Assert.Equal(HttpStatusCode.OK, status);
        // Only this account's WotLK characters are listed, and sorting makes the check independent
        // of the returned order.
        Assert.Equal(["Uther", "Varian"], body.GetProperty("data").EnumerateArray().Select(c => c.GetProperty("name").GetString()).Order());

        (status, body) = await _api.GetAsync("/api/account/characters/classic", token);
        // classic is not a served expansion slug, so the route answers 404.
        Assert.Equal(HttpStatusCode.NotFound, status);
        using var noMop = _api.WithWebHostBuilder(b => b.UseSetting("EvdaNix:Expansions:MOP:Enabled", "false"));
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/account/characters/mop") { Headers = { Authorization = new("Bearer", token) } };
        // With MOP disabled in configuration, an authenticated request gets 503 rather than 404,
        // which separates a disabled expansion from an unknown one.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await noMop.CreateClient().SendAsync(request)).StatusCode);
        (status, _) = await _api.GetAsync("/api/account/dashboard");
        // The dashboard also needs a token and answers 401 without one.
        Assert.Equal(HttpStatusCode.Unauthorized, status);
    }
}
