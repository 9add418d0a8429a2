/*
 * Builds the dashboard's realm views from the realm repository's rows, the per-expansion
 * characters databases and the game command service. Every public lookup that gets past its
 * argument check reads the whole realm list afresh, filters and orders it in memory, then calls
 * ReadCountsAsync before Map so each DTO can pick up its expansion's character totals. Counts are
 * keyed by expansion, so several rows serving one expansion share one query and one figure. The
 * status methods then hand each row to ProbeAsync, which adds a database ping and, when allowed, a
 * server info request whose free text is parsed with two regular expressions.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MySqlConnector;
using EvdaNix.Api.Application.Abstractions.Persistence;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Configuration;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Application.Dto.Realm;
using EvdaNix.Api.Infrastructure.Persistence;

namespace EvdaNix.Api.Infrastructure.Services;

/// <summary>
/// Reads the dashboard's realm list straight from the auth database and decorates each row with
/// which expansion the realm belongs to, how many characters it holds, who is online, and whether
/// the server behind it answers.
///
/// Every figure here is read, never stored — the realm list and the character counts already live in
/// the auth and characters databases, so the panel asks them rather than keeping a copy that can
/// go stale. The one number a database cannot give is whether the world process is up, and that
/// answer comes from the game command service's server info request.
/// </summary>
public sealed class RealmService : IRealmService
{
    /// <summary>
    /// Character totals for one characters database; soft-deleted characters are not counted.
    /// </summary>
    private const string CountSql =
        """
        SELECT COUNT(*)                                                  AS Total,
               COALESCE(SUM(CASE WHEN `online` = 1 THEN 1 ELSE 0 END), 0) AS Online
        FROM `characters`
        WHERE (`deleteDate` IS NULL OR `deleteDate` = 0);
        """;

    private readonly IRealmRepository _realms;
    private readonly IExpansionConnectionFactory _connections;
    private readonly IGameCommandService _commands;
    /// <summary>
    /// The options value is taken once here and then used by Map for max level and core, and by
    /// MissingRealms to decide which expansions are enabled.
    /// </summary>
    private readonly EvdaNixOptions _options;
    private readonly ILogger<RealmService> _log;

    public RealmService(
        IRealmRepository realms,
        IExpansionConnectionFactory connections,
        IGameCommandService commands,
        IOptions<EvdaNixOptions> options,
        ILogger<RealmService> log)
    {
        _realms = realms;
        _connections = connections;
        _commands = commands;
        _options = options.Value;
        _log = log;
    }

    /// <inheritdoc />
    public async Task<Result<RealmListDto>> GetAllAsync(
        bool includeHidden = false, bool includeCounts = true, CancellationToken ct = default)
    {
        // The catch also takes OperationCanceledException, so a cancelled read comes back as
        // REALM_AUTH_UNREACHABLE rather than as a thrown cancellation; the other list reads below
        // behave the same way.
        IReadOnlyList<RealmRecord> rows;
        try
        {
            rows = await _realms.GetAllAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Could not read realmlist from the auth database.");
            return Result.Fail<RealmListDto>("REALM_AUTH_UNREACHABLE",
                "The realm list could not be read. The auth database did not answer.");
        }

        // Hidden rows drop out unless asked for. Descending on a bool puts supported rows first,
        // then ids ascend, so rows 1 (unsupported), 2 and 3 (supported) come out as 2, 3, 1.
        var visible = rows
            .Where(r => includeHidden || !r.Hidden)
            .OrderByDescending(r => r.IsSupported)
            .ThenBy(r => r.Id)
            .ToArray();

        // Counting a row's characters table means opening the database it belongs to. A realm
        // whose database cannot be read gets unknown counts on its own, so one broken core never
        // takes another down with it.
        var counts = includeCounts
            ? await ReadCountsAsync(visible, ct).ConfigureAwait(false)
            : new Dictionary<ExpansionKind, RealmCounts>();

        // With includeCounts false the dictionary is empty, so every DTO gets null Characters and
        // PlayersOnline rather than zeros.
        var dtos = visible.Select(r => Map(r, counts)).ToArray();

        // Total counts every row read, hidden ones included, while Supported and Online count only
        // the visible DTOs: five rows with one hidden gives Total 5 but at most four realms in the
        // list.
        var dto = new RealmListDto
        {
            Realms = dtos,
            Total = rows.Count,
            Supported = dtos.Count(r => r.Supported),
            Online = dtos.Count(r => r.Online),
            MissingRealms = MissingRealms(rows),
            GeneratedAt = DateTimeOffset.UtcNow,
        };

        return Result.Ok(dto);
    }

    /// <inheritdoc />
    public async Task<Result<RealmDto>> GetByIdAsync(int realmId, CancellationToken ct = default)
    {
        // A non-positive id is rejected without touching the auth database.
        if (realmId <= 0)
            return Result.Fail<RealmDto>("REALM_NOT_FOUND", $"There is no realm with id {realmId}.");

        return await SingleAsync(r => r.Id == realmId, $"There is no realm with id {realmId}.", ct)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<Result<RealmDto>> GetByExpansionAsync(ExpansionKind expansion, CancellationToken ct = default)
    {
        // When several rows serve the same expansion, SingleAsync picks an enabled one first and
        // then the lowest id.
        return await SingleAsync(r => r.Expansion == expansion,
            $"No realm in realmlist serves {expansion}. Add a row with that expansion's client build.",
            ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<Result<RealmDto>> FindByNameAsync(string name, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            return Result.Fail<RealmDto>("REALM_NOT_FOUND", "A realm name is required.");

        // The trimmed name is compared case-insensitively against both Name and ShortName, and an
        // empty ShortName is never matched.
        var wanted = name.Trim();
        return await SingleAsync(
                r => r.Name.Equals(wanted, StringComparison.OrdinalIgnoreCase)
                     || (!string.IsNullOrWhiteSpace(r.ShortName)
                         && r.ShortName.Equals(wanted, StringComparison.OrdinalIgnoreCase)),
                $"There is no realm named '{wanted}'.",
                ct)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<Result<IReadOnlyList<RealmStatusDto>>> GetStatusAsync(
        bool probeWorldServer = true, CancellationToken ct = default)
    {
        IReadOnlyList<RealmRecord> rows;
        try
        {
            rows = await _realms.GetAllAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Could not read realmlist from the auth database.");
            return Result.Fail<IReadOnlyList<RealmStatusDto>>("REALM_AUTH_UNREACHABLE",
                "The realm list could not be read. The auth database did not answer.");
        }

        // Unlike GetAllAsync, hidden rows are not filtered out here, and counts are always read.
        var visible = rows
            .OrderByDescending(r => r.IsSupported)
            .ThenBy(r => r.Id)
            .ToArray();

        var counts = await ReadCountsAsync(visible, ct).ConfigureAwait(false);

        var statuses = new List<RealmStatusDto>(visible.Length);
        // Rows are probed one after another, each with its own database ping and server request,
        // so total time grows with the row count and rows sharing an expansion ping the same
        // database again.
        foreach (var row in visible)
            statuses.Add(await ProbeAsync(row, counts, probeWorldServer, ct).ConfigureAwait(false));

        return Result.Ok<IReadOnlyList<RealmStatusDto>>(statuses);
    }

    /// <inheritdoc />
    public async Task<Result<RealmStatusDto>> GetStatusByIdAsync(
        int realmId, bool probeWorldServer = true, CancellationToken ct = default)
    {
        IReadOnlyList<RealmRecord> rows;
        try
        {
            rows = await _realms.GetAllAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Could not read realmlist from the auth database.");
            return Result.Fail<RealmStatusDto>("REALM_AUTH_UNREACHABLE",
                "The realm list could not be read. The auth database did not answer.");
        }

        // A non-positive id is not rejected early here; it costs a list read and then ends as
        // REALM_NOT_FOUND.
        var row = rows.FirstOrDefault(r => r.Id == realmId);
        if (row is null)
            return Result.Fail<RealmStatusDto>("REALM_NOT_FOUND", $"There is no realm with id {realmId}.");

        // Only this row's expansion is counted, so a single status check opens at most one
        // characters database for counts.
        var counts = await ReadCountsAsync([row], ct).ConfigureAwait(false);
        var status = await ProbeAsync(row, counts, probeWorldServer, ct).ConfigureAwait(false);
        return Result.Ok(status);
    }

    // ------------------------------------------------------------------
    // Internals.
    // ------------------------------------------------------------------

    private async Task<Result<RealmDto>> SingleAsync(
        Func<RealmRecord, bool> predicate, string notFound, CancellationToken ct)
    {
        IReadOnlyList<RealmRecord> rows;
        try
        {
            rows = await _realms.GetAllAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Could not read realmlist from the auth database.");
            return Result.Fail<RealmDto>("REALM_AUTH_UNREACHABLE",
                "The realm list could not be read. The auth database did not answer.");
        }

        // Enabled rows sort ahead of disabled ones, then by id: an enabled row 4 beats a disabled
        // row 2 for the same expansion.
        var row = rows
            .Where(predicate)
            .OrderByDescending(r => r.Enabled)
            .ThenBy(r => r.Id)
            .FirstOrDefault();

        if (row is null)
            return Result.Fail<RealmDto>("REALM_NOT_FOUND", notFound);

        var counts = await ReadCountsAsync([row], ct).ConfigureAwait(false);
        return Result.Ok(Map(row, counts));
    }

    private async Task<Dictionary<ExpansionKind, RealmCounts>> ReadCountsAsync(
        IReadOnlyList<RealmRecord> rows, CancellationToken ct)
    {
        var counts = new Dictionary<ExpansionKind, RealmCounts>();

        // Rows without an expansion add nothing, and duplicate expansions collapse, so three rows
        // for one expansion cost one query.
        var expansions = rows
            .Where(r => r.Expansion.HasValue)
            .Select(r => r.Expansion!.Value)
            .Distinct()
            .ToArray();

        // Expansions are counted in turn, each on its own connection that is disposed at the end
        // of the loop body. A failure of any kind, cancellation included, is logged and stored as
        // null totals instead of stopping the loop.
        foreach (var expansion in expansions)
        {
            try
            {
                await using var conn = await _connections.OpenAsync(ExpansionDatabase.Characters, expansion, ct)
                    .ConfigureAwait(false);
                // COUNT without GROUP BY always yields exactly one row, which QuerySingleAsync
                // needs, and COALESCE keeps Online at 0 rather than NULL on an empty table so both
                // CountRow properties bind.
                var row = await conn.QuerySingleAsync<CountRow>(
                        new CommandDefinition(CountSql, cancellationToken: ct))
                    .ConfigureAwait(false);
                counts[expansion] = new RealmCounts(row.Total, row.Online);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Could not read character counts for {Expansion}.", expansion);
                counts[expansion] = new RealmCounts(null, null);
            }
        }

        return counts;
    }

    /// <summary>
    /// A row with no expansion, or one missing from the configured expansions, maps with MaxLevel 0
    /// and an empty Core; an empty expansion slug and name mark the missing expansion itself.
    /// </summary>
    private RealmDto Map(RealmRecord r, IReadOnlyDictionary<ExpansionKind, RealmCounts> counts)
    {
        ExpansionOptions? opts = null;
        if (r.Expansion is { } kind && _options.Expansions.TryGetValue(kind, out var resolved))
            opts = resolved;

        RealmCounts? rc = null;
        // No entry for the expansion, or an entry from a failed count, both leave Characters and
        // PlayersOnline null, so null means unknown and never zero.
        if (r.Expansion is { } expKey && counts.TryGetValue(expKey, out var found))
            rc = found;

        return new RealmDto
        {
            Id = r.Id,
            Name = r.Name,
            ShortName = string.IsNullOrWhiteSpace(r.ShortName) ? r.Name : r.ShortName,
            Address = r.Address,
            Port = r.Port,
            GamePort = r.GamePort,

            GameBuild = r.GameBuild,
            GameBuildMin = r.GameBuildMin,
            GameBuildMax = r.GameBuildMax,
            Expansion = r.Expansion?.ToUrlSlug() ?? string.Empty,
            ExpansionName = r.Expansion?.ToString() ?? string.Empty,
            Supported = r.IsSupported,

            MaxLevel = opts?.MaxCharacterLevel ?? 0,
            Core = opts?.Core ?? string.Empty,

            Online = r.IsOnline,
            Enabled = r.Enabled,
            Hidden = r.Hidden,
            AllowedSecurityLevel = r.AllowedSecurityLevel,

            Icon = r.Icon,
            Type = RealmTypeName(r.Icon),
            Flags = r.Flag,
            TimeZone = r.TimeZone,
            Population = r.Population,
            RatesMin = r.RatesMin,
            RatesMax = r.RatesMax,
            ChatEnabled = r.ChatEnabled,
            StatisticsEnabled = r.StatisticsEnabled,

            Characters = rc?.Characters,
            PlayersOnline = rc?.Online,
        };
    }

    /// <summary>
    /// Expansions the panel is configured for but the realm list never serves a build for.
    /// Those realms cannot be logged into until someone adds a row, and they are better discovered
    /// here than by a member's login failing.
    /// </summary>
    private IReadOnlyList<string> MissingRealms(IReadOnlyList<RealmRecord> rows)
    {
        // Every row passed in counts as serving its expansion, hidden or disabled ones too. The
        // result keeps ExpansionSchema.Ordered order: if two expansions are enabled and only the
        // first has a row, just the second one's slug is returned.
        var served = rows.Where(r => r.Expansion.HasValue).Select(r => r.Expansion!.Value).ToHashSet();
        return ExpansionSchema.Ordered
            .Where(k => _options.Expansions.TryGetValue(k, out var o) && o.Enabled)
            .Where(k => !served.Contains(k))
            .Select(k => k.ToUrlSlug())
            .ToArray();
    }

    /// <summary>The realm icon/type id, named the way the client spells them.</summary>
    private static string RealmTypeName(int icon) => icon switch
    {
        0 => "Normal",
        1 => "PvP",
        4 => "Normal",
        6 => "RP",
        8 => "RP-PvP",
        _ => "Normal",
    };

    /// <summary>
    /// The DTO is built from the counts first, then the database ping runs, then the optional
    /// server request. A false WorldServerChecked means WorldServerReachable false says nothing
    /// about the world process.
    /// </summary>
    private async Task<RealmStatusDto> ProbeAsync(
        RealmRecord row, IReadOnlyDictionary<ExpansionKind, RealmCounts> counts,
        bool probeWorldServer, CancellationToken ct)
    {
        var dto = Map(row, counts);

        // The early return leaves WorldServerChecked false, Uptime and PlayersOnlineReported at
        // their defaults, and reports -1 latency because nothing was attempted.
        if (row.Expansion is not { } kind)
        {
            // A row whose build maps to no expansion has no database profile behind it, so there
            // is nothing to open or ask here.
            return new RealmStatusDto
            {
                Realm = dto,
                DatabaseReachable = false,
                DatabaseLatencyMs = -1,
                DatabaseError = "REALM_UNSUPPORTED_BUILD",
            };
        }

        var db = await ProbeDatabaseAsync(kind, ct).ConfigureAwait(false);

        // The server request runs only when the caller asks for it and the command service is
        // enabled for this expansion.
        var probe = probeWorldServer && _commands.IsEnabled(kind);
        var info = string.Empty;
        var worldUp = false;
        if (probe)
        {
            var result = await _commands.ServerInfoAsync(kind, ct).ConfigureAwait(false);
            worldUp = result.IsSuccess;
            // A failed request leaves info empty, which makes ParseUptime return an empty string
            // and ParsePlayers return null.
            info = result.IsSuccess ? result.Value ?? string.Empty : string.Empty;
        }

        return new RealmStatusDto
        {
            Realm = dto,

            DatabaseReachable = db.Ok,
            DatabaseLatencyMs = db.Milliseconds,
            DatabaseError = db.Error,

            WorldServerChecked = probe,
            WorldServerReachable = worldUp,
            WorldServerInfo = info,

            Uptime = ParseUptime(info),
            PlayersOnlineReported = ParsePlayers(info),
        };
    }

    /// <summary>
    /// One realm's characters database, read on a connection of its own. An unconfigured
    /// expansion, a down host and a failing query all come back as the same shape so the dashboard
    /// can draw a status light without caring which one it was.
    /// </summary>
    private async Task<DatabaseProbe> ProbeDatabaseAsync(ExpansionKind kind, CancellationToken ct)
    {
        // An expansion the connection factory has not enabled gets -1 latency and no connection
        // attempt.
        if (!_connections.EnabledExpansions.Contains(kind))
            return new DatabaseProbe(false, -1, "EXPANSION_NOT_CONFIGURED");

        // The timing covers both opening the connection and the SELECT 1. A failure still reports
        // the elapsed time, with the exception type name as the error code.
        var clock = Stopwatch.StartNew();
        try
        {
            await using var conn = await _connections.OpenAsync(ExpansionDatabase.Characters, kind, ct)
                .ConfigureAwait(false);
            await conn.ExecuteScalarAsync<int>(new CommandDefinition("SELECT 1;", cancellationToken: ct))
                .ConfigureAwait(false);
            clock.Stop();
            return new DatabaseProbe(true, clock.ElapsedMilliseconds, string.Empty);
        }
        catch (Exception ex)
        {
            clock.Stop();
            _log.LogWarning(ex, "Characters database probe failed for {Expansion}.", kind);
            return new DatabaseProbe(false, clock.ElapsedMilliseconds, ex.GetType().Name);
        }
    }

    /// <summary>
    /// Pulls a connected-player count out of the reply, whichever way the core words the label.
    /// </summary>
    private static int? ParsePlayers(string info)
    {
        // Null here means no figure was reported, which keeps it apart from a real count of 0.
        if (string.IsNullOrWhiteSpace(info))
            return null;

        var m = PlayersPattern.Match(info);
        // Only the first match is used, and a number too large for int fails TryParse and gives
        // null. For example, "Connected players: 12. Characters in world: 10." yields 12.
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : null;
    }

    private static string ParseUptime(string info)
    {
        if (string.IsNullOrWhiteSpace(info))
            return string.Empty;

        var m = UptimePattern.Match(info);
        // The capture runs to the end of the line and then drops trailing dots, so "Server uptime:
        // 2 Hour(s) 5 Minute(s)." becomes "2 Hour(s) 5 Minute(s)".
        return m.Success ? m.Groups[1].Value.Trim().TrimEnd('.') : string.Empty;
    }

    /// <summary>
    /// Three label spellings are accepted, each followed by an optional colon or equals sign and
    /// the first run of digits.
    /// </summary>
    private static readonly Regex PlayersPattern =
        new(@"(?:connected\s+players|online\s+players|players\s+online)\s*[:=]?\s*(\d+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex UptimePattern =
        new(@"uptime\s*[:=]?\s*([^\r\n]+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Null members mean the count could not be read.
    /// </summary>
    private sealed record RealmCounts(int? Characters, int? Online);

    /// <summary>
    /// Milliseconds is -1 when no connection was tried, and Error is empty on success.
    /// </summary>
    private sealed record DatabaseProbe(bool Ok, long Milliseconds, string Error);

    /// <summary>
    /// Dapper binds the query's Total and Online column aliases to these properties by name.
    /// </summary>
    private sealed class CountRow
    {
        public int Total { get; set; }
        public int Online { get; set; }
    }
}
