/*
 * Reads characters, their gear, talents, achievements, guilds and arena teams from the characters
 * database of each game-version core. Each SELECT is built from the capability flags that
 * ExpansionSchema.For(expansion) returns, so a statement only names columns and tables that build
 * has. Every public read opens its own connection through the injected factory and runs one or two
 * parameterised statements. Rows come back as string-keyed dictionaries and DbRow helpers turn
 * them into records; paged reads run a COUNT and then a LIMIT/OFFSET page with the same parameters
 * on one connection. Lookups across databases walk the enabled expansions in OrderedProbe order
 * and skip any database whose query throws MySqlException.
 */
using Dapper;
using MySqlConnector;
using EvdaNix.Api.Application.Abstractions.Persistence;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Infrastructure.Persistence;

/// <summary>
/// Dapper reads against `characters`, `character_*`, `guild`,
/// `guild_member`, `arena_team` and `arena_team_member`.
///
/// Every statement uses named parameters and reads rows into dictionary
/// records, so a column that one core build spells differently from another
/// is asked for explicitly by alias. Expansion-only columns and tables are
/// guarded by <see cref="ExpansionSchema"/> capability flags; a feature
/// absent from a build returns an empty collection or null.
/// </summary>
public sealed class DapperCharacterRepository : ICharacterRepository
{
    // `deleteDate` is how a core marks a soft-deleted character: NULL or 0
    // while the character still exists.
    private const string Living = "(`deleteDate` IS NULL OR `deleteDate` = 0)";

    /// <summary>
    /// The only instance state. It supplies connections, the list of enabled expansions and the
    /// default expansion, and each call reads these afresh, so no query result is cached between
    /// calls.
    /// </summary>
    private readonly IExpansionConnectionFactory _factory;

    public DapperCharacterRepository(IExpansionConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Opens the characters database of the given expansion through the
    /// connection factory.
    /// </summary>
    private Task<MySqlConnection> OpenCharsAsync(ExpansionKind expansion, CancellationToken ct) =>
        _factory.OpenAsync(ExpansionDatabase.Characters, expansion, ct);

    // ----- character list column set ----------------------------------

    /// <summary>
    /// The `characters` columns that exist on this build, aliased to the
    /// names the mapper reads. `playerBytes` / `playerBytes2` are only
    /// selected where <see cref="ExpansionSchema.HasPlayerBytes"/> is set.
    /// </summary>
    private static string CharacterColumns(ExpansionSchema s)
    {
        // These base columns are selected on every build; the capacity of 70 only presizes the
        // list. Each alias is a fixed lower-case key, and some differ from the column (class
        // becomes class_id, map becomes map_id). MapCharacter reads the same keys whatever the
        // build calls the column.
        var cols = new List<string>(70)
        {
            "`guid` AS guid", "`account` AS account", "`name` AS name",
            "`race` AS race", "`class` AS class_id", "`gender` AS gender",
            "`level` AS level", "`xp` AS xp", "`money` AS money",
            "`playerFlags` AS playerflags",
            "`position_x` AS position_x", "`position_y` AS position_y",
            "`position_z` AS position_z", "`orientation` AS orientation",
            "`map` AS map_id", "`zone` AS zone",
            "`online` AS online", "`totaltime` AS totaltime",
            "`leveltime` AS leveltime", "`logout_time` AS logout_time",
            "`is_logout_resting` AS is_logout_resting", "`rest_bonus` AS rest_bonus",
            "`totalKills` AS totalkills", "`todayKills` AS todaykills",
            "`yesterdayKills` AS yesterdaykills", "`chosenTitle` AS chosentitle",
            "`watchedFaction` AS watchedfaction", "`drunk` AS drunk",
            "`health` AS health", "`grantableLevels` AS grantablelevels",
            "`at_login` AS at_login",
            "`deleteInfos_Account` AS deleted_account",
            "`deleteInfos_Name` AS deleted_name", "`deleteDate` AS deletedate",
            "`guildId` AS guildid",
        };

        // The two packed integers are selected only on builds that have them. MapCharacter decodes
        // them through CharacterAppearance.FromPlayerBytes whenever HasDiscreteAppearance is
        // unset.
        if (s.HasPlayerBytes)
        {
            cols.Add("`playerBytes` AS playerbytes");
            cols.Add("`playerBytes2` AS playerbytes2");
        }

        // Eight separate appearance columns. When this flag is set, MapCharacter builds the
        // appearance from these values and never reads playerbytes.
        if (s.HasDiscreteAppearance)
        {
            cols.Add("`skin` AS skin");
            cols.Add("`face` AS face");
            cols.Add("`hairStyle` AS hairstyle");
            cols.Add("`hairColor` AS haircolor");
            cols.Add("`facialStyle` AS facialstyle");
            cols.Add("`tattoo` AS tattoo");
            cols.Add("`horn` AS horn");
            cols.Add("`blindfold` AS blindfold");
        }

        // An empty name means the build has no active-spec column. Otherwise the schema's column
        // name is placed inside backticks and aliased to the fixed key activespec.
        if (s.ActiveSpecColumn.Length > 0)
            cols.Add($"`{s.ActiveSpecColumn}` AS activespec");
        if (s.HasSpecCountColumn)     cols.Add("`specCount` AS speccount");
        if (s.HasSpecializationColumn) cols.Add("`specialization` AS specialization");
        // Same pattern as the active spec: a build-specific column name, or nothing when it is
        // empty, always aliased to lootspec.
        if (s.LootSpecColumn.Length > 0)
            cols.Add($"`{s.LootSpecColumn}` AS lootspec");
        if (s.HasTalentTreeColumn)    cols.Add("`talentTree` AS talenttree");

        // Arena points and the three honor-point counters travel together under one flag.
        // SearchAsync checks the same flag before it allows the honor and arena-points sorts.
        if (s.HasArenaPoints)
        {
            cols.Add("`arenaPoints` AS arenapoints");
            cols.Add("`totalHonorPoints` AS totalhonorpoints");
            cols.Add("`todayHonorPoints` AS todayhonorpoints");
            cols.Add("`yesterdayHonorPoints` AS yesterdayhonorpoints");
        }
        // Rank points, standing and kill points form a separate honor layout with its own flag,
        // independent of HasArenaPoints.
        if (s.HasHonorLevelColumns)
        {
            cols.Add("`honor_rank_points` AS honor_rank_points");
            cols.Add("`honor_standing` AS honor_standing");
            cols.Add("`killPoints` AS killpoints");
        }
        if (s.HasAchievementPointColumn) cols.Add("`achievementPoint` AS achievementpoint");
        if (s.HasLastLoginColumn)        cols.Add("`last_login` AS last_login");
        if (s.HasCreatedTimeColumn)      cols.Add("`created_time` AS created_time");
        if (s.HasSlotColumn)             cols.Add("`slot` AS char_slot");

        // There are two power layouts. In the named layout, the five named columns are aliased to
        // power_1..power_5, so MapCharacter reads the same keys it uses for numbered columns and
        // loops over a fixed count of 5.
        if (s.CharacterPowerNamed)
        {
            cols.Add("`powerMana` AS power_1");
            cols.Add("`powerRage` AS power_2");
            cols.Add("`powerFocus` AS power_3");
            cols.Add("`powerEnergy` AS power_4");
            cols.Add("`powerHappiness` AS power_5");
        }
        else
        {
            // Mana is selected only in the numbered layout, and MapCharacter puts it first in
            // Powers. With CharacterPowerColumns at 0 the loop adds nothing. Example: mana plus 3
            // power columns adds mana, then power1..power3 aliased power_1..power_3.
            if (s.HasManaColumn) cols.Add("`mana` AS mana");
            for (var i = 1; i <= s.CharacterPowerColumns; i++)
                cols.Add($"`power{i}` AS power_{i}");
        }

        // The result is only the column list: callers put SELECT in front of it and add FROM plus
        // their own clauses after it.
        return string.Join(", ", cols);
    }

    /// <summary>
    /// Maps one row produced by a CharacterColumns select. The schema passed in must be the one
    /// that built the column list, because it decides which keys are read for appearance and for
    /// powers.
    /// </summary>
    private static CharacterRecord MapCharacter(
        IDictionary<string, object?> r, ExpansionKind expansion, ExpansionSchema s)
    {
        // The appearance branch follows the same HasDiscreteAppearance split as CharacterColumns.
        // Either the eight discrete values or the two packed integers are used, never both.
        var appearance = s.HasDiscreteAppearance
            ? new CharacterAppearance(
                DbRow.Int(r, "skin"), DbRow.Int(r, "face"),
                DbRow.Int(r, "hairstyle"), DbRow.Int(r, "haircolor"),
                DbRow.Int(r, "facialstyle"), DbRow.Int(r, "tattoo"),
                DbRow.Int(r, "horn"), DbRow.Int(r, "blindfold"))
            : CharacterAppearance.FromPlayerBytes(
                DbRow.Long(r, "playerbytes"), DbRow.Long(r, "playerbytes2"));

        // Power pools the core reports: Mana is folded in front of the
        // class resources on builds that keep it as a scalar column.
        var powers = new List<int>(8);
        // Powers are ordered with mana first (only when it is a scalar column), then pools 1..N.
        // Example: mana plus 3 pools gives [mana, power_1, power_2, power_3]. The named layout
        // gives five entries and no mana.
        if (s.HasManaColumn) powers.Add(DbRow.Int(r, "mana"));

        // The 5 matches the five named columns, powerMana to powerHappiness, that CharacterColumns
        // adds in the named layout.
        var poolCount = s.CharacterPowerNamed ? 5 : s.CharacterPowerColumns;
        for (var i = 1; i <= poolCount; i++)
            powers.Add(DbRow.Int(r, $"power_{i}"));

        // Keys for columns a build may lack (activespec, arenapoints, last_login, char_slot and
        // others) are read without a flag check. On a build that does not select them the key is
        // simply absent from the row, and the value is whatever DbRow yields for that case.
        return new CharacterRecord
        {
            Expansion = expansion,
            Guid = DbRow.ULong(r, "guid"),
            AccountId = DbRow.Int(r, "account"),
            Name = DbRow.Str(r, "name"),
            RaceId = DbRow.Int(r, "race"),
            ClassId = DbRow.Int(r, "class_id"),
            Gender = DbRow.Int(r, "gender"),
            Level = DbRow.Int(r, "level"),
            Xp = DbRow.Long(r, "xp"),
            Money = DbRow.Long(r, "money"),
            PlayerFlags = DbRow.Int(r, "playerflags"),
            MapId = DbRow.Int(r, "map_id"),
            Zone = DbRow.Int(r, "zone"),
            PositionX = DbRow.Float(r, "position_x"),
            PositionY = DbRow.Float(r, "position_y"),
            PositionZ = DbRow.Float(r, "position_z"),
            Orientation = DbRow.Float(r, "orientation"),
            Online = DbRow.Bool(r, "online"),
            TotalTimeSeconds = DbRow.Int(r, "totaltime"),
            LevelTimeSeconds = DbRow.Int(r, "leveltime"),
            LogoutTime = DbRow.Timestamp(r, "logout_time"),
            IsRestingOnLogout = DbRow.Bool(r, "is_logout_resting"),
            RestBonus = DbRow.Float(r, "rest_bonus"),
            TotalKills = DbRow.Int(r, "totalkills"),
            TodayKills = DbRow.Int(r, "todaykills"),
            YesterdayKills = DbRow.Int(r, "yesterdaykills"),
            ChosenTitle = DbRow.Int(r, "chosentitle"),
            WatchedFaction = DbRow.Int(r, "watchedfaction"),
            Drunk = DbRow.Int(r, "drunk"),
            Health = DbRow.Int(r, "health"),
            GrantableLevels = DbRow.Int(r, "grantablelevels"),
            GuildId = DbRow.Int(r, "guildid"),
            AtLoginFlags = DbRow.Int(r, "at_login"),
            DeletedByAccountId = DbRow.Int(r, "deleted_account"),
            DeletedName = DbRow.Str(r, "deleted_name"),
            DeleteDate = DbRow.Timestamp(r, "deletedate"),
            Appearance = appearance,
            ActiveSpec = DbRow.Int(r, "activespec"),
            SpecCount = DbRow.Int(r, "speccount"),
            Specialization = DbRow.Int(r, "specialization"),
            LootSpecialization = DbRow.Int(r, "lootspec"),
            TalentTree = DbRow.Int(r, "talenttree"),
            ArenaPoints = DbRow.Int(r, "arenapoints"),
            TotalHonorPoints = DbRow.Int(r, "totalhonorpoints"),
            TodayHonorPoints = DbRow.Int(r, "todayhonorpoints"),
            YesterdayHonorPoints = DbRow.Int(r, "yesterdayhonorpoints"),
            HonorRankPoints = DbRow.Int(r, "honor_rank_points"),
            HonorStanding = DbRow.Int(r, "honor_standing"),
            KillPoints = DbRow.Int(r, "killpoints"),
            CachedAchievementPoints = DbRow.Int(r, "achievementpoint"),
            LastLogin = DbRow.Timestamp(r, "last_login"),
            CreatedTime = DbRow.Timestamp(r, "created_time"),
            Powers = powers,
            Slot = DbRow.Int(r, "char_slot"),
        };
    }

    /// <summary>
    /// Shared reader for full character rows. It looks up the schema once, uses it both to build
    /// the column list and to map every row, and appends the caller's tail after FROM.
    /// </summary>
    private async Task<IReadOnlyList<CharacterRecord>> QueryCharactersAsync(
        ExpansionKind expansion, string tail, object parameters, CancellationToken ct)
    {
        var schema = ExpansionSchema.For(expansion);
        // The tail is spliced in as raw SQL. Callers pass constant WHERE/ORDER/LIMIT text, and
        // every value travels in the parameters object as a named parameter.
        var sql = $"SELECT {CharacterColumns(schema)} FROM `characters` {tail}";

        // await using disposes the connection when the method returns, after every row has been
        // mapped.
        await using var conn = await OpenCharsAsync(expansion, ct).ConfigureAwait(false);
        var rows = (await conn.QueryAsync(new CommandDefinition(sql, parameters, cancellationToken: ct)).ConfigureAwait(false))
            .Cast<IDictionary<string, object?>>();
        // ToArray maps all rows while the connection is still open and returns a fixed list. An
        // empty result gives an empty array, not null.
        return rows.Select(r => MapCharacter(r, expansion, schema)).ToArray();
    }

    /// <summary>
    /// Matches on guid without the Living filter, so a soft-deleted character is returned as well.
    /// Returns null when no row matches.
    /// </summary>
    public async Task<CharacterRecord?> GetByGuidAsync(ExpansionKind expansion, ulong guid,
        CancellationToken ct = default)
    {
        var rows = await QueryCharactersAsync(expansion,
            "WHERE `guid` = @Guid LIMIT 1;", new { Guid = guid }, ct).ConfigureAwait(false);
        return rows.Count == 0 ? null : rows[0];
    }

    public async Task<CharacterRecord?> FindByNameAsync(ExpansionKind expansion, string name,
        CancellationToken ct = default)
    {
        // A blank or whitespace name returns null without opening a connection. Otherwise the
        // trimmed name must match exactly; case handling follows the column's collation. Only
        // living characters are considered.
        if (string.IsNullOrWhiteSpace(name)) return null;
        var rows = await QueryCharactersAsync(expansion,
            $"WHERE `name` = @Name AND {Living} LIMIT 1;",
            new { Name = name.Trim() }, ct).ConfigureAwait(false);
        return rows.Count == 0 ? null : rows[0];
    }

    /// <summary>
    /// Returns all living characters of one account, highest level first and then by name. An
    /// account with none gives an empty list.
    /// </summary>
    public Task<IReadOnlyList<CharacterRecord>> GetByAccountAsync(ExpansionKind expansion,
        int accountId, CancellationToken ct = default) =>
        QueryCharactersAsync(expansion,
            $"WHERE `account` = @AccountId AND {Living} ORDER BY `level` DESC, `name` ASC;",
            new { AccountId = accountId }, ct);

    /// <summary>
    /// Counts the same set that GetByAccountAsync returns, without loading the rows. Living is a
    /// const, so the whole statement is a compile-time constant.
    /// </summary>
    public async Task<int> CountByAccountAsync(ExpansionKind expansion, int accountId,
        CancellationToken ct = default)
    {
        const string sql = "SELECT COUNT(*) FROM `characters` " +
                           "WHERE `account` = @AccountId AND " + Living + ";";
        await using var conn = await OpenCharsAsync(expansion, ct).ConfigureAwait(false);
        return await conn.ExecuteScalarAsync<int>(
            new CommandDefinition(sql, new { AccountId = accountId }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the owning account whether or not the character is soft-deleted. When no row
    /// matches, ExecuteScalar yields null, and the int? target carries that through to the caller.
    /// </summary>
    public async Task<int?> GetOwnerAccountIdAsync(ExpansionKind expansion, ulong guid,
        CancellationToken ct = default)
    {
        await using var conn = await OpenCharsAsync(expansion, ct).ConfigureAwait(false);
        return await conn.ExecuteScalarAsync<int?>(
            new CommandDefinition("SELECT `account` FROM `characters` WHERE `guid` = @Guid LIMIT 1;",
                new { Guid = guid }, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task<CharacterLocation?> LocateAsync(ulong guid, CancellationToken ct = default)
    {
        // Guid 0 returns null at once, without asking any database.
        if (guid == 0) return null;

        const string sql =
            "SELECT `guid`, `name`, `account` FROM `characters` WHERE `guid` = @Guid LIMIT 1;";

        // A guid is unique only within one core's database, so every enabled
        // expansion is asked; the first match wins.
        foreach (var expansion in OrderedProbe())
        {
            // Declared outside the try so the check after the catch can read it. Because the catch
            // continues the loop, row is always assigned by the time that check runs.
            IDictionary<string, object?>? row;
            try
            {
                await using var conn = await OpenCharsAsync(expansion, ct).ConfigureAwait(false);
                // QueryFirstOrDefaultAsync returns a dynamic row or null. The as cast gives the
                // row's dictionary view and leaves null as null.
                var found = await conn.QueryFirstOrDefaultAsync(
                    new CommandDefinition(sql, new { Guid = guid }, cancellationToken: ct)).ConfigureAwait(false);
                row = found as IDictionary<string, object?>;
            }
            catch (MySqlException)
            {
                // One unreachable database must not hide a character on the others.
                continue;
            }

            // The first match in probe order wins. If two databases hold the same guid, the
            // character in the default expansion is returned when that expansion is enabled.
            if (row is not null)
            {
                return new CharacterLocation(expansion, DbRow.ULong(row, "guid"),
                    DbRow.Str(row, "name"), DbRow.Int(row, "account"));
            }
        }
        // This is also reached when every database throws, so a full outage looks the same as a
        // character that does not exist.
        return null;
    }

    /// <summary>
    /// Every enabled expansion once, with the configured default first
    /// when it is enabled, so a lookup across databases leans toward the
    /// default. A caller that already knows the expansion goes straight to
    /// <see cref="GetByGuidAsync"/> instead.
    /// </summary>
    private IReadOnlyList<ExpansionKind> OrderedProbe()
    {
        // With zero or one enabled expansion, or a default that is not enabled, the factory's own
        // list is returned unchanged.
        var enabled = _factory.EnabledExpansions;
        if (enabled.Count <= 1 || !enabled.Contains(_factory.DefaultExpansion))
            return enabled;

        // The default goes first and the rest keep their original order. Example: enabled [A, B,
        // C] with default B gives [B, A, C].
        var ordered = new List<ExpansionKind>(enabled.Count) { _factory.DefaultExpansion };
        foreach (var expansion in enabled)
        {
            if (expansion != _factory.DefaultExpansion) ordered.Add(expansion);
        }
        return ordered;
    }

    public async Task<CharacterLocation?> LocateByNameAsync(string name,
        CancellationToken ct = default)
    {
        // Same probe as LocateAsync, but by exact trimmed name and only over living characters. A
        // blank name returns null without a query.
        if (string.IsNullOrWhiteSpace(name)) return null;
        var needle = name.Trim();

        // Built once before the loop; the name travels as a parameter, so the same text serves
        // every database.
        var sql = $"SELECT `guid`, `name`, `account` FROM `characters` " +
                  $"WHERE `name` = @Name AND {Living} LIMIT 1;";

        foreach (var expansion in OrderedProbe())
        {
            IDictionary<string, object?>? row;
            try
            {
                await using var conn = await OpenCharsAsync(expansion, ct).ConfigureAwait(false);
                var found = await conn.QueryFirstOrDefaultAsync(
                    new CommandDefinition(sql, new { Name = needle }, cancellationToken: ct)).ConfigureAwait(false);
                row = found as IDictionary<string, object?>;
            }
            catch (MySqlException)
            {
                // Skips a database that cannot be queried, as LocateAsync does, so the remaining
                // ones are still searched.
                continue;
            }

            if (row is not null)
            {
                return new CharacterLocation(expansion, DbRow.ULong(row, "guid"),
                    DbRow.Str(row, "name"), DbRow.Int(row, "account"));
            }
        }
        return null;
    }

    /// <summary>
    /// Returns one entry per enabled expansion, in the factory's order rather than OrderedProbe's,
    /// each counted with CountByAccountAsync.
    /// </summary>
    public async Task<IReadOnlyList<AccountCharacterCount>> CountByAccountAllExpansionsAsync(
        int accountId, CancellationToken ct = default)
    {
        var results = new List<AccountCharacterCount>(5);
        foreach (var expansion in _factory.EnabledExpansions)
        {
            // A MySqlException from one database becomes a count of 0 for that expansion. Any
            // other exception, including cancellation, propagates and ends the whole call.
            int count;
            try
            {
                count = await CountByAccountAsync(expansion, accountId, ct).ConfigureAwait(false);
            }
            catch (MySqlException)
            {
                count = 0;
            }

            // Zero is reported, not omitted: an unreachable database reads as 0.
            results.Add(new AccountCharacterCount(expansion, count));
        }
        return results;
    }

    // ----- admin search ------------------------------------------------

    public async Task<PagedResult<CharacterRecord>> SearchAsync(ExpansionKind expansion,
        CharacterSearchFilter filter, PageRequest page, CancellationToken ct = default)
    {
        // The WHERE clause is built once. The COUNT runs first and then the page query, both with
        // the same DynamicParameters, so Total counts every match before paging.
        var schema = ExpansionSchema.For(expansion);
        var (where, parameters) = BuildCharacterWhere(filter);

        // Take and Skip are added after BuildCharacterWhere; only the page statement references
        // them, though the count statement is sent the same parameter set.
        parameters.Add("Take", page.NormalizedPageSize);
        parameters.Add("Skip", page.Offset);

        // Each build-specific sort has a when guard. When the flag is unset, the request falls
        // through to the default order instead of naming a column the build lacks. Example:
        // HonorDesc on a build without HasArenaPoints sorts by level DESC, xp DESC, name ASC.
        var order = filter.Sort switch
        {
            CharacterSortOrder.NameAsc => "`name` ASC",
            CharacterSortOrder.KillsDesc => "`totalKills` DESC, `level` DESC",
            CharacterSortOrder.PlayTimeDesc => "`totaltime` DESC, `level` DESC",
            CharacterSortOrder.MoneyDesc => "`money` DESC, `level` DESC",
            CharacterSortOrder.HonorDesc when schema.HasArenaPoints =>
                "`totalHonorPoints` DESC, `totalKills` DESC, `level` DESC",
            CharacterSortOrder.ArenaPointsDesc when schema.HasArenaPoints =>
                "`arenaPoints` DESC, `totalKills` DESC, `level` DESC",
            CharacterSortOrder.AchievementPointsDesc when schema.HasAchievementPointColumn =>
                "`achievementPoint` DESC, `level` DESC",
            _ => "`level` DESC, `xp` DESC, `name` ASC",
        };

        // The where string may be empty, which leaves a bare FROM with no filter.
        var countSql = $"SELECT COUNT(*) FROM `characters` {where};";
        var pageSql = $"SELECT {CharacterColumns(schema)} FROM `characters` {where} " +
                      $"ORDER BY {order} LIMIT @Take OFFSET @Skip;";

        await using var conn = await OpenCharsAsync(expansion, ct).ConfigureAwait(false);
        // COUNT(*) is read as long, so Total keeps the server's 64-bit count.
        var total = await conn.ExecuteScalarAsync<long>(
            new CommandDefinition(countSql, parameters, cancellationToken: ct)).ConfigureAwait(false);
        var rows = (await conn.QueryAsync(
            new CommandDefinition(pageSql, parameters, cancellationToken: ct)).ConfigureAwait(false))
            .Cast<IDictionary<string, object?>>();

        // Page and PageSize echo the normalised values, so the response states the same page size
        // and position that produced Skip and Take.
        return new PagedResult<CharacterRecord>
        {
            Items = rows.Select(r => MapCharacter(r, expansion, schema)).ToArray(),
            Page = page.NormalizedPage,
            PageSize = page.NormalizedPageSize,
            Total = total,
        };
    }

    /// <summary>
    /// Living characters ranked by the number of stored achievements, then
    /// by level and name.
    /// </summary>
    public async Task<PagedResult<CharacterAchievementLeader>> GetAchievementLeadersAsync(
        ExpansionKind expansion, PageRequest page, CancellationToken ct = default)
    {
        // Builds without the table get an empty page, as GetAchievementsAsync does.
        if (!ExpansionSchema.For(expansion).HasCharacterAchievement)
            return new PagedResult<CharacterAchievementLeader> { Page = page.NormalizedPage, PageSize = page.NormalizedPageSize };

        // Only Take and Skip are bound; the count statement below needs no parameters.
        var parameters = new DynamicParameters();
        parameters.Add("Take", page.NormalizedPageSize);
        parameters.Add("Skip", page.Offset);

        await using var conn = await OpenCharsAsync(expansion, ct).ConfigureAwait(false);

        // The inner join means only living characters with at least one achievement row are
        // counted. DISTINCT collapses a character's many achievement rows into one.
        const string countSql = "SELECT COUNT(DISTINCT a.`guid`)\n" +
                                "FROM `character_achievement` a\n" +
                                "JOIN `characters` c ON c.`guid` = a.`guid`\n" +
                                "WHERE (c.`deleteDate` IS NULL OR c.`deleteDate` = 0);";
        var total = await conn.ExecuteScalarAsync<long>(
            new CommandDefinition(countSql, cancellationToken: ct)).ConfigureAwait(false);

        // Achievement count is the ordering key on every build, so ordering
        // does not depend on a cached points column.
        const string sql = "SELECT  c.`guid`            AS guid,\n" +
                           "        c.`name`            AS name,\n" +
                           "        c.`race`            AS race,\n" +
                           "        c.`class`           AS class,\n" +
                           "        c.`gender`          AS gender,\n" +
                           "        c.`level`           AS level,\n" +
                           "        c.`guildid`         AS guildid,\n" +
                           "        c.`online`          AS online,\n" +
                           "        COUNT(a.`achievement`) AS achievements\n" +
                           "FROM `characters` c\n" +
                           "JOIN `character_achievement` a ON a.`guid` = c.`guid`\n" +
                           "WHERE (c.`deleteDate` IS NULL OR c.`deleteDate` = 0)\n" +
                           "GROUP BY c.`guid`, c.`name`, c.`race`, c.`class`, c.`gender`,\n" +
                           "         c.`level`, c.`guildid`, c.`online`\n" +
                           "ORDER BY achievements DESC, c.`level` DESC, c.`name` ASC\n" +
                           "LIMIT @Take OFFSET @Skip;";

        // The page groups by every selected character column, so COUNT(achievement) is a
        // per-character total. Ties on that count are broken by level and then name, which keeps
        // page boundaries consistent between requests.
        var rows = (await conn.QueryAsync(
            new CommandDefinition(sql, parameters, cancellationToken: ct)).ConfigureAwait(false))
            .Cast<IDictionary<string, object?>>();

        // Leaders carry only the grouped columns, not a full CharacterRecord.
        return new PagedResult<CharacterAchievementLeader>
        {
            Items = rows.Select(r => new CharacterAchievementLeader(
                Guid: DbRow.ULong(r, "guid"),
                Name: DbRow.Str(r, "name"),
                RaceId: DbRow.Int(r, "race"),
                ClassId: DbRow.Int(r, "class"),
                Gender: DbRow.Int(r, "gender"),
                Level: DbRow.Int(r, "level"),
                GuildId: DbRow.Int(r, "guildid"),
                Online: DbRow.Bool(r, "online"),
                Achievements: DbRow.Int(r, "achievements"))).ToArray(),
            Page = page.NormalizedPage,
            PageSize = page.NormalizedPageSize,
            Total = total,
        };
    }

    /// <summary>
    /// The whole filter as one WHERE clause with named parameters. The
    /// build-specific sorts are guarded in <see cref="SearchAsync"/>.
    /// </summary>
    private static (string Where, DynamicParameters Parameters) BuildCharacterWhere(
        CharacterSearchFilter f)
    {
        // Each filter that is set adds one clause and, where it carries a value, one named
        // parameter. The clauses are joined with AND, so every extra filter narrows the result.
        var clauses = new List<string>(10);
        var p = new DynamicParameters();

        // Soft-deleted characters are hidden unless the filter asks for them.
        if (!f.IncludeDeleted) clauses.Add(Living);

        // The name filter is a substring match. EscapeLike trims the input and escapes backslash,
        // % and _, then the result is wrapped in %. Example: 'a_b' becomes '%a\_b%' and matches
        // only a literal underscore.
        if (!string.IsNullOrWhiteSpace(f.Name))
        {
            clauses.Add("`name` LIKE @Name");
            p.Add("Name", $"%{EscapeLike(f.Name)}%");
        }
        // The pattern is { } race binds the value of a non-null int?; a null leaves the filter
        // off. The class, gender, level and guild filters below follow the same pattern.
        if (f.RaceId is { } race)
        {
            clauses.Add("`race` = @Race");
            p.Add("Race", race);
        }
        if (f.ClassId is { } cls)
        {
            clauses.Add("`class` = @Class");
            p.Add("Class", cls);
        }
        if (f.Gender is { } gender)
        {
            clauses.Add("`gender` = @Gender");
            p.Add("Gender", gender);
        }
        // MinLevel and MaxLevel apply independently. A MinLevel above MaxLevel matches no row, and
        // the page comes back empty with a Total of 0.
        if (f.MinLevel is { } min)
        {
            clauses.Add("`level` >= @MinLevel");
            p.Add("MinLevel", min);
        }
        if (f.MaxLevel is { } max)
        {
            clauses.Add("`level` <= @MaxLevel");
            p.Add("MaxLevel", max);
        }
        if (f.GuildId is { } guildId)
        {
            clauses.Add("`guildId` = @GuildId");
            p.Add("GuildId", guildId);
        }
        // A constant clause that needs no parameter.
        if (f.OnlineOnly)
        {
            clauses.Add("`online` = 1");
        }
        // RaceIds is ANDed with RaceId, so when both are set the single race must also be in the
        // list. A null or empty list adds no clause.
        if (f.RaceIds is { Count: > 0 })
        {
            // Dapper expands the array parameter into an IN list.
            clauses.Add("`race` IN @RaceIds");
            // Duplicates are removed before Dapper expands the array, so the IN list holds each id
            // once.
            p.Add("RaceIds", f.RaceIds.Distinct().ToArray());
        }

        // With no clauses the WHERE keyword is left out entirely. Callers place the string
        // directly after FROM.
        var where = clauses.Count == 0 ? string.Empty : "WHERE " + string.Join(" AND ", clauses);
        return (where, p);
    }

    /// <summary>
    /// Returns the equipped items of one character: bag-0 inventory rows with slot below 19, joined
    /// to their item instances and ordered by slot. An empty slot has no row, so the list can be
    /// shorter than 19.
    /// </summary>
    public async Task<IReadOnlyList<CharacterEquipmentSlot>> GetEquipmentAsync(
        ExpansionKind expansion, ulong guid, CancellationToken ct = default)
    {
        var s = ExpansionSchema.For(expansion);

        // `character_inventory` joins `item_instance` by item GUID.
        // Equipped gear is bag 0, slots 0..18.
        var cols = new List<string>(14)
        {
            "ci.`slot` AS eq_slot", "ii.`guid` AS item_guid", "ii.`itemEntry` AS itementry",
            "ii.`count` AS item_count", "ii.`durability` AS durability",
            "ii.`randomPropertyId` AS randomproperty", "ii.`flags` AS item_flags",
            "ii.`enchantments` AS enchantments",
        };
        // Each optional item_instance column is selected here only when its flag is set, and
        // MapEquipmentSlot reads it only under the same flag.
        if (s.ItemInstanceHasItemLevel) cols.Add("ii.`itemLevel` AS itemlevel");
        if (s.ItemInstanceHasBonusList) cols.Add("ii.`bonusListIDs` AS bonuslist");
        if (s.ItemInstanceHasTransmog) cols.Add("ii.`transmogrifyId` AS transmog");
        if (s.ItemInstanceHasReforge)  cols.Add("ii.`reforgeID` AS reforge");
        if (s.ItemInstanceHasUpgrade)  cols.Add("ii.`upgradeId` AS upgradeid");

        // The inner join drops any inventory row whose item instance is missing.
        var sql = "SELECT " + string.Join(", ", cols) + "\n" +
                  "FROM `character_inventory` ci\n" +
                  "JOIN `item_instance` ii ON ii.`guid` = ci.`item`\n" +
                  "WHERE ci.`guid` = @Guid AND ci.`bag` = 0 AND ci.`slot` < 19\n" +
                  "ORDER BY ci.`slot`;";

        await using var conn = await OpenCharsAsync(expansion, ct).ConfigureAwait(false);
        var rows = (await conn.QueryAsync(
            new CommandDefinition(sql, new { Guid = guid }, cancellationToken: ct)).ConfigureAwait(false))
            .Cast<IDictionary<string, object?>>();

        return rows.Select(r => MapEquipmentSlot(r, s)).ToArray();
    }

    private static CharacterEquipmentSlot MapEquipmentSlot(IDictionary<string, object?> r,
        ExpansionSchema s)
    {
        // The parsed list holds one ID per triple. Index 0 is reported as the permanent enchant,
        // and indexes 2 to 4 are collected as socket enchants.
        var enchants = ParseEnchantments(DbRow.Str(r, "enchantments"));
        var sockets = new List<int>(3);
        // The loop stops at index 4 or at the end of the list, whichever comes first, and skips
        // zeros. Example: IDs [1500, 0, 3520, 0, 3100] give sockets [3520, 3100].
        for (var i = 2; i <= 4 && i < enchants.Count; i++)
        {
            if (enchants[i] != 0) sockets.Add(enchants[i]);
        }

        // Each optional numeric field becomes null in two cases: the build lacks the column, or
        // the stored value is 0 or below. BonusListIds is an empty string where the column is
        // absent.
        return new CharacterEquipmentSlot
        {
            Slot = DbRow.Int(r, "eq_slot"),
            ItemGuid = DbRow.ULong(r, "item_guid"),
            ItemEntry = DbRow.Int(r, "itementry"),
            Count = DbRow.Int(r, "item_count"),
            Durability = DbRow.Int(r, "durability"),
            RandomPropertyId = DbRow.Int(r, "randomproperty"),
            Flags = DbRow.Long(r, "item_flags"),
            PermanentEnchantId = enchants.Count > 0 ? enchants[0] : 0,
            SocketEnchantIds = sockets,
            AllEnchantIds = enchants,
            ItemLevelOverride = s.ItemInstanceHasItemLevel ? DbRow.Int(r, "itemlevel") is > 0 ? DbRow.Int(r, "itemlevel") : null : null,
            TransmogItemEntry = s.ItemInstanceHasTransmog ? DbRow.Int(r, "transmog") is > 0 ? DbRow.Int(r, "transmog") : null : null,
            UpgradeId = s.ItemInstanceHasUpgrade ? DbRow.Int(r, "upgradeid") is > 0 ? DbRow.Int(r, "upgradeid") : null : null,
            ReforgeId = s.ItemInstanceHasReforge ? DbRow.Int(r, "reforge") is > 0 ? DbRow.Int(r, "reforge") : null : null,
            BonusListIds = s.ItemInstanceHasBonusList ? DbRow.Str(r, "bonuslist") : string.Empty,
        };
    }

    /// <summary>
    /// `item_instance.enchantments` is space-separated (ID, duration, charges)
    /// triples; the ID of each triple is returned, unparsable ones as 0.
    /// </summary>
    private static IReadOnlyList<int> ParseEnchantments(string? raw)
    {
        // Null, empty or whitespace input gives an empty list. PermanentEnchantId then becomes 0
        // and the socket list stays empty.
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<int>();
        // RemoveEmptyEntries absorbs repeated spaces, so token positions count real values only.
        var parts = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var ids = new List<int>(parts.Length / 3 + 1);
        // Every third token is an enchantment ID: tokens 0, 3, 6…
        for (var i = 0; i < parts.Length; i += 3)
        {
            // A non-numeric token becomes 0 so that each list index still equals its triple index.
            // Example: '10 0 0 x 0 0 7' reads tokens 0, 3 and 6 and gives [10, 0, 7]; a final
            // partial triple still contributes its first token.
            ids.Add(int.TryParse(parts[i], out var id) ? id : 0);
        }
        return ids;
    }

    public async Task<CharacterTalentSet> GetTalentsAsync(ExpansionKind expansion, ulong guid,
        int? spec = null, CancellationToken ct = default)
    {
        var s = ExpansionSchema.For(expansion);

        // If either flag is missing, the spellbook path is taken and the spec argument is not
        // used.
        if (!s.HasCharacterTalent || s.TalentColumn.Length == 0)
        {
            // Without a `character_talent` table the learned talent spells are
            // taken from `character_spell`; there is no spec dimension and no rank.
            var spells = await GetSpellsAsync(expansion, guid, ct).ConfigureAwait(false);
            // Only spells that are active and not disabled are kept. Rank and spec are 0 in every
            // entry, and DerivedFromSpellbook tells callers the data came this way.
            return new CharacterTalentSet
            {
                IdKind = TalentIdKind.SpellId,
                DerivedFromSpellbook = true,
                Entries = spells
                    .Where(sp => sp.Active && !sp.Disabled)
                    .Select(sp => new CharacterTalentEntry(sp.SpellId, 0, 0))
                    .ToArray(),
            };
        }

        // TalentColumn is the build's name for the talent ID column. It is spliced into both the
        // SELECT and the ORDER BY, always aliased to talent_id.
        var cols = new List<string>(3)
        {
            $"`{s.TalentColumn}` AS talent_id", "`spec` AS spec",
        };
        // Rank is selected only where the table has it; in every other case each entry's rank is
        // 0.
        if (s.TalentHasRank) cols.Add("`current_rank` AS current_rank");

        // A null spec returns every spec. Spec is always bound, as 0 when unused, so the parameter
        // object has the same shape either way.
        var filter = spec is null ? string.Empty : " AND `spec` = @Spec";
        var sql = $"SELECT {string.Join(", ", cols)} FROM `character_talent` " +
                  $"WHERE `guid` = @Guid{filter} ORDER BY `spec`, `{s.TalentColumn}`;";

        await using var conn = await OpenCharsAsync(expansion, ct).ConfigureAwait(false);
        var rows = (await conn.QueryAsync(
            new CommandDefinition(sql, new { Guid = guid, Spec = spec ?? 0 }, cancellationToken: ct)).ConfigureAwait(false))
            .Cast<IDictionary<string, object?>>();

        var entries = rows.Select(r => new CharacterTalentEntry(
            DbRow.Int(r, "talent_id"),
            s.TalentHasRank ? DbRow.Int(r, "current_rank") : 0,
            DbRow.Int(r, "spec"))).ToArray();

        // IdKind is SpellId only when the column is named exactly "spell"; any other name is
        // reported as TalentDbcId.
        return new CharacterTalentSet
        {
            IdKind = s.TalentColumn == "spell" ? TalentIdKind.SpellId : TalentIdKind.TalentDbcId,
            DerivedFromSpellbook = false,
            Entries = entries,
        };
    }

    // ----- secondary tables --------------------------------------------

    /// <summary>
    /// Aggregate stats from `character_stats`, or null where the build has
    /// no such table or the character no row.
    /// </summary>
    public async Task<CharacterStatsRecord?> GetStatsAsync(ExpansionKind expansion, ulong guid,
        CancellationToken ct = default)
    {
        var s = ExpansionSchema.For(expansion);
        // Null is returned when the build has no character_stats table. A missing row for the guid
        // also gives null, further down.
        if (!s.HasCharacterStats) return null;

        // maxhealth comes first, then maxpower1..N for StatsPowerColumns; the capacity of 32 only
        // presizes the list.
        var cols = new List<string>(32) { "`maxhealth` AS maxhealth" };
        for (var i = 1; i <= s.StatsPowerColumns; i++)
            cols.Add($"`maxpower{i}` AS maxpower{i}");
        // These stat, resistance, percentage and power columns are selected on every build that
        // has the table.
        cols.AddRange([
            "`strength` AS strength", "`agility` AS agility", "`stamina` AS stamina",
            "`intellect` AS intellect", "`spirit` AS spirit", "`armor` AS armor",
            "`resHoly` AS resholy", "`resFire` AS resfire", "`resNature` AS resnature",
            "`resFrost` AS resfrost", "`resShadow` AS resshadow", "`resArcane` AS resarcane",
            "`blockPct` AS blockpct", "`dodgePct` AS dodgepct", "`parryPct` AS parrypct",
            "`critPct` AS critpct", "`rangedCritPct` AS rangedcritpct",
            "`spellCritPct` AS spellcritpct", "`attackPower` AS attackpower",
            "`rangedAttackPower` AS rangedattackpower", "`spellPower` AS spellpower",
        ]);
        // Resilience is optional; where the build lacks it, the record carries null.
        if (s.StatsHasResilience) cols.Add("`resilience` AS resilience");

        var sql = "SELECT " + string.Join(", ", cols) +
                  " FROM `character_stats` WHERE `guid` = @Guid LIMIT 1;";

        await using var conn = await OpenCharsAsync(expansion, ct).ConfigureAwait(false);
        var row = await conn.QueryFirstOrDefaultAsync(
            new CommandDefinition(sql, new { Guid = guid }, cancellationToken: ct)).ConfigureAwait(false);
        // This pattern rejects a null result (no row for the guid) and binds the dictionary view
        // in one step.
        if (row is not IDictionary<string, object?> r) return null;

        // MaxPowers has exactly StatsPowerColumns entries in column order, with maxpower1 at index
        // 0.
        var maxPowers = new List<int>(s.StatsPowerColumns);
        for (var i = 1; i <= s.StatsPowerColumns; i++) maxPowers.Add(DbRow.Int(r, $"maxpower{i}"));

        return new CharacterStatsRecord
        {
            Guid = guid,
            MaxHealth = DbRow.Int(r, "maxhealth"),
            MaxPowers = maxPowers,
            Strength = DbRow.Int(r, "strength"),
            Agility = DbRow.Int(r, "agility"),
            Stamina = DbRow.Int(r, "stamina"),
            Intellect = DbRow.Int(r, "intellect"),
            Spirit = DbRow.Int(r, "spirit"),
            Armor = DbRow.Int(r, "armor"),
            ResistHoly = DbRow.Int(r, "resholy"),
            ResistFire = DbRow.Int(r, "resfire"),
            ResistNature = DbRow.Int(r, "resnature"),
            ResistFrost = DbRow.Int(r, "resfrost"),
            ResistShadow = DbRow.Int(r, "resshadow"),
            ResistArcane = DbRow.Int(r, "resarcane"),
            BlockPct = DbRow.Float(r, "blockpct"),
            DodgePct = DbRow.Float(r, "dodgepct"),
            ParryPct = DbRow.Float(r, "parrypct"),
            CritPct = DbRow.Float(r, "critpct"),
            RangedCritPct = DbRow.Float(r, "rangedcritpct"),
            SpellCritPct = DbRow.Float(r, "spellcritpct"),
            AttackPower = DbRow.Int(r, "attackpower"),
            RangedAttackPower = DbRow.Int(r, "rangedattackpower"),
            SpellPower = DbRow.Int(r, "spellpower"),
            Resilience = s.StatsHasResilience ? DbRow.Int(r, "resilience") : null,
        };
    }

    /// <summary>Shared query-and-map helper for the list reads.</summary>
    private async Task<IReadOnlyList<T>> ListAsync<T>(
        ExpansionKind expansion, string sql, object parameters,
        Func<IDictionary<string, object?>, T> map, CancellationToken ct)
    {
        // Every list read below goes through here: one connection, one statement and one mapping
        // pass per call.
        await using var conn = await OpenCharsAsync(expansion, ct).ConfigureAwait(false);
        var rows = (await conn.QueryAsync(
            new CommandDefinition(sql, parameters, cancellationToken: ct)).ConfigureAwait(false))
            .Cast<IDictionary<string, object?>>();
        // ToArray runs the map while the connection is still open and returns a fixed list.
        return rows.Select(map).ToArray();
    }

    public Task<IReadOnlyList<CharacterAchievementEntry>> GetAchievementsAsync(
        ExpansionKind expansion, ulong guid, CancellationToken ct = default)
    {
        var s = ExpansionSchema.For(expansion);
        // Builds without the table get a completed empty task and no connection is opened. The
        // method is not async, so it returns ListAsync's task directly.
        if (!s.HasCharacterAchievement)
            return Task.FromResult<IReadOnlyList<CharacterAchievementEntry>>(
                Array.Empty<CharacterAchievementEntry>());

        // Most recently earned achievements come first.
        const string sql = "SELECT `achievement` AS achievement, `date` AS earned\n" +
                           "FROM `character_achievement`\n" +
                           "WHERE `guid` = @Guid\n" +
                           "ORDER BY `date` DESC;";
        return ListAsync(expansion, sql, new { Guid = guid },
            r => new CharacterAchievementEntry(
                DbRow.Int(r, "achievement"), DbRow.Timestamp(r, "earned")), ct);
    }

    public Task<IReadOnlyList<CharacterAchievementProgressEntry>> GetAchievementProgressAsync(
        ExpansionKind expansion, ulong guid, CancellationToken ct = default)
    {
        var s = ExpansionSchema.For(expansion);
        // Returns an empty list without a query on builds that have no progress table.
        if (!s.HasAchievementProgress)
            return Task.FromResult<IReadOnlyList<CharacterAchievementProgressEntry>>(
                Array.Empty<CharacterAchievementProgressEntry>());

        // The completed column is added only where the table has it. The mapper's &&
        // short-circuits, so on other builds the key is never read and the value is false.
        var sql = "SELECT `criteria` AS criteria, `counter` AS counter, `date` AS updated" +
                   (s.AchievementProgressHasCompleted ? ", `completed` AS completed" : string.Empty) +
                   "\nFROM `character_achievement_progress`\nWHERE `guid` = @Guid;";

        return ListAsync(expansion, sql, new { Guid = guid },
            r => new CharacterAchievementProgressEntry(
                DbRow.Int(r, "criteria"), DbRow.Long(r, "counter"),
                DbRow.Timestamp(r, "updated"),
                s.AchievementProgressHasCompleted && DbRow.Bool(r, "completed")), ct);
    }

    public Task<IReadOnlyList<CharacterSkillEntry>> GetSkillsAsync(ExpansionKind expansion,
        ulong guid, CancellationToken ct = default)
    {
        // Skills, reputations and spells run on every build without a schema check. Each is
        // ordered by its own key, except spells, which keep the server's row order.
        const string sql = "SELECT `skill` AS skill, `value` AS skill_value, `max` AS skill_max\n" +
                           "FROM `character_skills`\nWHERE `guid` = @Guid\nORDER BY `skill`;";
        return ListAsync(expansion, sql, new { Guid = guid },
            r => new CharacterSkillEntry(
                DbRow.Int(r, "skill"), DbRow.Int(r, "skill_value"), DbRow.Int(r, "skill_max")), ct);
    }

    public Task<IReadOnlyList<CharacterReputationEntry>> GetReputationsAsync(ExpansionKind expansion,
        ulong guid, CancellationToken ct = default)
    {
        const string sql = "SELECT `faction` AS faction, `standing` AS standing, `flags` AS flags\n" +
                           "FROM `character_reputation`\nWHERE `guid` = @Guid\nORDER BY `faction`;";
        // Rows map by position into CharacterReputationEntry: faction, standing and flags, all
        // read as int.
        return ListAsync(expansion, sql, new { Guid = guid },
            r => new CharacterReputationEntry(
                DbRow.Int(r, "faction"), DbRow.Int(r, "standing"), DbRow.Int(r, "flags")), ct);
    }

    public Task<IReadOnlyList<CharacterSpellEntry>> GetSpellsAsync(ExpansionKind expansion,
        ulong guid, CancellationToken ct = default)
    {
        const string sql = "SELECT `spell` AS spell, `active` AS active, `disabled` AS disabled\n" +
                           "FROM `character_spell`\nWHERE `guid` = @Guid;";
        // Every row is returned, including inactive and disabled spells. GetTalentsAsync does its
        // own filtering when it builds a talent set from this list.
        return ListAsync(expansion, sql, new { Guid = guid },
            r => new CharacterSpellEntry(
                DbRow.Int(r, "spell"), DbRow.Bool(r, "active"), DbRow.Bool(r, "disabled")), ct);
    }

    public Task<IReadOnlyList<CharacterCurrencyEntry>> GetCurrenciesAsync(ExpansionKind expansion,
        ulong guid, CancellationToken ct = default)
    {
        var s = ExpansionSchema.For(expansion);
        // Returns an empty list without a query on builds that have no currency table.
        if (!s.HasCharacterCurrency)
            return Task.FromResult<IReadOnlyList<CharacterCurrencyEntry>>(
                Array.Empty<CharacterCurrencyEntry>());

        // The week and season column names vary by build and are left out when empty; flags is
        // left out under its own flag. The mapper still reads week_count, season_count and flags
        // on every build, so where they were not selected the key is absent from the row.
        var cols = new List<string>(5) { "`currency` AS currency", "`total_count` AS total_count" };
        if (s.CurrencyWeekColumn.Length > 0)
            cols.Add($"`{s.CurrencyWeekColumn}` AS week_count");
        if (s.CurrencySeasonColumn.Length > 0)
            cols.Add($"`{s.CurrencySeasonColumn}` AS season_count");
        if (s.CurrencyHasFlags) cols.Add("`flags` AS flags");

        var sql = "SELECT " + string.Join(", ", cols) +
                  " FROM `character_currency` WHERE `guid` = @Guid ORDER BY `currency`;";
        return ListAsync(expansion, sql, new { Guid = guid },
            r => new CharacterCurrencyEntry(
                DbRow.Int(r, "currency"), DbRow.Long(r, "total_count"),
                DbRow.Long(r, "week_count"), DbRow.Long(r, "season_count"),
                DbRow.Int(r, "flags")), ct);
    }

    public async Task<IReadOnlyList<CharacterGlyphEntry>> GetGlyphsAsync(ExpansionKind expansion,
        ulong guid, int? spec = null, CancellationToken ct = default)
    {
        var s = ExpansionSchema.For(expansion);
        // With no glyph table or a None layout, the method returns an empty list and sends no
        // query.
        if (!s.HasCharacterGlyphs || s.GlyphLayout == GlyphStorage.None)
            return Array.Empty<CharacterGlyphEntry>();

        // The spec filter column depends on the layout: talentGroup for one row per glyph, spec
        // for the other two layouts.
        var groupCol = s.GlyphLayout == GlyphStorage.RowPerGlyph ? "talentGroup" : "spec";
        // The filter holds only a column name chosen above and a parameter placeholder. A null
        // spec leaves it empty and returns every spec.
        var filter = spec is null ? string.Empty : $" AND `{groupCol}` = @Spec";

        string sql;
        switch (s.GlyphLayout)
        {
            case GlyphStorage.RowPerSlot:
                // One row per (spec, slot) pair, ordered so each spec's slots come out together.
                sql = "SELECT `spec` AS spec, `slot` AS glyph_slot, `glyph` AS glyph " +
                      "FROM `character_glyphs` WHERE `guid` = @Guid" + filter +
                      " ORDER BY `spec`, `slot`;";
                break;
            case GlyphStorage.RowPerGlyph:
                // One row per glyph with no slot column; the mapper reports its slot as -1.
                sql = "SELECT `talentGroup` AS spec, `glyphId` AS glyph " +
                      "FROM `character_glyphs` WHERE `guid` = @Guid" + filter + ";";
                break;
            default: // Columns
                // Column layout: one row per spec holding glyph1..glyphN; it is expanded after the
                // query.
                sql = BuildColumnGlyphSql(s.GlyphColumnCount, filter);
                break;
        }

        await using var conn = await OpenCharsAsync(expansion, ct).ConfigureAwait(false);
        // ToArray gives ExpandColumnGlyphs an IReadOnlyList, and both branches below iterate rows
        // that are already loaded.
        var rows = (await conn.QueryAsync(
            new CommandDefinition(sql, new { Guid = guid, Spec = spec ?? 0 }, cancellationToken: ct)).ConfigureAwait(false))
            .Cast<IDictionary<string, object?>>().ToArray();

        if (s.GlyphLayout != GlyphStorage.Columns)
        {
            // The row layouts drop entries with glyph ID 0, which matches the column layout, where
            // empty columns are skipped too.
            return rows.Select(r => new CharacterGlyphEntry(
                DbRow.Int(r, "spec"),
                s.GlyphLayout == GlyphStorage.RowPerGlyph ? -1 : DbRow.Int(r, "glyph_slot"),
                DbRow.Int(r, "glyph")))
                .Where(g => g.GlyphId != 0).ToArray();
        }

        // Column-per-slot: `glyph1` .. `glyphN` on one row per spec. Expand to
        // the same (spec, slot, glyph) shape so callers see one contract.
        return ExpandColumnGlyphs(rows, s.GlyphColumnCount);
    }

    /// <summary>
    /// SQL for the column-per-slot glyph layout.
    /// </summary>
    private static string BuildColumnGlyphSql(int columnCount, string filter)
    {
        // Example: a column count of 3 selects spec, glyph1, glyph2 and glyph3.
        var cols = new List<string>(columnCount + 1) { "`spec` AS spec" };
        for (var i = 1; i <= columnCount; i++) cols.Add($"`glyph{i}` AS glyph{i}");
        return "SELECT " + string.Join(", ", cols) +
               $" FROM `character_glyphs` WHERE `guid` = @Guid{filter} ORDER BY `spec`;";
    }

    private static IReadOnlyList<CharacterGlyphEntry> ExpandColumnGlyphs(
        IReadOnlyList<IDictionary<string, object?>> rows, int columnCount)
    {
        // Each spec row becomes one entry per non-zero glyph column. The slot is zero-based: the
        // column number minus one. Example: a spec-0 row with glyph1 = 0 and glyph2 = 55 gives the
        // single entry (0, 1, 55).
        var result = new List<CharacterGlyphEntry>(rows.Count * columnCount);
        foreach (var r in rows)
        {
            var spec = DbRow.Int(r, "spec");
            for (var i = 1; i <= columnCount; i++)
            {
                var id = DbRow.Int(r, $"glyph{i}");
                if (id != 0) result.Add(new CharacterGlyphEntry(spec, i - 1, id));
            }
        }
        return result;
    }

    public Task<IReadOnlyList<CharacterEquipmentSet>> GetEquipmentSetsAsync(
        ExpansionKind expansion, ulong guid, CancellationToken ct = default)
    {
        var s = ExpansionSchema.For(expansion);
        // Returns an empty list without a query on builds that have no equipment-set table.
        if (!s.HasEquipmentSets)
            return Task.FromResult<IReadOnlyList<CharacterEquipmentSet>>(
                Array.Empty<CharacterEquipmentSet>());

        // Five fixed columns, then an optional spec index, then item0..item18: 19 slots, the same
        // range as the equipped gear read by GetEquipmentAsync.
        var cols = new List<string>(26)
        {
            "`setguid` AS setguid", "`setindex` AS setindex", "`name` AS name",
            "`iconname` AS iconname", "`ignore_mask` AS ignore_mask",
        };
        if (s.EquipmentSetHasSpecIndex) cols.Add("`AssignedSpecIndex` AS specindex");
        for (var i = 0; i <= WowStaticReference.LastEquippedSlot; i++)
            cols.Add($"`item{i}` AS item{i}");

        var sql = "SELECT " + string.Join(", ", cols) +
                  " FROM `character_equipmentsets` WHERE `guid` = @Guid ORDER BY `setindex`;";

        return ListAsync(expansion, sql, new
        {
            Guid = guid,
        }, r =>
        {
            // Items always holds 19 values indexed by slot, each an item GUID.
            var items = new ulong[19];
            for (var i = 0; i <= WowStaticReference.LastEquippedSlot; i++) items[i] = DbRow.ULong(r, $"item{i}");
            return new CharacterEquipmentSet
            {
                SetGuid = DbRow.ULong(r, "setguid"),
                SetIndex = DbRow.Int(r, "setindex"),
                Name = DbRow.Str(r, "name"),
                IconName = DbRow.Str(r, "iconname"),
                IgnoreMask = DbRow.Long(r, "ignore_mask"),
                AssignedSpecIndex = s.EquipmentSetHasSpecIndex ? DbRow.Int(r, "specindex") : null,
                Items = items,
            };
        }, ct);
    }

    public async Task<CharacterHonorRecord?> GetHonorAsync(ExpansionKind expansion, ulong guid,
        CancellationToken ct = default)
    {
        var s = ExpansionSchema.For(expansion);
        // Null is returned when the build has no honor table, and also when the character has no
        // row in it.
        if (!s.HasHonorTable) return null;

        const string sql =
            "SELECT `CurrentHonorAtLevel` AS honor_at_level,\n" +
            "       `HonorLevel`          AS honor_level,\n" +
            "       `PrestigeLevel`       AS prestige_level\n" +
            "FROM `character_honor`\nWHERE `Guid` = @Guid\nLIMIT 1;";

        await using var conn = await OpenCharsAsync(expansion, ct).ConfigureAwait(false);
        var row = await conn.QueryFirstOrDefaultAsync(
            new CommandDefinition(sql, new { Guid = guid }, cancellationToken: ct)).ConfigureAwait(false);
        if (row is not IDictionary<string, object?> r) return null;

        // The honor at the current level is read as long; the honor and prestige levels are read
        // as int.
        return new CharacterHonorRecord(
            DbRow.Long(r, "honor_at_level"), DbRow.Int(r, "honor_level"),
            DbRow.Int(r, "prestige_level"));
    }

    public Task<IReadOnlyList<CharacterArtifactRecord>> GetArtifactsAsync(ExpansionKind expansion,
        ulong guid, CancellationToken ct = default)
    {
        var s = ExpansionSchema.For(expansion);
        // Returns an empty list without a query on builds that have no artifact table.
        if (!s.HasArtifacts)
            return Task.FromResult<IReadOnlyList<CharacterArtifactRecord>>(
                Array.Empty<CharacterArtifactRecord>());

        const string sql = "SELECT `guid`         AS item_guid,\n" +
                           "       `Power`        AS power,\n" +
                           "       `AppearanceID` AS appearance,\n" +
                           "       `Powers`       AS powers\n" +
                           "FROM `character_artifact`\nWHERE `owner` = @Guid;";
        // Artifacts are matched on the owner column; their own guid column is the item GUID. The
        // Powers text is passed through unparsed.
        return ListAsync(expansion, sql, new { Guid = guid },
            r => new CharacterArtifactRecord(
                DbRow.ULong(r, "item_guid"), DbRow.Long(r, "power"),
                DbRow.Int(r, "appearance"), DbRow.Str(r, "powers")), ct);
    }

    public Task<IReadOnlyList<CharacterTalentEntry>> GetPvpTalentsAsync(ExpansionKind expansion,
        ulong guid, CancellationToken ct = default)
    {
        var s = ExpansionSchema.For(expansion);
        // PvP talents have no rank, so each entry carries rank 0 and only the talent ID and spec.
        if (!s.HasPvpTalents)
            return Task.FromResult<IReadOnlyList<CharacterTalentEntry>>(
                Array.Empty<CharacterTalentEntry>());

        const string sql = "SELECT `talent` AS talent_id, `spec` AS spec\n" +
                           "FROM `character_pvp_talent`\nWHERE `guid` = @Guid\nORDER BY `spec`;";
        return ListAsync(expansion, sql, new { Guid = guid },
            r => new CharacterTalentEntry(DbRow.Int(r, "talent_id"), 0, DbRow.Int(r, "spec")), ct);
    }

    // ----- guilds -------------------------------------------------------

    /// <summary>
    /// Columns common to every guild-summary read; the level / xp columns
    /// are appended only where the build has them. Leader name and member
    /// count come from subqueries.
    /// </summary>
    private static string GuildColumns(ExpansionSchema s)
    {
        // These guild columns are read on every build. The level and experience columns follow
        // only where the flags allow, and MapGuild reads them under the same flags.
        var cols = new List<string>(16)
        {
            "g.`guildid`          AS guildid", "g.`name`             AS guild_name",
            "g.`leaderguid`       AS leaderguid", "g.`EmblemStyle`      AS emblemstyle",
            "g.`EmblemColor`      AS emblemcolor", "g.`BorderStyle`      AS borderstyle",
            "g.`BorderColor`      AS bordercolor", "g.`BackgroundColor`  AS backgroundcolor",
            "g.`info`             AS guild_info", "g.`motd`             AS motd",
            "g.`createdate`       AS createdate", "g.`BankMoney`        AS bankmoney",
        };
        if (s.GuildHasLevel) cols.Add("g.`level` AS guild_level");
        if (s.GuildHasExperience) cols.Add("g.`experience` AS guild_experience");

        // A correlated subquery returns the leader's name. It is null when the leader's character
        // row no longer exists.
        cols.Add("(SELECT c.`name` FROM `characters` c WHERE c.`guid` = g.`leaderguid` " +
                 "LIMIT 1) AS leadername");
        // The member count counts guild_member rows through the build's guild-id column name. Its
        // alias is also the main sort key in SearchGuildsAsync.
        cols.Add("(SELECT COUNT(*) FROM `guild_member` gm WHERE gm.`" + s.GuildIdColumn +
                 "` = g.`guildid`) AS membercount");
        // The comma and newline separator only lays out the generated SQL; it has no effect on the
        // query.
        return string.Join(",\n       ", cols);
    }

    private static GuildRecord MapGuild(IDictionary<string, object?> r, ExpansionSchema s) => new()
    {
        Id = DbRow.Int(r, "guildid"),
        Name = DbRow.Str(r, "guild_name"),
        LeaderGuid = DbRow.ULong(r, "leaderguid"),
        LeaderName = DbRow.Str(r, "leadername"),
        EmblemStyle = DbRow.Int(r, "emblemstyle"),
        EmblemColor = DbRow.Int(r, "emblemcolor"),
        BorderStyle = DbRow.Int(r, "borderstyle"),
        BorderColor = DbRow.Int(r, "bordercolor"),
        BackgroundColor = DbRow.Int(r, "backgroundcolor"),
        Info = DbRow.Str(r, "guild_info"),
        Motd = DbRow.Str(r, "motd"),
        CreatedAt = DbRow.Timestamp(r, "createdate"),
        BankMoney = DbRow.Long(r, "bankmoney"),
        Level = s.GuildHasLevel ? DbRow.Int(r, "guild_level") : null,
        Experience = s.GuildHasExperience ? DbRow.Long(r, "guild_experience") : null,
        MemberCount = DbRow.Int(r, "membercount"),
    };

    public async Task<GuildRecord?> GetGuildAsync(ExpansionKind expansion, int guildId,
        CancellationToken ct = default)
    {
        var s = ExpansionSchema.For(expansion);
        var sql = "SELECT " + GuildColumns(s) + " FROM `guild` g WHERE g.`guildid` = @GuildId LIMIT 1;";

        await using var conn = await OpenCharsAsync(expansion, ct).ConfigureAwait(false);
        var row = await conn.QueryFirstOrDefaultAsync(
            new CommandDefinition(sql, new { GuildId = guildId }, cancellationToken: ct)).ConfigureAwait(false);
        // Returns null when no guild has that id; otherwise the row is mapped with the same schema
        // that built the column list.
        return row is IDictionary<string, object?> r ? MapGuild(r, s) : null;
    }

    public async Task<GuildRecord?> FindGuildByNameAsync(ExpansionKind expansion, string name,
        CancellationToken ct = default)
    {
        // A blank name returns null without a query. Otherwise the trimmed name must match
        // exactly.
        if (string.IsNullOrWhiteSpace(name)) return null;
        var s = ExpansionSchema.For(expansion);
        var sql = "SELECT " + GuildColumns(s) + " FROM `guild` g WHERE g.`name` = @Name LIMIT 1;";

        await using var conn = await OpenCharsAsync(expansion, ct).ConfigureAwait(false);
        var row = await conn.QueryFirstOrDefaultAsync(
            new CommandDefinition(sql, new { Name = name.Trim() }, cancellationToken: ct)).ConfigureAwait(false);
        return row is IDictionary<string, object?> r ? MapGuild(r, s) : null;
    }

    public async Task<PagedResult<GuildRecord>> SearchGuildsAsync(ExpansionKind expansion,
        string? name, PageRequest page, CancellationToken ct = default)
    {
        var s = ExpansionSchema.For(expansion);
        var p = new DynamicParameters();

        // A null or blank name leaves where empty, so the count and the page cover every guild.
        var where = string.Empty;
        if (!string.IsNullOrWhiteSpace(name))
        {
            where = "WHERE g.`name` LIKE @Name";
            p.Add("Name", $"%{EscapeLike(name)}%");
        }
        p.Add("Take", page.NormalizedPageSize);
        p.Add("Skip", page.Offset);

        var countSql = $"SELECT COUNT(*) FROM `guild` g {where};";
        // The page is ordered by the membercount subquery alias, largest guilds first and then by
        // name.
        var pageSql = $"SELECT {GuildColumns(s)} FROM `guild` g {where} " +
                      "ORDER BY membercount DESC, g.`name` ASC LIMIT @Take OFFSET @Skip;";

        await using var conn = await OpenCharsAsync(expansion, ct).ConfigureAwait(false);
        var total = await conn.ExecuteScalarAsync<long>(
            new CommandDefinition(countSql, p, cancellationToken: ct)).ConfigureAwait(false);
        var rows = (await conn.QueryAsync(
            new CommandDefinition(pageSql, p, cancellationToken: ct)).ConfigureAwait(false))
            .Cast<IDictionary<string, object?>>();

        return new PagedResult<GuildRecord>
        {
            Items = rows.Select(r => MapGuild(r, s)).ToArray(),
            Page = page.NormalizedPage,
            PageSize = page.NormalizedPageSize,
            Total = total,
        };
    }

    public Task<IReadOnlyList<GuildMemberRecord>> GetGuildMembersAsync(ExpansionKind expansion,
        int guildId, CancellationToken ct = default)
    {
        var s = ExpansionSchema.For(expansion);
        // GuildIdColumn is the build's name for the guild key in guild_member and guild_rank. The
        // guild table itself is always joined on guildid.
        var gid = s.GuildIdColumn;

        // The LEFT JOIN to characters keeps members whose character row is missing. COALESCE gives
        // them an empty name and zero level, class, race, gender and online; logout_time is not
        // coalesced, so it stays null.
        var cols = new List<string>(14)
        {
            "gm.`guid`                 AS guid",
            "COALESCE(c.`name`, '')    AS char_name",
            "gm.`rank`                 AS member_rank",
            "COALESCE(gr.`rname`, '')  AS rank_name",
            "COALESCE(c.`level`, 0)    AS level",
            "COALESCE(c.`class`, 0)    AS class_id",
            "COALESCE(c.`race`, 0)     AS race_id",
            "COALESCE(c.`gender`, 0)   AS gender",
            "COALESCE(c.`online`, 0)   AS online",
            "c.`logout_time`           AS logout_time",
            "gm.`pnote`                AS pnote",
            "gm.`offnote`              AS offnote",
        };
        // The per-member achievement column is selected only where the build names one; otherwise
        // the record gets 0.
        if (s.GuildMemberAchievementColumn.Length > 0)
            cols.Add($"gm.`{s.GuildMemberAchievementColumn}` AS ach_points");

        // Where the build has no member achievement column, the mapper reads 0.
        var sql = $"SELECT {string.Join(",\n                   ", cols)}\n" +
                  $"FROM `guild_member` gm\n" +
                  $"LEFT JOIN `characters` c  ON c.`guid` = gm.`guid`\n" +
                  $"LEFT JOIN `guild_rank` gr ON gr.`{gid}` = gm.`{gid}` AND gr.`rid` = gm.`rank`\n" +
                  $"WHERE gm.`{gid}` = @GuildId\n" +
                  $"ORDER BY gm.`rank` ASC, c.`level` DESC, c.`name` ASC;";

        // Members come back by rank (lowest rid first), then by level and name.
        return ListAsync(expansion, sql, new { GuildId = guildId }, r => new GuildMemberRecord(
            DbRow.ULong(r, "guid"), DbRow.Str(r, "char_name"), DbRow.Int(r, "member_rank"),
            DbRow.Str(r, "rank_name"), DbRow.Int(r, "level"), DbRow.Int(r, "class_id"),
            DbRow.Int(r, "race_id"), DbRow.Int(r, "gender"), DbRow.Bool(r, "online"),
            DbRow.Timestamp(r, "logout_time"), DbRow.Str(r, "pnote"), DbRow.Str(r, "offnote"),
            s.GuildMemberAchievementColumn.Length > 0 ? DbRow.Int(r, "ach_points") : 0), ct);
    }

    public Task<IReadOnlyList<GuildRankRecord>> GetGuildRanksAsync(ExpansionKind expansion,
        int guildId, CancellationToken ct = default)
    {
        // Ranks are filtered on the build's guild-id column and returned in rid order.
        var gid = ExpansionSchema.For(expansion).GuildIdColumn;
        var sql = "SELECT `rid`              AS rid,\n" +
                  "       `rname`            AS rname,\n" +
                  "       `rights`           AS rights,\n" +
                  "       `BankMoneyPerDay`  AS bankmoneyperday\n" +
                  $"FROM `guild_rank`\nWHERE `{gid}` = @GuildId\nORDER BY `rid` ASC;";
        return ListAsync(expansion, sql, new { GuildId = guildId },
            r => new GuildRankRecord(
                DbRow.Int(r, "rid"), DbRow.Str(r, "rname"), DbRow.Long(r, "rights"),
                DbRow.Long(r, "bankmoneyperday")), ct);
    }

    // ----- arena teams --------------------------------------------------

    /// <summary>
    /// Where `arena_team` carries no rating, the team's rating and game
    /// counts are derived from its members' personal and played/won columns.
    /// </summary>
    private static string ArenaTeamColumns(ExpansionSchema s)
    {
        // Wraps an aggregate over the team's member rows in a correlated subquery. COALESCE turns
        // the NULL that a team with no members produces into 0.
        string Derived(string aggregate, string alias) =>
            $"COALESCE((SELECT {aggregate} FROM `arena_team_member` m " +
            $"WHERE m.`arenateamid` = t.`arenateamid`), 0) AS {alias}";

        var cols = new List<string>(10)
        {
            "t.`arenateamid` AS teamid", "t.`name`        AS team_name",
            "t.`captainguid` AS captainguid", "t.`type`        AS team_type",
        };
        // Builds that store the team rating read all six values from arena_team directly.
        if (s.ArenaTeamHasRating)
        {
            cols.Add("t.`rating`      AS rating");
            cols.Add("t.`seasonGames` AS seasongames");
            cols.Add("t.`seasonWins`  AS seasonwins");
            cols.Add("t.`weekGames`   AS weekgames");
            cols.Add("t.`weekWins`    AS weekwins");
            cols.Add("t.`rank`        AS team_rank");
        }
        else
        {
            // The rating is the average of the members' personal ratings, cast to an integer; each
            // game and win count is the largest member value. Example: members rated 1500 and 1600
            // give a rating of 1550.
            cols.Add(Derived("CAST(AVG(m.`personal_rating`) AS SIGNED)", "rating"));
            cols.Add(Derived("MAX(m.`played_season`)", "seasongames"));
            cols.Add(Derived("MAX(m.`wons_season`)", "seasonwins"));
            cols.Add(Derived("MAX(m.`played_week`)", "weekgames"));
            cols.Add(Derived("MAX(m.`wons_week`)", "weekwins"));
            // No rank is stored in this layout. GetArenaLadderAsync numbers the rows itself; other
            // reads keep 0.
            cols.Add("0 AS team_rank");
        }
        return string.Join(",\n                   ", cols);
    }

    private static ArenaTeamRecord MapArenaTeam(IDictionary<string, object?> r) => new(
        TeamId: DbRow.Int(r, "teamid"),
        Name: DbRow.Str(r, "team_name"),
        CaptainGuid: DbRow.ULong(r, "captainguid"),
        Type: DbRow.Int(r, "team_type"),
        Rating: DbRow.Int(r, "rating"),
        SeasonGames: DbRow.Int(r, "seasongames"),
        SeasonWins: DbRow.Int(r, "seasonwins"),
        WeekGames: DbRow.Int(r, "weekgames"),
        WeekWins: DbRow.Int(r, "weekwins"),
        Rank: DbRow.Int(r, "team_rank"));

    public Task<IReadOnlyList<ArenaTeamRecord>> GetArenaTeamsForCharacterAsync(
        ExpansionKind expansion, ulong guid, CancellationToken ct = default)
    {
        var s = ExpansionSchema.For(expansion);
        // Returns an empty list without a query on builds that have no arena tables.
        if (!s.HasArenaTeams)
            return Task.FromResult<IReadOnlyList<ArenaTeamRecord>>(Array.Empty<ArenaTeamRecord>());

        // The join picks the teams this guid belongs to. In the derived layout, each team's
        // subqueries still aggregate over all of its members, not only this character.
        var sql = "SELECT " + ArenaTeamColumns(s) + "\n" +
                  "FROM `arena_team` t\n" +
                  "JOIN `arena_team_member` tm ON tm.`arenateamid` = t.`arenateamid`\n" +
                  "WHERE tm.`guid` = @Guid\nORDER BY t.`type` ASC;";
        return ListAsync(expansion, sql, new { Guid = guid }, r => MapArenaTeam(r), ct);
    }

    public Task<IReadOnlyList<ArenaTeamMemberRecord>> GetArenaTeamMembersAsync(
        ExpansionKind expansion, int teamId, CancellationToken ct = default)
    {
        var s = ExpansionSchema.For(expansion);
        // Returns an empty list without a query on builds that have no arena tables.
        if (!s.HasArenaTeams)
            return Task.FromResult<IReadOnlyList<ArenaTeamMemberRecord>>(
                Array.Empty<ArenaTeamMemberRecord>());

        // The per-member weekly/season columns are named differently on
        // builds without a team rating.
        var weekGames = s.ArenaTeamHasRating ? "weekGames" : "played_week";
        var weekWins = s.ArenaTeamHasRating ? "weekWins" : "wons_week";
        var seasonGames = s.ArenaTeamHasRating ? "seasonGames" : "played_season";
        var seasonWins = s.ArenaTeamHasRating ? "seasonWins" : "wons_season";
        var personal = s.ArenaTeamHasRating ? "personalRating" : "personal_rating";

        // Column names come only from the fixed strings chosen above. The LEFT JOIN keeps members
        // without a character row, with an empty name, and the highest personal rating comes
        // first.
        var sql =
            $"SELECT tm.`arenateamid`        AS teamid,\n" +
            $"       tm.`guid`               AS guid,\n" +
            $"       COALESCE(c.`name`, '')  AS char_name,\n" +
            $"       tm.`{weekGames}`        AS weekgames,\n" +
            $"       tm.`{weekWins}`         AS weekwins,\n" +
            $"       tm.`{seasonGames}`      AS seasongames,\n" +
            $"       tm.`{seasonWins}`       AS seasonwins,\n" +
            $"       tm.`{personal}`           AS personalrating\n" +
            $"FROM `arena_team_member` tm\n" +
            $"LEFT JOIN `characters` c ON c.`guid` = tm.`guid`\n" +
            $"WHERE tm.`arenateamid` = @TeamId\n" +
            $"ORDER BY tm.`{personal}` DESC;";

        return ListAsync(expansion, sql, new { TeamId = teamId }, r =>
            new ArenaTeamMemberRecord(
                DbRow.Int(r, "teamid"), DbRow.ULong(r, "guid"), DbRow.Str(r, "char_name"),
                DbRow.Int(r, "weekgames"), DbRow.Int(r, "weekwins"),
                DbRow.Int(r, "seasongames"), DbRow.Int(r, "seasonwins"),
                DbRow.Int(r, "personalrating")), ct);
    }

    public async Task<PagedResult<ArenaTeamRecord>> GetArenaLadderAsync(ExpansionKind expansion,
        int teamType, PageRequest page, CancellationToken ct = default)
    {
        var s = ExpansionSchema.For(expansion);
        // Without arena tables the page is empty and Total is 0, but Page and PageSize still echo
        // the request.
        if (!s.HasArenaTeams)
        {
            return new PagedResult<ArenaTeamRecord>
            {
                Items = Array.Empty<ArenaTeamRecord>(),
                Page = page.NormalizedPage,
                PageSize = page.NormalizedPageSize,
                Total = 0,
            };
        }

        var p = new DynamicParameters();
        p.Add("Type", teamType);
        p.Add("Take", page.NormalizedPageSize);
        p.Add("Skip", page.Offset);

        // The sort uses the rating and seasonwins aliases, so the same ORDER BY works whether
        // these values are stored or derived. Ties fall to season wins and then to name.
        var pageSql = "SELECT " + ArenaTeamColumns(s) + "\n" +
                      "FROM `arena_team` t\n" +
                      "WHERE t.`type` = @Type\n" +
                      "ORDER BY rating DESC, seasonwins DESC, t.`name` ASC\n" +
                      "LIMIT @Take OFFSET @Skip;";
        var countSql = "SELECT COUNT(*) FROM `arena_team` t WHERE t.`type` = @Type;";

        await using var conn = await OpenCharsAsync(expansion, ct).ConfigureAwait(false);
        var total = await conn.ExecuteScalarAsync<long>(
            new CommandDefinition(countSql, p, cancellationToken: ct)).ConfigureAwait(false);
        var rows = (await conn.QueryAsync(
            new CommandDefinition(pageSql, p, cancellationToken: ct)).ConfigureAwait(false))
            .Cast<IDictionary<string, object?>>();
        var items = rows.Select(MapArenaTeam).ToArray();

        // Without a stored team rank, rows are numbered by their position
        // in the ladder.
        if (!s.ArenaTeamHasRating)
        {
            // Example: a page with an Offset of 50 numbers its first row 51. The number is the
            // position in this ladder order, so tied ratings still get distinct ranks.
            for (var i = 0; i < items.Length; i++)
                items[i] = items[i] with { Rank = page.Offset + i + 1 };
        }

        return new PagedResult<ArenaTeamRecord>
        {
            Items = items,
            Page = page.NormalizedPage,
            PageSize = page.NormalizedPageSize,
            Total = total,
        };
    }

    /// <summary>
    /// Backslash is escaped first so the backslashes added for % and _ are not doubled; MySQL's
    /// LIKE uses backslash as its default escape. Example: ' 50%_x ' becomes '50\%\_x'.
    /// </summary>
    private static string EscapeLike(string value) =>
        value.Trim().Replace("\\", "\\\\", StringComparison.Ordinal)
             .Replace("%", "\\%", StringComparison.Ordinal)
             .Replace("_", "\\_", StringComparison.Ordinal);

    // ----- cross-database enrichment resolvers -------------------------

    /// <summary>
    /// Resolves `item_instance.itemEntry` by item GUID within one character
    /// database.
    /// </summary>
    public async Task<IReadOnlyDictionary<ulong, int>> ResolveItemEntriesAsync(
        ExpansionKind expansion, IReadOnlyCollection<ulong> itemGuids, CancellationToken ct = default)
    {
        // Zeros and duplicate GUIDs are dropped. An empty set returns an empty map without opening
        // a connection.
        var wanted = itemGuids.Where(g => g != 0).Distinct().ToArray();
        if (wanted.Length == 0) return new Dictionary<ulong, int>();

        // The values are typed numbers, so writing them into the IN list
        // is injection-safe.
        var sql = "SELECT `guid` AS item_guid, `itemEntry` AS itementry FROM `item_instance` " +
                  "WHERE `guid` IN (" + string.Join(",", wanted) + ");";
        await using var conn = await OpenCharsAsync(expansion, ct).ConfigureAwait(false);
        var rows = (await conn.QueryAsync(
            new CommandDefinition(sql, cancellationToken: ct)).ConfigureAwait(false))
            .Cast<IDictionary<string, object?>>();
        var map = new Dictionary<ulong, int>(wanted.Length);
        // A GUID with no item_instance row is simply absent from the map; callers check with
        // TryGetValue or ContainsKey.
        foreach (var r in rows) map[DbRow.ULong(r, "item_guid")] = DbRow.Int(r, "itementry");
        return map;
    }

    /// <summary>
    /// Resolves guild names by id from the character database.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, string>> GetGuildNamesAsync(
        ExpansionKind expansion, IReadOnlyCollection<int> guildIds, CancellationToken ct = default)
    {
        // Only positive, distinct ids are looked up; an empty set returns an empty map without a
        // query.
        var wanted = guildIds.Where(id => id > 0).Distinct().ToArray();
        if (wanted.Length == 0) return new Dictionary<int, string>();

        var sql = "SELECT `guildid` AS guild_id, `name` AS guild_name FROM `guild` " +
                  "WHERE `guildid` IN (" + string.Join(",", wanted) + ");";
        await using var conn = await OpenCharsAsync(expansion, ct).ConfigureAwait(false);
        var rows = (await conn.QueryAsync(
            new CommandDefinition(sql, cancellationToken: ct)).ConfigureAwait(false))
            .Cast<IDictionary<string, object?>>();
        var map = new Dictionary<int, string>(wanted.Length);
        // Ids with no guild row are absent from the map.
        foreach (var r in rows) map[DbRow.Int(r, "guild_id")] = DbRow.Str(r, "guild_name");
        return map;
    }

    public async Task<GuildMembershipRecord?> GetGuildMembershipAsync(ExpansionKind expansion,
        ulong guid, CancellationToken ct = default)
    {
        var s = ExpansionSchema.For(expansion);
        var gid = s.GuildIdColumn;
        // Builds without guild levels select NULL in that position, and the mapper reports the
        // level as null without reading it.
        var levelSelect = s.GuildHasLevel ? "g.`level`" : "NULL";
        var sql =
            $"SELECT g.`guildid`           AS guild_id,\n" +
            $"       g.`name`              AS guild_name,\n" +
            $"       {levelSelect}               AS guild_level,\n" +
            $"       gm.`rank`             AS member_rank,\n" +
            $"       COALESCE(gr.`rname`, '') AS rank_name\n" +
            $"FROM `guild_member` gm\n" +
            $"JOIN `guild` g            ON g.`guildid` = gm.`{gid}`\n" +
            $"LEFT JOIN `guild_rank` gr ON gr.`{gid}` = gm.`{gid}` AND gr.`rid` = gm.`rank`\n" +
            $"WHERE gm.`guid` = @Guid\nLIMIT 1;";

        // Runs through ListAsync with LIMIT 1 and returns the first row or null. The inner join to
        // guild also gives null when the member row points to a missing guild.
        var rows = await ListAsync(expansion, sql, new { Guid = guid }, r =>
            new GuildMembershipRecord(
                DbRow.Int(r, "guild_id"), DbRow.Str(r, "guild_name"),
                s.GuildHasLevel ? DbRow.Int(r, "guild_level") : null,
                DbRow.Int(r, "member_rank"), DbRow.Str(r, "rank_name")), ct).ConfigureAwait(false);
        return rows.Count > 0 ? rows[0] : null;
    }
}
