/*
 * Builds leaderboards for one expansion's characters, guilds and arena teams, and a summary across
 * all enabled expansions. A metric key is resolved by FindMetric to a fixed definition, then
 * checked against the enabled connections and against the expansion's schema through Supports.
 * Character boards are read through the character repository, and guild and arena boards through
 * the armory service. Character boards take one of two paths, a sorted column with filters or a
 * count of achievement rows, and both end in Compose, which adds the paging totals. Every rank is
 * the page offset plus the row's position, and any failure is returned as a Result code rather
 * than thrown.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using EvdaNix.Api.Application.Abstractions.Persistence;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Application.Dto.Armory;
using EvdaNix.Api.Application.Dto.Ranking;
using EvdaNix.Api.Infrastructure.Persistence;

namespace EvdaNix.Api.Infrastructure.Services;

/// <summary>
/// Leaderboards over the supported expansions — who ranks where, by level, honour,
/// arena points, achievement points, gold and time played.
///
/// <para>
/// Every character metric is one query shape: the highest <c>characters</c> rows of one
/// expansion, ordered by a column (or, for achievements where there is no point column, by a
/// count). Each leaderboard is the table's own most-X characters, and the rank column orders a
/// list.
/// </para>
///
/// <para>
/// The guild and arena boards are not character lists — a guild is not a character — so they
/// read the same pages the Armory browse search returns, through the same read services that
/// back <c>/api/armory/*</c>, and keep those models.
/// </para>
/// </summary>
public sealed class RankingService : IRankingService
{
  /// <summary>
  /// _chars serves the character boards and the guild-name lookups, _armory serves the guild and
  /// arena boards, and _connections is only asked which expansions are enabled.
  /// </summary>
  private readonly ICharacterRepository _chars;
  private readonly IArmoryService _armory;
  private readonly IExpansionConnectionFactory _connections;
  private readonly ILogger<RankingService> _log;

  public RankingService(
    ICharacterRepository chars,
    IArmoryService armory,
    IExpansionConnectionFactory connections,
    ILogger<RankingService> log)
  {
    _chars = chars;
    _armory = armory;
    _connections = connections;
    _log = log;
  }

  /// <summary>Character metrics order the one <c>characters</c> table; guild and arena do not.</summary>
  private const string ScopeCharacter = "character";
  /// <summary>
  /// Scope strings are compared by value and sent to clients unchanged by GetMetrics. ScopeArena
  /// also equals the "arena" key, which is why FindMetric can use it as an alias target.
  /// </summary>
  private const string ScopeGuild = "guild";
  private const string ScopeArena = "arena";

  /// <summary>
  /// Sort is read only by ColumnLadderAsync, which guild and arena metrics can never reach because
  /// of the scope check. So the Sort value on those two rows is never used.
  /// </summary>
  private sealed record MetricDef(
    string Key,
    string Name,
    string Scope,
    string ValueLabel,
    CharacterSortOrder Sort);

  /// <summary>
  /// Every board this service can rank by, on every expansion that has the data.
  ///
  /// <para>
  /// Whether a board actually exists on a realm is <b>schema truth</b>, not a decision made
  /// here. Every board is listed anyway and marked per expansion by <see cref="Supports"/>.
  /// </para>
  /// </summary>
  private static readonly MetricDef[] Metrics =
  {
    new("level",        "Level",               ScopeCharacter, "Level",        CharacterSortOrder.LevelDesc),
    new("kills",        "Honourable kills",    ScopeCharacter, "Kills",        CharacterSortOrder.KillsDesc),
    new("playtime",     "Time played",         ScopeCharacter, "Time played",  CharacterSortOrder.PlayTimeDesc),
    new("money",        "Gold",                ScopeCharacter, "Gold",         CharacterSortOrder.MoneyDesc),
    new("honor",        "Honour points",       ScopeCharacter, "Honour points",    CharacterSortOrder.HonorDesc),
    new("arena-points", "Arena points",        ScopeCharacter, "Arena points",     CharacterSortOrder.ArenaPointsDesc),
    new("achievements", "Achievements",        ScopeCharacter, "Achievements",     CharacterSortOrder.AchievementPointsDesc),
    new("guilds",       "Largest guilds",      ScopeGuild,     "Members",      CharacterSortOrder.LevelDesc),
    new("arena",        "Arena teams",         ScopeArena,     "Rating",       CharacterSortOrder.LevelDesc),
  };

  /// <summary>Resolve a metric key, accepting the obvious aliases. <c>null</c> when unknown.</summary>
  private static MetricDef? FindMetric(string key)
  {
    // An empty or whitespace key yields null, which the callers report as RANKING_METRIC_UNKNOWN.
    if (string.IsNullOrWhiteSpace(key))
      return null;

    // The key is trimmed, lower-cased and has underscores turned into hyphens, so " Honour_Points
    // " becomes "honour-points" before the alias table maps it to "honor". Spaces inside the key
    // are kept, so "arena points" matches nothing.
    var k = key.Trim().ToLowerInvariant().Replace('_', '-');
    // Aliases map onto canonical keys; any other input passes through unchanged and must then
    // equal a Key exactly.
    k = k switch
    {
      "arenapoints" or "arena-point" => "arena-points",
      "honorpoints" or "honour" or "honour-points" => "honor",
      "gold" => "money",
      "played" or "time" or "play-time" => "playtime",
      "achievement" or "achievement-points" => "achievements",
      "guild" or "largest-guilds" => "guilds",
      "arena-teams" or "arena-ladder" => ScopeArena,
      _ => k,
    };

    // An ordinal match is enough because k is already lower-case. No match returns null.
    return Metrics.FirstOrDefault(m => m.Key.Equals(k, StringComparison.Ordinal));
  }

  /// <summary>
  /// Does this expansion have the schema a metric needs? When it does not, the answer says so
  /// with a reason a client can show, instead of returning an error of ours.
  /// </summary>
  private static (bool Ok, string Reason) Supports(MetricDef m, ExpansionKind expansion)
  {
    var schema = ExpansionSchema.For(expansion);
    var slug = expansion.ToUrlSlug();

    // Each arm tests a different key, so their order does not matter. Achievements stay available
    // if either the achievement table or the point column exists. Level, kills, play time, gold
    // and guilds have no arm and always come back supported, with an empty reason.
    return m.Key switch
    {
      "honor" when !schema.HasArenaPoints =>
        (false, $"{slug} does not store honour points on the character row."),

      "arena-points" when !schema.HasArenaPoints =>
        (false, $"{slug} has no arena point column — arena points ended with Wrath."),

      "achievements" when !schema.HasCharacterAchievement && !schema.HasAchievementPointColumn =>
        (false, $"{slug} has no achievement tables."),

      "arena" when !schema.HasArenaTeams =>
        (false, $"{slug} has no arena team tables — rated battlegrounds replaced them."),

      _ => (true, string.Empty),
    };
  }

  /// <inheritdoc />
  public RankingMetricsDto GetMetrics(ExpansionKind expansion)
  {
    // The schema is read once and shared by every row's label and by MaxLevel.
    var schema = ExpansionSchema.For(expansion);

    // Unsupported metrics are still listed, with Available false and Unavailable holding the
    // reason from Supports. For supported ones Unavailable is an empty string.
    var rows = Metrics.Select(m =>
      {
        var (ok, reason) = Supports(m, expansion);
        return new RankingMetricDto
        {
          Key = m.Key,
          Name = m.Name,
          Scope = m.Scope,
          ValueLabel = ValueLabelFor(m, schema),
          Available = ok,
          Unavailable = reason,
        };
      })
      .ToArray();

    // ExpansionName is the enum member name from ToString, while Expansion is the URL slug.
    return new RankingMetricsDto
    {
      Expansion = expansion.ToUrlSlug(),
      ExpansionName = expansion.ToString(),
      MaxLevel = schema.MaxLevel,
      Metrics = rows,
    };
  }

  /// <summary>
  /// Without an achievement point column the achievement ladder's value is a count of rows
  /// rather than a stored total — so the label is decided with the expansion, here, rather
  /// than being a constant on the metric definition.
  /// </summary>
  private static string ValueLabelFor(MetricDef m, ExpansionSchema schema)
  {
    // Only the achievement board's label depends on the schema; every other metric keeps its fixed
    // label.
    if (m.Key != "achievements")
      return m.ValueLabel;

    return schema.HasAchievementPointColumn
      ? "Achievement points"
      : "Achievements earned";
  }

  // -----------------------------------------------------------------------
  // Characters
  // -----------------------------------------------------------------------

  /// <inheritdoc />
  public async Task<Result<CharacterRankingDto>> GetCharacterRankingAsync(
    ExpansionKind expansion,
    string metric,
    RankingFilterDto? filter,
    PageRequest page,
    CancellationToken ct = default)
  {
    // The checks run in a fixed order: known key, then character scope, then enabled expansion,
    // then schema support. So an unknown key is reported as RANKING_METRIC_UNKNOWN even on a
    // disabled expansion.
    var m = FindMetric(metric);
    if (m is null)
    {
      return Result.Fail<CharacterRankingDto>(
        "RANKING_METRIC_UNKNOWN",
        $"'{metric}' is not a ranking metric. Ask /api/rankings/{expansion.ToUrlSlug()}/metrics for the list.");
    }

    // Guild and arena keys are real metrics but are turned away here with a pointer to their own
    // routes. The arena hint names bracket 3.
    if (m.Scope != ScopeCharacter)
    {
      return Result.Fail<CharacterRankingDto>(
        "RANKING_METRIC_UNKNOWN",
        $"'{m.Key}' is a {m.Scope} ranking, not a character ranking. " +
        $"Use /api/rankings/{expansion.ToUrlSlug()}/" +
        (m.Scope == ScopeGuild ? "guilds" : "arena/3") + " instead.");
    }

    // This check comes before Supports, so a disabled expansion reports EXPANSION_DISABLED rather
    // than NOT_SUPPORTED.
    if (!_connections.EnabledExpansions.Contains(expansion))
      return Result.Fail<CharacterRankingDto>("EXPANSION_DISABLED", expansion.ToUrlSlug() + " has no database configured on this server.");

    var (ok, reason) = Supports(m, expansion);
    if (!ok)
      return Result.Fail<CharacterRankingDto>("NOT_SUPPORTED", reason);

    // Every exception but the request's own cancellation is logged and becomes RANKING_UNREACHABLE,
    // so a failed read reaches the caller as a Result; a cancelled request stops here.
    try
    {
      var dto = await BuildCharacterRankingAsync(expansion, m, filter, page, ct)
        .ConfigureAwait(false);
      return Result.Ok(dto);
    }
    catch (Exception ex) when (!ct.IsCancellationRequested)
    {
      _log.LogError(ex, "Character ranking '{Metric}' failed for {Expansion}.", m.Key, expansion);
      return Result.Fail<CharacterRankingDto>("RANKING_UNREACHABLE",
        $"The {expansion.ToUrlSlug()} character database could not be read.");
    }
  }

  private async Task<CharacterRankingDto> BuildCharacterRankingAsync(
    ExpansionKind expansion,
    MetricDef m,
    RankingFilterDto? filter,
    PageRequest page,
    CancellationToken ct)
  {
    var schema = ExpansionSchema.For(expansion);

    // Without an achievement point column the ranked number is not a column but a COUNT over a
    // child table, so the order lives in the query rather than in ORDER BY.
    if (m.Key == "achievements" && !schema.HasAchievementPointColumn)
      return await CountedAchievementLadderAsync(expansion, m, schema, page, ct).ConfigureAwait(false);

    // All other boards, including achievements when a point column exists, sort a characters
    // column directly.
    return await ColumnLadderAsync(expansion, m, schema, filter, page, ct).ConfigureAwait(false);
  }

  /// <summary>The boards whose number is a <c>characters</c> column as-is.</summary>
  private async Task<CharacterRankingDto> ColumnLadderAsync(
    ExpansionKind expansion,
    MetricDef m,
    ExpansionSchema schema,
    RankingFilterDto? filter,
    PageRequest page,
    CancellationToken ct)
  {
    // A null filter means no class, race, level or faction restriction and OnlineOnly false. A
    // faction becomes a list of race ids, because the table has no faction column.
    var search = new CharacterSearchFilter
    {
      Sort = m.Sort,
      ClassId = filter?.ClassId,
      RaceId = filter?.RaceId,
      MinLevel = filter?.MinLevel,
      OnlineOnly = filter?.OnlineOnly ?? false,
      RaceIds = RaceIdsFor(filter?.Faction, expansion),
    };

    // Sorting and paging happen inside the repository. The ranks below assume its rows come back
    // already in board order.
    var found = await _chars.SearchAsync(expansion, search, page, ct).ConfigureAwait(false);

    // Guild names for the whole page are fetched together rather than per row.
    var guildNames = await ResolveGuildNamesAsync(expansion, found.Items.Select(c => c.GuildId), ct)
      .ConfigureAwait(false);

    // A rank is the offset plus the position plus one. With an Offset of 50, the first row is rank
    // 51 and the third is rank 53. Tied values still get distinct, consecutive ranks.
    var start = page.Offset;
    var entries = found.Items.Select((c, i) =>
    {
      var value = ValueOf(c, m.Key);
      // Money carries the gold, silver and copper breakdown only on the gold board and is null on
      // every other board.
      return new RankingCharacterEntryDto
      {
        Rank = start + i + 1,
        Character = MapBrief(c, guildNames),
        Value = value,
        ValueText = FormatValue(m.Key, value),
        Money = m.Key == "money" ? ArmoryMoneyDto.FromCopper(value) : null,
      };
    }).ToArray();

    // Paging comes from the repository's result, not from the request, so any normalisation it
    // applied is what the client sees.
    return Compose(expansion, m, schema, found.Page, found.PageSize, found.Total, entries);
  }

  /// <summary>
  /// Achievements where there is no point column — the character_achievement COUNT elite list,
  /// a query rather than a column, which is why a column sort and a filter cannot apply to it.
  /// </summary>
  private async Task<CharacterRankingDto> CountedAchievementLadderAsync(
    ExpansionKind expansion,
    MetricDef m,
    ExpansionSchema schema,
    PageRequest page,
    CancellationToken ct)
  {
    // No filter is passed on this path, so class, race, level, faction and online filters are
    // dropped for counted achievements.
    var found = await _chars.GetAchievementLeadersAsync(expansion, page, ct).ConfigureAwait(false);

    var guildNames = await ResolveGuildNamesAsync(expansion, found.Items.Select(l => l.GuildId), ct)
      .ConfigureAwait(false);

    var slug = expansion.ToUrlSlug();
    // Ranks follow the same offset rule as ColumnLadderAsync.
    var start = page.Offset;
    // Money is left unset here because this board never shows gold.
    var entries = found.Items.Select((l, i) => new RankingCharacterEntryDto
    {
      Rank = start + i + 1,
      Character = new ArmoryCharacterBriefDto
      {
        Expansion = slug,
        Guid = l.Guid,
        Name = l.Name,
        Level = l.Level,
        RaceId = l.RaceId,
        Race = WowStaticReference.RaceName(l.RaceId),
        ClassId = l.ClassId,
        Class = WowStaticReference.ClassName(l.ClassId),
        ClassColor = WowStaticReference.ClassColor(l.ClassId),
        Gender = l.Gender,
        Faction = WowStaticReference.FactionName(l.RaceId),
        GuildId = l.GuildId,
        GuildName = l.GuildId > 0 && guildNames.TryGetValue(l.GuildId, out var n) ? n : string.Empty,
        // The achievement leaders query selects only what the value needs.
        TotalKills = 0,
        Online = l.Online,
        LastSeen = null,
      },
      Value = l.Achievements,
      ValueText = l.Achievements.ToString("N0", CultureInfo.InvariantCulture),
    }).ToArray();

    return Compose(expansion, m, schema, found.Page, found.PageSize, found.Total, entries);
  }

  /// <summary>
  /// TotalPages is the total divided by the page size, rounded up: 101 rows at 25 per page gives
  /// ceiling(4.04) = 5. A page size of zero or less gives 0 and avoids dividing by zero.
  /// </summary>
  private static CharacterRankingDto Compose(
    ExpansionKind expansion,
    MetricDef m,
    ExpansionSchema schema,
    int page,
    int pageSize,
    long total,
    IReadOnlyList<RankingCharacterEntryDto> entries)
    => new()
    {
      Expansion = expansion.ToUrlSlug(),
      Metric = m.Key,
      MetricName = m.Name,
      ValueLabel = ValueLabelFor(m, schema),
      Page = page,
      PageSize = pageSize,
      Total = total,
      TotalPages = pageSize <= 0 ? 0 : (int)Math.Ceiling(total / (double)pageSize),
      Entries = entries,
    };

  /// <summary>
  /// The guilds a page of characters sits in, in one round trip to the realm that knows them.
  /// A rank is only as readable as the name beside it.
  /// </summary>
  private async Task<IReadOnlyDictionary<int, string>> ResolveGuildNamesAsync(
    ExpansionKind expansion,
    IEnumerable<int> guildIds,
    CancellationToken ct)
  {
    // Ids of zero or below mean no guild and are dropped along with duplicates, so [5, 0, 5, 9]
    // becomes [5, 9]. An empty list returns an empty map without a database call.
    var ids = guildIds.Where(id => id > 0).Distinct().ToArray();
    if (ids.Length == 0)
      return new Dictionary<int, string>();

    return await _chars.GetGuildNamesAsync(expansion, ids, ct).ConfigureAwait(false);
  }

  /// <summary>
  /// GuildName is empty when the character has no guild or when the lookup did not return that id.
  /// </summary>
  private static ArmoryCharacterBriefDto MapBrief(
    CharacterRecord c,
    IReadOnlyDictionary<int, string> guildNames)
    => new()
    {
      Expansion = c.Expansion.ToUrlSlug(),
      Guid = c.Guid,
      Name = c.Name,
      Level = c.Level,
      RaceId = c.RaceId,
      Race = WowStaticReference.RaceName(c.RaceId),
      ClassId = c.ClassId,
      Class = WowStaticReference.ClassName(c.ClassId),
      ClassColor = WowStaticReference.ClassColor(c.ClassId),
      Gender = c.Gender,
      Faction = WowStaticReference.FactionName(c.RaceId),
      GuildId = c.GuildId,
      GuildName = c.GuildId > 0 && guildNames.TryGetValue(c.GuildId, out var n) ? n : string.Empty,
      TotalKills = c.TotalKills,
      Online = c.Online,
      LastSeen = c.LogoutTime,
    };

  /// <summary>The column a board is ranked by.</summary>
  private static long ValueOf(CharacterRecord c, string metricKey)
    => metricKey switch
    {
      "level" => c.Level,
      "kills" => c.TotalKills,
      "playtime" => c.TotalTimeSeconds,
      "money" => c.Money,
      "honor" => c.TotalHonorPoints,
      "arena-points" => c.ArenaPoints,
      "achievements" => c.CachedAchievementPoints,
      _ => c.Level,
    };

  /// <summary>The value as the client shows it — time played and gold are not plain numbers.</summary>
  private static string FormatValue(string metricKey, long value)
    => metricKey switch
    {
      "playtime" => FormatDuration(value),
      "money" => FormatMoney(value),
      _ => value.ToString("N0", CultureInfo.InvariantCulture),
    };

  /// <summary>
  /// Days, then the hours left over, then the minutes left over. 93784 seconds gives 1 day, 7384 %
  /// 86400 / 3600 = 2 hours and 184 / 60 = 3 minutes, printed as "1d 2h"; minutes are shown only
  /// when there are no days.
  /// </summary>
  private static string FormatDuration(long seconds)
  {
    // Zero or negative time prints "0h", while 59 seconds falls through and prints "0m".
    if (seconds <= 0)
      return "0h";

    var days = seconds / 86400;
    var hours = (seconds % 86400) / 3600;
    var minutes = (seconds % 3600) / 60;

    return days > 0 ? $"{days:N0}d {hours}h" : hours > 0 ? $"{hours}h {minutes}m" : $"{minutes}m";
  }

  /// <summary>
  /// Gold gets thousands separators; silver and copper are printed bare.
  /// </summary>
  private static string FormatMoney(long copper)
  {
    var money = ArmoryMoneyDto.FromCopper(copper);
    return $"{money.Gold.ToString("N0", CultureInfo.InvariantCulture)}g {money.Silver}s {money.Copper}c";
  }

  /// <summary>
  /// Alliance/Horde as the race ids that play for it — the characters table has no faction
  /// column.
  /// </summary>
  private static IReadOnlyCollection<int>? RaceIdsFor(string? faction, ExpansionKind expansion)
  {
    // No faction means no race restriction.
    if (string.IsNullOrWhiteSpace(faction))
      return null;

    // The accepted spellings map onto TeamId 1 for Alliance and 0 for Horde, so "A", "alliance"
    // and "1" all select the same races.
    var team = faction.Trim().ToLowerInvariant() switch
    {
      "alliance" or "a" or "1" => 1,
      "horde" or "h" or "0" => 0,
      _ => -1,
    };

    // An unrecognised faction is ignored rather than rejected, and the board then covers both
    // factions.
    if (team < 0)
      return null;

    // Races come from the expansion's own race list. If none match the team, null is returned and
    // no race filter is applied.
    var ids = WowStaticReference.RacesFor(expansion)
      .Where(r => r.TeamId == team)
      .Select(r => r.Id)
      .ToArray();

    return ids.Length == 0 ? null : ids;
  }

  // -----------------------------------------------------------------------
  // Guilds and arena
  // -----------------------------------------------------------------------

  /// <inheritdoc />
  public async Task<Result<GuildRankingDto>> GetGuildRankingAsync(
    ExpansionKind expansion,
    PageRequest page,
    CancellationToken ct = default)
  {
    if (!_connections.EnabledExpansions.Contains(expansion))
      return Result.Fail<GuildRankingDto>("EXPANSION_DISABLED", expansion.ToUrlSlug() + " has no database configured on this server.");

    PagedResult<ArmoryGuildBriefListDto> guilds;
    try
    {
      // The null search term asks for an unfiltered guild page. Ranks follow exactly the order
      // SearchGuildsAsync returns, since nothing here sorts.
      var searched = await _armory.SearchGuildsAsync(expansion, null, page, ct).ConfigureAwait(false);
      // The armory's failure code and message are passed through unchanged.
      if (!searched.IsSuccess)
        return Result.Fail<GuildRankingDto>(searched.Code!, searched.Error!);

      guilds = searched.Value!;
    }
    catch (Exception ex)
    {
      _log.LogError(ex, "Guild ranking failed for {Expansion}.", expansion);
      return Result.Fail<GuildRankingDto>("RANKING_UNREACHABLE",
        $"The {expansion.ToUrlSlug()} character database could not be read.");
    }

    // Ranks follow the same offset-plus-position rule as the character boards.
    var start = page.Offset;
    var entries = guilds.Items.Select((g, i) => new RankingGuildEntryDto
    {
      Rank = start + i + 1,
      Guild = g,
      Value = g.MemberCount,
      ValueText = g.MemberCount.ToString("N0", CultureInfo.InvariantCulture),
    }).ToArray();

    // Paging totals, including TotalPages, are taken from the armory page rather than from
    // Compose.
    return Result.Ok(new GuildRankingDto
    {
      Expansion = expansion.ToUrlSlug(),
      Metric = "guilds",
      MetricName = "Largest guilds",
      ValueLabel = "Members",
      Page = guilds.Page,
      PageSize = guilds.PageSize,
      Total = guilds.Total,
      TotalPages = guilds.TotalPages,
      Entries = entries,
    });
  }

  /// <inheritdoc />
  public async Task<Result<ArenaRankingDto>> GetArenaRankingAsync(
    ExpansionKind expansion,
    int bracket,
    PageRequest page,
    CancellationToken ct = default)
  {
    if (!_connections.EnabledExpansions.Contains(expansion))
      return Result.Fail<ArenaRankingDto>("EXPANSION_DISABLED", expansion.ToUrlSlug() + " has no database configured on this server.");

    // Only 2, 3 and 5 are accepted, so a bracket of 4 or 0 fails before any schema or database
    // work.
    if (bracket is not (2 or 3 or 5))
      return Result.Fail<ArenaRankingDto>("ARENA_BRACKET_INVALID", "Arena bracket must be 2, 3 or 5.");

    var schema = ExpansionSchema.For(expansion);
    if (!schema.HasArenaTeams)
    {
      // Rated battlegrounds replaced the arena team tables after Wrath.
      return Result.Fail<ArenaRankingDto>("NOT_SUPPORTED",
        expansion.ToUrlSlug() + " has no arena team tables — rated battlegrounds replaced them.");
    }

    PagedResult<ArmoryArenaTeamDto> ladder;
    try
    {
      // Ranks follow the ladder order that GetArenaLadderAsync returns.
      var teams = await _armory.GetArenaLadderAsync(expansion, bracket, page, ct).ConfigureAwait(false);
      if (!teams.IsSuccess)
        return Result.Fail<ArenaRankingDto>(teams.Code!, teams.Error!);

      ladder = teams.Value!;
    }
    catch (Exception ex)
    {
      // The bracket is passed twice because the message template holds two Bracket placeholders,
      // which are filled in order.
      _log.LogError(ex, "Arena ranking {Bracket}v{Bracket} failed for {Expansion}.", bracket, bracket, expansion);
      return Result.Fail<ArenaRankingDto>("RANKING_UNREACHABLE",
        $"The {expansion.ToUrlSlug()} character database could not be read.");
    }

    var start = page.Offset;
    var entries = ladder.Items.Select((t, i) => new RankingArenaEntryDto
    {
      Rank = start + i + 1,
      Team = t,
      Value = t.Rating,
      ValueText = t.Rating.ToString("N0", CultureInfo.InvariantCulture),
    }).ToArray();

    // RatingIsDerived is true when the arena team table has no rating column.
    return Result.Ok(new ArenaRankingDto
    {
      Expansion = expansion.ToUrlSlug(),
      Bracket = bracket,
      Page = ladder.Page,
      PageSize = ladder.PageSize,
      Total = ladder.Total,
      TotalPages = ladder.TotalPages,
      RatingIsDerived = !schema.ArenaTeamHasRating,
      Entries = entries,
    });
  }

  /// <inheritdoc />
  public async Task<Result<RankingSummaryDto>> GetSummaryAsync(string metric, int take = 10, CancellationToken ct = default)
  {
    var m = FindMetric(metric);
    // Guild and arena keys are rejected, because the summary only builds character boards.
    if (m is null || m.Scope != ScopeCharacter)
      return Result.Fail<RankingSummaryDto>("RANKING_METRIC_UNKNOWN", $"'{metric}' is not a character ranking metric.");

    // take is clamped to 1..50, so 0 becomes 1 and 200 becomes 50.
    var page = new PageRequest { Page = 1, PageSize = Math.Clamp(take, 1, 50) };

    var blocks = new List<CharacterRankingDto>(capacity: 5);
    // Expansions are visited in ExpansionSchema.Ordered order and disabled ones are skipped, so
    // the blocks keep that order.
    foreach (var kind in ExpansionSchema.Ordered)
    {
      if (!_connections.EnabledExpansions.Contains(kind))
        continue;

      // Each expansion goes through the full checked path, so it can fail with NOT_SUPPORTED or
      // RANKING_UNREACHABLE without failing the whole summary.
      var result = await GetCharacterRankingAsync(kind, m.Key, null, page, ct).ConfigureAwait(false);
      // A failed expansion still gets an empty block: page 1, the normalised page size, total 0
      // and therefore TotalPages 0.
      blocks.Add(result.IsSuccess
        ? result.Value!
        : Compose(kind, m, ExpansionSchema.For(kind), 1, page.NormalizedPageSize, 0, Array.Empty<RankingCharacterEntryDto>()));
    }

    return Result.Ok(new RankingSummaryDto
    {
      Metric = m.Key,
      MetricName = m.Name,
      Realms = blocks,
    });
  }
}
