/*
 * Reads realm rows through connections opened by the injected factory, always loading the whole
 * `realmlist` table and doing every filter in memory on the mapped records. GetAllAsync runs the
 * single fixed query and passes each row through Map, which also derives the expansion. The by-id,
 * by-expansion and by-name lookups all call GetAllAsync and filter its result. Character counts
 * come from a separate parameterized query on `realmcharacters`. The class keeps no state besides
 * the factory, so each call opens and disposes its own connection.
 */
using Dapper;
using MySqlConnector;
using EvdaNix.Api.Application.Abstractions.Persistence;
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Infrastructure.Persistence;

/// <summary>
/// Dapper read-model over the auth database's `realmlist`, including the expansion
/// dimension derived from GameBuild via <see cref="ExpansionSchema"/>.
/// </summary>
public sealed class DapperRealmRepository : IRealmRepository
{
    private readonly IExpansionConnectionFactory _factory;

    /// <summary>
    /// The column aliases are the dictionary keys that Map reads, so renaming an alias here means
    /// changing the matching key in Map. ORDER BY id makes every lookup that takes the first match
    /// prefer the lowest id.
    /// </summary>
    private const string SelectSql = """
SELECT  `id`                        AS Id,
        `name`                      AS Name,
        `project_shortname`         AS ShortName,
        `address`                   AS Address,
        `port`                      AS Port,
        `gamePort`                  AS GamePort,
        `gamebuild`                 AS GameBuild,
        `gamebuild_min`             AS GameBuildMin,
        `gamebuild_max`             AS GameBuildMax,
        `icon`                      AS Icon,
        `flag`                      AS Flag,
        `realmflags`                AS RealmFlags,
        `timezone`                  AS TimeZone,
        `allowedSecurityLevel`      AS AllowedSecurityLevel,
        `population`                AS Population,
        `project_enabled`           AS Enabled,
        `project_hidden`            AS Hidden,
        `project_rates_min`         AS RatesMin,
        `project_rates_max`         AS RatesMax,
        `project_chat_enabled`      AS ChatEnabled,
        `project_statistics_enabled` AS StatisticsEnabled
FROM `realmlist`
ORDER BY `id`;
""";

    public DapperRealmRepository(IExpansionConnectionFactory factory) => _factory = factory;

    public async Task<IReadOnlyList<RealmRecord>> GetAllAsync(CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAuthAsync(ct).ConfigureAwait(false);
        // The untyped query returns Dapper rows, which are cast to dictionaries so Map can read
        // each aliased column by key.
        var rows = (await conn.QueryAsync(new CommandDefinition(SelectSql, cancellationToken: ct)).ConfigureAwait(false))
            .Cast<IDictionary<string, object?>>();
        return rows.Select(Map).ToArray();
    }

    public async Task<RealmRecord?> GetByIdAsync(int realmId, CancellationToken ct = default)
    {
        // Loads the full table on every call and caches nothing, so an unknown id yields null only
        // after a full read.
        var all = await GetAllAsync(ct).ConfigureAwait(false);
        return all.FirstOrDefault(r => r.Id == realmId);
    }

    public async Task<IReadOnlyList<RealmRecord>> GetByExpansionAsync(ExpansionKind expansion, CancellationToken ct = default)
    {
        var all = await GetAllAsync(ct).ConfigureAwait(false);
        // Realms whose expansion could not be derived hold null, so they never match any requested
        // expansion.
        return all.Where(r => r.Expansion == expansion).ToArray();
    }

    public async Task<RealmRecord?> FindByNameAsync(string name, CancellationToken ct = default)
    {
        // Blank or whitespace-only names return null without opening a connection.
        if (string.IsNullOrWhiteSpace(name)) return null;
        var needle = name.Trim();
        var all = await GetAllAsync(ct).ConfigureAwait(false);
        // Three passes in strict order: exact name, then exact short name, then name substring,
        // all ignoring case. For example, with needle " fire " trimmed to "fire", realm A named
        // "Firemaw" with short name "fm", and realm B named "Ashbringer" with short name "FIRE",
        // the second pass returns B even though A's name contains "fire".
        return all.FirstOrDefault(r => string.Equals(r.Name, needle, StringComparison.OrdinalIgnoreCase))
               ?? all.FirstOrDefault(r => string.Equals(r.ShortName, needle, StringComparison.OrdinalIgnoreCase))
               ?? all.FirstOrDefault(r => r.Name.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<RealmCharacterCount>> GetCharacterCountsAsync(int accountId, CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAuthAsync(ct).ConfigureAwait(false);
        const string sql = """
SELECT `realmid` AS RealmId, `acctid` AS AccountId, `numchars` AS CharacterCount
FROM `realmcharacters`
WHERE `acctid` = @AccountId
ORDER BY `realmid`;
""";
        // The account id is sent as a query parameter, and an account with no rows gets an empty
        // list.
        var rows = await conn.QueryAsync<RealmCharacterCount>(
            new CommandDefinition(sql, new { AccountId = accountId }, cancellationToken: ct)).ConfigureAwait(false);
        return rows.ToArray();
    }

    private static RealmRecord Map(IDictionary<string, object?> r)
    {
        var build = DbRow.Int(r, "GameBuild");
        // Tries the current build first, then the maximum, then the minimum. If none of them maps
        // to an expansion, Expansion stays null.
        var expansion = ExpansionSchema.FromGameBuild(build)
                        ?? ExpansionSchema.FromGameBuild(DbRow.Int(r, "GameBuildMax"))
                        ?? ExpansionSchema.FromGameBuild(DbRow.Int(r, "GameBuildMin"));
        // GameBuild reuses the value already read for the expansion lookup instead of reading the
        // column again.
        return new RealmRecord
        {
            Id = DbRow.Int(r, "Id"),
            Name = DbRow.Str(r, "Name"),
            ShortName = DbRow.Str(r, "ShortName"),
            Address = DbRow.Str(r, "Address"),
            Port = DbRow.Int(r, "Port"),
            GamePort = DbRow.Int(r, "GamePort"),
            GameBuild = build,
            GameBuildMin = DbRow.Int(r, "GameBuildMin"),
            GameBuildMax = DbRow.Int(r, "GameBuildMax"),
            Expansion = expansion,
            Icon = DbRow.Int(r, "Icon"),
            Flag = DbRow.Int(r, "Flag"),
            RealmFlags = DbRow.Int(r, "RealmFlags"),
            TimeZone = DbRow.Int(r, "TimeZone"),
            AllowedSecurityLevel = DbRow.Int(r, "AllowedSecurityLevel"),
            Population = DbRow.Float(r, "Population"),
            Enabled = DbRow.Bool(r, "Enabled"),
            Hidden = DbRow.Bool(r, "Hidden"),
            RatesMin = DbRow.Int(r, "RatesMin"),
            RatesMax = DbRow.Int(r, "RatesMax"),
            ChatEnabled = DbRow.Bool(r, "ChatEnabled"),
            StatisticsEnabled = DbRow.Bool(r, "StatisticsEnabled")
        };
    }
}
