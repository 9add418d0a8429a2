/*
 * Builds a health snapshot by probing the shared auth database first and then the auth, characters
 * and world databases of each expansion, in the order ExpansionSchema.Ordered gives. GetAsync
 * drives the whole run: it probes auth, optionally reads account and realm counts, then probes
 * every expansion that is enabled or has connection strings, turning each failed check into a
 * plain-language problem. Every probe opens its own connection and times it with a Stopwatch, and
 * any exception becomes an unreachable result, so a dead database is reported rather than thrown.
 * StatusFrom and FormatUptime then reduce the results to a status word and a readable uptime.
 */
using System.Diagnostics;
using System.Reflection;
using Dapper;
using Microsoft.Extensions.Options;
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Configuration;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Application.Dto.Diagnostics;
using EvdaNix.Api.Infrastructure.Persistence;

namespace EvdaNix.Api.Infrastructure.Services;

public sealed class SystemHealthService : ISystemHealthService
{
    /// <summary>
    /// Static, so it is captured once per process when the type's statics are initialized; uptime
    /// therefore spans every request since then, not just the current one.
    /// </summary>
    private static readonly DateTimeOffset StartedAt = DateTimeOffset.UtcNow;

    private readonly IExpansionConnectionFactory _connections;
    private readonly IDbcProviderFactory         _dbc;
    private readonly IOptions<EvdaNixOptions>    _options;
    private readonly ILogger<SystemHealthService> _log;

    public SystemHealthService(
        IExpansionConnectionFactory connections,
        IDbcProviderFactory dbc,
        IOptions<EvdaNixOptions> options,
        ILogger<SystemHealthService> log)
    {
        _connections = connections;
        _dbc         = dbc;
        _options     = options;
        _log         = log;
    }

    public async Task<SystemHealthDto> GetAsync(bool includeCounts = true, CancellationToken ct = default)
    {
        var opts     = _options.Value;
        var problems = new List<string>();

        // Auth is probed before anything else because its reachability decides whether counts are
        // read and whether the overall status can be anything but down.
        var auth = await ProbeAuthAsync(ct).ConfigureAwait(false);

        long? accounts = null;
        int?  realms   = null;
        // Counts open a second auth connection after the probe, and are skipped when includeCounts
        // is false, which leaves realms null and so suppresses the empty-realmlist problem below.
        if (auth.Reachable && includeCounts) (accounts, realms) = await ReadAuthCountsAsync(ct).ConfigureAwait(false);

        if (!auth.Reachable)
            problems.Add(auth.Configured
                ? "The shared auth database is unreachable, so sign-in, the wallet and the realm list are all down."
                : "No expansion has an Auth connection string configured under EvdaNix:Connections.");
        else if (realms == 0)
            problems.Add("The auth database has no realmlist rows, so no client can see a realm to connect to.");

        var expansions = new List<ExpansionHealthDto>(ExpansionSchema.Ordered.Count);

        foreach (var kind in ExpansionSchema.Ordered)
        {
            opts.Expansions.TryGetValue(kind, out var meta);
            var wired   = opts.Connections.TryGetValue(kind, out var strings);

            // An expansion is skipped only when it is neither enabled nor has connection strings;
            // wired but disabled ones are still probed and listed.
            if (meta?.Enabled != true && !wired) continue;

            var health = await ProbeExpansionAsync(kind, meta?.Enabled == true, meta, strings, includeCounts, ct)
                .ConfigureAwait(false);

            expansions.Add(health);

            // Disabled expansions contribute no problems, and StatusFrom also ignores them, so
            // they are informational only.
            if (meta?.Enabled != true) continue;

            foreach (var db in health.Databases)
            {
                if (!db.Configured)
                    problems.Add($"{kind.ToUrlSlug()}: no {db.Database} connection string, so the parts of the API that read it will fail.");
                else if (!db.Reachable)
                    problems.Add($"{kind.ToUrlSlug()}: the {db.Database} database did not answer ({db.Error}).");
            }

            if (!health.DbcLoaded)
                problems.Add($"{kind.ToUrlSlug()}: DBC files are not loaded, so item and spell tooltips will be blank.");

            // CharacterCount is null when counts were skipped or failed, so this fires only on a
            // successful count of zero.
            if (health.CharacterCount == 0)
                problems.Add($"{kind.ToUrlSlug()}: the characters database is reachable but has no characters in it.");
        }

        // Fires when no listed expansion is enabled, even if disabled ones are wired.
        if (!expansions.Any(e => e.Enabled)) problems.Add("No expansion is enabled, so the API has nothing to serve.");

        var up = DateTimeOffset.UtcNow - StartedAt;

        return new SystemHealthDto
        {
            Status            = StatusFrom(auth, expansions),
            Environment       = opts.Environment,
            Version           = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0",
            Uptime            = FormatUptime(up),
            UptimeSeconds     = (long)up.TotalSeconds,
            ManagedMemoryMb   = GC.GetTotalMemory(forceFullCollection: false) / (1024 * 1024),
            Auth              = auth,
            AccountCount      = accounts,
            RealmCount        = realms,
            Expansions        = expansions,
            Problems          = problems,
            GeneratedAt       = DateTimeOffset.UtcNow,
        };
    }

    // ------------------------------------------------------------------
    //  Probes. Each one opens a real connection and runs `SELECT 1`,
    //  so a database only counts as up when it actually answers a query.
    // ------------------------------------------------------------------

    private async Task<DatabaseHealthDto> ProbeAuthAsync(CancellationToken ct)
    {
        var opts = _options.Value;
        // Auth counts as configured when any expansion's Auth string is non-blank; LatencyMs of -1
        // marks a probe that never ran.
        var wired = opts.Connections.Values.Any(c => !string.IsNullOrWhiteSpace(c.Auth));
        if (!wired) return new DatabaseHealthDto { Database = "auth", Configured = false, Reachable = false, LatencyMs = -1 };

        var sw = Stopwatch.StartNew();
        try
        {
            await using var conn = await _connections.OpenAuthAsync(ct).ConfigureAwait(false);
            await conn.ExecuteScalarAsync<int>(new CommandDefinition("SELECT 1;", cancellationToken: ct)).ConfigureAwait(false);
            sw.Stop();
            return new DatabaseHealthDto { Database = "auth", Configured = true, Reachable = true, LatencyMs = sw.ElapsedMilliseconds };
        }
        catch (Exception ex)
        {
            sw.Stop();
            _log.LogWarning(ex, "Health probe failed for the shared auth database.");
            // Only the exception type name is exposed in Error; the full exception goes to the
            // log.
            return new DatabaseHealthDto { Database = "auth", Configured = true, Reachable = false, LatencyMs = sw.ElapsedMilliseconds, Error = ex.GetType().Name };
        }
    }

    private async Task<(long? Accounts, int? Realms)> ReadAuthCountsAsync(CancellationToken ct)
    {
        try
        {
            await using var conn = await _connections.OpenAuthAsync(ct).ConfigureAwait(false);

            // Some auth schemas have `battlenet_accounts`, others only `account`.
            long? accounts = null;
            // Any failure of the first query, not just a missing table, falls through to the
            // `account` query; if that also fails accounts stays null while realms is still
            // attempted.
            try { accounts = await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COUNT(*) FROM `battlenet_accounts`;", cancellationToken: ct)).ConfigureAwait(false); }
            catch { try { accounts = await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COUNT(*) FROM `account`;", cancellationToken: ct)).ConfigureAwait(false); } catch { accounts = null; } }

            int? realms = null;
            try { realms = await conn.ExecuteScalarAsync<int>(new CommandDefinition("SELECT COUNT(*) FROM `realmlist`;", cancellationToken: ct)).ConfigureAwait(false); }
            catch { realms = null; }

            return (accounts, realms);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not read auth counts for the health snapshot.");
            // A failure to open the connection at all yields (null, null), which GetAsync treats
            // as unknown rather than zero.
            return (null, null);
        }
    }

    private async Task<ExpansionHealthDto> ProbeExpansionAsync(
        ExpansionKind kind,
        bool enabled,
        ExpansionOptions? meta,
        ExpansionConnections? strings,
        bool includeCounts,
        CancellationToken ct)
    {
        var schema = ExpansionSchema.For(kind);

        // The order auth, characters, world is relied on elsewhere: databases[1] here and
        // Databases[1] in StatusFrom both mean the characters database.
        var databases = new List<DatabaseHealthDto>(3)
        {
            await ProbeAsync(kind, ExpansionDatabase.Auth,       "auth",       strings?.Auth,       ct).ConfigureAwait(false),
            await ProbeAsync(kind, ExpansionDatabase.Characters, "characters", strings?.Characters, ct).ConfigureAwait(false),
            await ProbeAsync(kind, ExpansionDatabase.World,      "world",      strings?.World,      ct).ConfigureAwait(false),
        };

        long? characterCount = null;
        long? onlineCount    = null;
        if (databases[1].Reachable && includeCounts) (characterCount, onlineCount) = await ReadCharacterCountsAsync(kind, ct).ConfigureAwait(false);

        // An expansion with no registered DBC provider reports DbcLoaded false and a file count of
        // 0.
        var dbc = _dbc.Providers.TryGetValue(kind, out var provider) ? provider : null;

        // An unconfigured auth or world database does not spoil health, but the characters
        // database must be reachable and DBC files loaded; a disabled expansion is never healthy.
        var healthy = enabled
            && databases.All(d => !d.Configured || d.Reachable)
            && databases[1].Reachable          // no characters table → no character can ever map to it
            && (dbc?.IsLoaded ?? false);

        return new ExpansionHealthDto
        {
            Expansion      = kind.ToUrlSlug(),
            ExpansionName  = kind.ToString(),
            Enabled        = enabled,
            IsDefault      = meta?.Default == true,
            GameBuild      = schema.GameBuild,
            MaxLevel       = meta is { MaxCharacterLevel: > 0 } ? meta.MaxCharacterLevel : schema.MaxLevel,
            Core           = string.IsNullOrWhiteSpace(meta?.Core) ? schema.Core : meta!.Core,
            Databases      = databases,
            DbcLoaded      = dbc?.IsLoaded ?? false,
            DbcFileCount   = dbc?.RequiredFiles.Count ?? 0,
            CharacterCount = characterCount,
            OnlineCount    = onlineCount,
            Healthy        = healthy,
        };
    }

    private async Task<DatabaseHealthDto> ProbeAsync(
        ExpansionKind kind, ExpansionDatabase db, string label, string? connectionString, CancellationToken ct)
    {
        // A missing connection string is not the same as a database that refuses to answer: the
        // former is a config gap, the latter is an outage. Report them differently.
        if (string.IsNullOrWhiteSpace(connectionString))
            return new DatabaseHealthDto { Database = label, Configured = false, Reachable = false, LatencyMs = -1 };

        // Latency covers opening the connection plus the query, and is still recorded when the
        // probe fails.
        var sw = Stopwatch.StartNew();
        try
        {
            await using var conn = await _connections.OpenAsync(db, kind, ct).ConfigureAwait(false);
            await conn.ExecuteScalarAsync<int>(new CommandDefinition("SELECT 1;", cancellationToken: ct)).ConfigureAwait(false);
            sw.Stop();
            return new DatabaseHealthDto { Database = label, Configured = true, Reachable = true, LatencyMs = sw.ElapsedMilliseconds };
        }
        catch (Exception ex)
        {
            sw.Stop();
            _log.LogWarning(ex, "Health probe failed for {Expansion} {Database}.", kind, label);
            return new DatabaseHealthDto { Database = label, Configured = true, Reachable = false, LatencyMs = sw.ElapsedMilliseconds, Error = ex.GetType().Name };
        }
    }

    private async Task<(long? Total, long? Online)> ReadCharacterCountsAsync(ExpansionKind kind, CancellationToken ct)
    {
        try
        {
            await using var conn = await _connections.OpenAsync(ExpansionDatabase.Characters, kind, ct).ConfigureAwait(false);

            // Soft-deleted characters are excluded, counting rows whose deleteDate is NULL or 0;
            // online counts rows with a non-zero `online` flag.
            const string sql = """
                SELECT COUNT(*)                                          AS total,
                       SUM(CASE WHEN `online` <> 0 THEN 1 ELSE 0 END)    AS online
                FROM `characters`
                WHERE (`deleteDate` IS NULL OR `deleteDate` = 0);
                """;

            var row = (await conn.QueryAsync(new CommandDefinition(sql, cancellationToken: ct)).ConfigureAwait(false))
                .Cast<IDictionary<string, object?>>()
                .FirstOrDefault();

            // A missing row is reported as zero characters rather than unknown.
            return row is null ? (0L, 0L) : (DbRow.Long(row, "total"), DbRow.Long(row, "online"));
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not count characters for {Expansion}.", kind);
            return (null, null);
        }
    }

    /// <summary>
    /// `down` when auth is unreachable, no expansion is enabled, or no enabled expansion can reach
    /// its characters database; `degraded` when any enabled expansion is unhealthy; otherwise `ok`.
    /// </summary>
    private static string StatusFrom(DatabaseHealthDto auth, IReadOnlyList<ExpansionHealthDto> expansions)
    {
        // Only enabled expansions decide the status; wired but disabled ones are ignored here.
        var enabled = expansions.Where(e => e.Enabled).ToArray();

        if (!auth.Reachable)              return "down";
        if (enabled.Length == 0)          return "down";
        // Down only when every enabled expansion lacks its characters database; if two are enabled
        // and one can still reach it, the result falls through to degraded.
        if (enabled.All(e => !e.Databases[1].Reachable)) return "down";
        if (!enabled.All(e => e.Healthy)) return "degraded";

        return "ok";
    }

    private static string FormatUptime(TimeSpan up)
    {
        // Worked examples: 45 s gives "45s", 125 s gives "2m 5s", 3,725 s gives "1h 02m", and 1
        // day 2 h 3 m gives "1d 02h 03m"; seconds are dropped from the hour format onwards.
        if (up.TotalSeconds < 60)  return $"{(int)up.TotalSeconds}s";
        if (up.TotalHours   < 1)   return $"{up.Minutes}m {up.Seconds}s";
        if (up.TotalDays    < 1)   return $"{up.Hours}h {up.Minutes:00}m";

        return $"{(int)up.TotalDays}d {up.Hours:00}h {up.Minutes:00}m";
    }
}
