/*
 * Runs the program in-process through its real HTTP pipeline against MariaDB on 127.0.0.1: makes
 * fresh evdanix_test_* databases from the stand-in layouts under stubs/db, starts the SOAP and
 * ZarinPal stand-ins on free ports, writes sample client data files, and points the settings at them.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using MySqlConnector;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvdaNix.Api.Tests;

/// <summary>
/// xUnit builds one ApiFixture for every test class in the "api" collection and disposes it after
/// them; with parallelization off, those classes also never run at once.
/// </summary>
[CollectionDefinition("api")]
public sealed class ApiCollection : ICollectionFixture<ApiFixture>;

public sealed class ApiFixture : WebApplicationFactory<Program>
{
    /// <summary>
    /// Slugs and Kinds are parallel arrays: index i pairs a URL slug with its configuration key, so
    /// their order must match.
    /// </summary>
    public static readonly string[] Slugs = ["tbc", "wotlk", "cata", "mop", "legion"];
    private static readonly string[] Kinds = ["TBC", "WOTLK", "CATA", "MOP", "LEGION"];
    /// <summary>
    /// DbServer ends with a semicolon so that Connection can append the Database part directly.
    /// </summary>
    private const string DbServer = "Server=127.0.0.1;Port=3306;User ID=evdanix;Password=evdanix;";

    public static string Root { get; } = FindRoot();
    /// <summary>
    /// The GUID gives each fixture its own SOAP log file, so tests read only the lines from this
    /// run.
    /// </summary>
    public string SoapLog { get; } = Path.Combine(Path.GetTempPath(), $"evdanix-soap-{Guid.NewGuid():N}.log");
    public Dictionary<string, string?> Settings { get; } = new();
    private readonly Process _soap, _zarinPal;

    public ApiFixture()
    {
        // One auth database is shared by all expansions, and each slug gets its own characters and
        // world databases: 1 + 5 × 2 = 11 databases.
        CreateDatabase("auth", "auth.sql");
        foreach (var slug in Slugs)
        {
            CreateDatabase($"{slug}_characters", "characters.sql");
            CreateDatabase($"{slug}_world", "world.sql");
        }

        var soapPort = FreePort();
        _soap = Process.Start(new ProcessStartInfo("python3",
            $"{Path.Combine(Root, "stubs/soap/soap_server.py")} --port {soapPort} --log {SoapLog} --fail Nobody"))!;
        // Waiting here keeps the API from starting before the SOAP server accepts connections.
        WaitForPort(soapPort);
        var payPort = FreePort();
        _zarinPal = Process.Start("python3", $"{Path.Combine(Root, "stubs/zarinpal/zarinpal_server.py")} --port {payPort}");
        WaitForPort(payPort);
        Settings["EvdaNix:Shop:Payment:ZarinPal:ApiUrl"] = $"http://127.0.0.1:{payPort}/pg/v4/payment/";
        Settings["EvdaNix:Shop:Payment:ZarinPal:StartPayUrl"] = $"http://127.0.0.1:{payPort}/pg/StartPay/";

        for (var i = 0; i < Slugs.Length; i++)
        {
            var slug = Slugs[i];
            var kind = Kinds[i];
            // Every expansion's Auth connection points at the same auth database, while characters
            // and world are per slug.
            Settings[$"EvdaNix:Connections:{kind}:Auth"] = Connection("auth");
            Settings[$"EvdaNix:Connections:{kind}:Characters"] = Connection($"{slug}_characters");
            Settings[$"EvdaNix:Connections:{kind}:World"] = Connection($"{slug}_world");
            // All expansions share one SOAP port and differ only by the path segment, for example
            // /wotlk.
            Settings[$"EvdaNix:Expansions:{kind}:Soap:Url"] = $"http://127.0.0.1:{soapPort}/{slug}";
        }
        // Rate limiting is off so that rapid test requests are not refused.
        Settings["Security:EnableRateLimiting"] = "false";
        // DbcProviderBase appends each slug to this root, so the sample files sit in one folder
        // per expansion.
        Settings["EvdaNix:Dbc:RootPath"] = DbcFiles.SampleRoot();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // This runs when the host is first built, on the first CreateClient, so Settings must be
        // complete by then.
        builder.UseEnvironment("Development");
        foreach (var (key, value) in Settings) builder.UseSetting(key, value);
    }

    /// <summary>Sends a request and returns the status with the parsed JSON body.</summary>
    public async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(
        HttpMethod method, string url, object? body = null, string? token = null)
    {
        using var request = new HttpRequestMessage(method, url);
        if (body is not null) request.Content = JsonContent.Create(body);
        if (token is not null) request.Headers.Authorization = new("Bearer", token);
        using var response = await CreateClient().SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body yields a default JsonElement with kind Undefined. Clone detaches the
        // element from the JsonDocument, which is not kept.
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    public Task<(HttpStatusCode Status, JsonElement Body)> GetAsync(string url, string? token = null)
        => SendAsync(HttpMethod.Get, url, null, token);

    /// <summary>
    /// Registers the account (or logs in to it when it exists) with email {username}@example.org
    /// and returns its bearer token and id.
    /// </summary>
    public async Task<(string Token, int AccountId)> SignInAsync(string username, string password = "secret")
    {
        // Registering first and falling back to login on 409 lets tests reuse a username. Any
        // other status, or a failed login, throws.
        var (status, body) = await SendAsync(HttpMethod.Post, "/api/auth/register",
            new { username, email = $"{username}@example.org", password });
        if (status == HttpStatusCode.Conflict)
            (status, body) = await SendAsync(HttpMethod.Post, "/api/auth/login", new { username, password });
        if (status != HttpStatusCode.OK) throw new InvalidOperationException($"Signing in as {username} answered {status}.");
        // This expects the success envelope shape { data: { accessToken, account: { id } } }.
        var data = body.GetProperty("data");
        return (data.GetProperty("accessToken").GetString()!, data.GetProperty("account").GetProperty("id").GetInt32());
    }

    /// <summary>The test databases' name prefix; EVDANIX_TEST_DB lets two checkouts test side by side.</summary>
    private static readonly string Prefix = Environment.GetEnvironmentVariable("EVDANIX_TEST_DB") ?? "evdanix_test";

    /// <summary>
    /// For example, Connection("wotlk_world") gives the server string followed by
    /// "Database=evdanix_test_wotlk_world;".
    /// </summary>
    public static string Connection(string db) => $"{DbServer}Database={Prefix}_{db};";

    /// <summary>Runs SQL against one of the test databases (auth, wotlk_characters, ...).</summary>
    public static async Task<int> SqlAsync(string db, string sql, object? args = null)
    {
        await using var conn = new MySqlConnection(Connection(db));
        await conn.OpenAsync();
        // The result is the affected row count that Dapper reports.
        return await Dapper.SqlMapper.ExecuteAsync(conn, sql, args);
    }

    /// <summary>Reads one value from one of the test databases.</summary>
    public static async Task<T> ScalarAsync<T>(string db, string sql, object? args = null)
    {
        await using var conn = new MySqlConnection(Connection(db));
        // The connection is not opened here; Dapper opens a closed connection for the call and
        // closes it afterwards.
        return (await Dapper.SqlMapper.ExecuteScalarAsync<T>(conn, sql, args))!;
    }

    private static void CreateDatabase(string db, string layout)
    {
        using (var conn = new MySqlConnection(DbServer))
        {
            conn.Open();
            // Dropping first makes every run start from an empty database.
            using var cmd = new MySqlCommand($"DROP DATABASE IF EXISTS `{Prefix}_{db}`; CREATE DATABASE `{Prefix}_{db}`;", conn);
            cmd.ExecuteNonQuery();
        }
        using var dbConn = new MySqlConnection(Connection(db));
        dbConn.Open();
        // The whole layout file is sent as one multi-statement command.
        using var load = new MySqlCommand(File.ReadAllText(Path.Combine(Root, "stubs/db", layout)), dbConn);
        load.ExecuteNonQuery();
    }

    private static int FreePort()
    {
        // Port 0 makes the OS pick a free port. The listener is stopped so the child process can
        // bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void WaitForPort(int port)
    {
        // This polls by connecting up to 100 times with 100 ms between refused attempts, which is
        // about ten seconds in all.
        for (var i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    private static string FindRoot()
    {
        // The search walks up from the test binaries' folder until it finds a folder that contains
        // stubs.
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    protected override void Dispose(bool disposing)
    {
        // Both server processes are stopped before the web host is disposed.
        if (!_soap.HasExited) _soap.Kill();
        if (!_zarinPal.HasExited) _zarinPal.Kill();
        base.Dispose(disposing);
    }
}
