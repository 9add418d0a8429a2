/*
 * Reads `item_template` rows from the world database of each expansion: one entry, many entries
 * at once, or a filtered page. Every statement names the columns it reads under fixed lower-case
 * aliases; the numbered stat, spell and socket columns are folded into lists, keeping only the
 * slots that hold something. Values travel as parameters.
 */
using Dapper;
using EvdaNix.Api.Application.Abstractions.Persistence;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Infrastructure.Persistence;

public sealed class DapperItemTemplateRepository : IItemTemplateRepository
{
    private readonly IExpansionConnectionFactory _factory;

    public DapperItemTemplateRepository(IExpansionConnectionFactory factory) => _factory = factory;

    /// <summary>The SELECT list: the named columns, then stat 1..10, spell 1..5 and socket 1..3.</summary>
    private static readonly string Columns = BuildColumns();

    /// <summary>
    /// Each stat and socket slot adds its type/value or colour/content pair as one comma-joined
    /// entry. Spell columns are grouped by field, so spellid_1..5 come before spelltrigger_1..5.
    /// Every alias is lower case to match the keys Map reads. Only dmg_min1, dmg_max1 and dmg_type1
    /// are selected, under unnumbered aliases, so only the first damage slot reaches the record.
    /// </summary>
    private static string BuildColumns()
    {
        var cols = new List<string>
        {
            "`entry` AS entry", "`class` AS class_id", "`subclass` AS subclass_id",
            "`displayid` AS displayid", "`name` AS name", "`description` AS description",
            "`Quality` AS quality", "`Flags` AS flags", "`InventoryType` AS inventorytype",
            "`bonding` AS bonding", "`Material` AS material", "`sheath` AS sheath",
            "`BuyCount` AS buycount", "`BuyPrice` AS buyprice", "`SellPrice` AS sellprice",
            "`maxcount` AS maxcount", "`stackable` AS stackable", "`ContainerSlots` AS containerslots",
            "`AllowableClass` AS allowableclass", "`AllowableRace` AS allowablerace",
            "`ItemLevel` AS itemlevel", "`RequiredLevel` AS requiredlevel",
            "`RequiredSkill` AS requiredskill", "`RequiredSkillRank` AS requiredskillrank",
            "`requiredspell` AS requiredspell",
            "`RequiredReputationFaction` AS requiredreputationfaction",
            "`RequiredReputationRank` AS requiredreputationrank", "`StatsCount` AS statscount",
            "`armor` AS armor", "`block` AS block", "`holy_res` AS holy_res", "`fire_res` AS fire_res",
            "`nature_res` AS nature_res", "`frost_res` AS frost_res", "`shadow_res` AS shadow_res",
            "`arcane_res` AS arcane_res", "`dmg_min1` AS dmg_min", "`dmg_max1` AS dmg_max",
            "`dmg_type1` AS dmg_type", "`delay` AS delay", "`RangedModRange` AS rangedmodrange",
            "`ArmorDamageModifier` AS armordamagemodifier", "`socketBonus` AS socketbonus",
            "`GemProperties` AS gemproperties", "`PageText` AS pagetext", "`LanguageID` AS languageid",
            "`PageMaterial` AS pagematerial", "`startquest` AS startquest", "`lockid` AS lockid",
            "`RandomProperty` AS randomproperty", "`RandomSuffix` AS randomsuffix",
            "`itemset` AS itemset", "`MaxDurability` AS maxdurability", "`area` AS area",
            "`Map` AS map", "`BagFamily` AS bagfamily", "`TotemCategory` AS totemcategory",
        };
        for (var i = 1; i <= 10; i++)
            cols.Add($"`stat_type{i}` AS stat_type{i}, `stat_value{i}` AS stat_value{i}");
        // Six spell fields times five slots adds 30 columns.
        foreach (var c in new[] { "spellid", "spelltrigger", "spellcharges", "spellcooldown", "spellcategory", "spellcategorycooldown" })
            for (var i = 1; i <= 5; i++) cols.Add($"`{c}_{i}` AS {c}_{i}");
        for (var i = 1; i <= 3; i++)
            cols.Add($"`socketColor_{i}` AS socketcolor_{i}, `socketContent_{i}` AS socketcontent_{i}");
        return string.Join(", ", cols);
    }

    /// <summary>
    /// Map looks up every value by an alias built in BuildColumns, so an alias must be changed in
    /// both places together.
    /// </summary>
    private static ItemTemplateRecord Map(IDictionary<string, object> r, ExpansionKind expansion)
    {
        // A stat slot is kept when its value is non-zero, negative values included. The list keeps
        // slot order but not slot numbers: values {5, 0, 7} in slots 1 to 3 give two entries, for
        // slots 1 and 3.
        var stats = new List<ItemStatEntry>(10);
        for (var i = 1; i <= 10; i++)
            if (DbRow.Int(r, $"stat_value{i}") != 0)
                stats.Add(new ItemStatEntry(DbRow.Int(r, $"stat_type{i}"), DbRow.Int(r, $"stat_value{i}")));
        var spells = new List<ItemSpellEntry>(5);
        // A spell slot is kept only when its id is positive. A zero or negative id drops the whole
        // slot, including its trigger, charges and cooldown columns.
        for (var i = 1; i <= 5; i++)
            if (DbRow.Int(r, $"spellid_{i}") > 0)
                spells.Add(new ItemSpellEntry(DbRow.Int(r, $"spellid_{i}"), DbRow.Int(r, $"spelltrigger_{i}"),
                    DbRow.Int(r, $"spellcharges_{i}"), DbRow.Int(r, $"spellcooldown_{i}"),
                    DbRow.Int(r, $"spellcategory_{i}"), DbRow.Int(r, $"spellcategorycooldown_{i}")));
        var sockets = new List<ItemSocketEntry>(3);
        // A socket is kept when its colour is non-zero, and its content value is taken as stored.
        for (var i = 1; i <= 3; i++)
            if (DbRow.Int(r, $"socketcolor_{i}") != 0)
                sockets.Add(new ItemSocketEntry(DbRow.Int(r, $"socketcolor_{i}"), DbRow.Int(r, $"socketcontent_{i}")));

        // CombatStatsAvailable is always true for records from this repository. Flags, BuyPrice
        // and SellPrice are read as long, and the other integer columns as int.
        return new ItemTemplateRecord
        {
            Expansion = expansion,
            Entry = DbRow.Int(r, "entry"),
            ClassId = DbRow.Int(r, "class_id"),
            SubclassId = DbRow.Int(r, "subclass_id"),
            DisplayId = DbRow.Int(r, "displayid"),
            Name = DbRow.Str(r, "name"),
            Description = DbRow.Str(r, "description"),
            Quality = DbRow.Int(r, "quality"),
            Flags = DbRow.Long(r, "flags"),
            InventoryType = DbRow.Int(r, "inventorytype"),
            Bonding = DbRow.Int(r, "bonding"),
            Material = DbRow.Int(r, "material"),
            Sheath = DbRow.Int(r, "sheath"),
            BuyCount = DbRow.Int(r, "buycount"),
            BuyPrice = DbRow.Long(r, "buyprice"),
            SellPrice = DbRow.Long(r, "sellprice"),
            MaxCount = DbRow.Int(r, "maxcount"),
            Stackable = DbRow.Int(r, "stackable"),
            ContainerSlots = DbRow.Int(r, "containerslots"),
            AllowableClass = DbRow.Int(r, "allowableclass"),
            AllowableRace = DbRow.Int(r, "allowablerace"),
            ItemLevel = DbRow.Int(r, "itemlevel"),
            RequiredLevel = DbRow.Int(r, "requiredlevel"),
            RequiredSkill = DbRow.Int(r, "requiredskill"),
            RequiredSkillRank = DbRow.Int(r, "requiredskillrank"),
            RequiredSpell = DbRow.Int(r, "requiredspell"),
            RequiredReputationFaction = DbRow.Int(r, "requiredreputationfaction"),
            RequiredReputationRank = DbRow.Int(r, "requiredreputationrank"),
            StatsCount = DbRow.Int(r, "statscount"),
            Stats = stats,
            CombatStatsAvailable = true,
            Armor = DbRow.Int(r, "armor"),
            Block = DbRow.Int(r, "block"),
            HolyRes = DbRow.Int(r, "holy_res"),
            FireRes = DbRow.Int(r, "fire_res"),
            NatureRes = DbRow.Int(r, "nature_res"),
            FrostRes = DbRow.Int(r, "frost_res"),
            ShadowRes = DbRow.Int(r, "shadow_res"),
            ArcaneRes = DbRow.Int(r, "arcane_res"),
            DamageMin = DbRow.Float(r, "dmg_min"),
            DamageMax = DbRow.Float(r, "dmg_max"),
            DamageType = DbRow.Int(r, "dmg_type"),
            Delay = DbRow.Int(r, "delay"),
            RangedModRange = DbRow.Float(r, "rangedmodrange"),
            ArmorDamageModifier = DbRow.Float(r, "armordamagemodifier"),
            Spells = spells,
            SocketBonus = DbRow.Int(r, "socketbonus"),
            GemProperties = DbRow.Int(r, "gemproperties"),
            Sockets = sockets,
            PageText = DbRow.Int(r, "pagetext"),
            LanguageId = DbRow.Int(r, "languageid"),
            PageMaterial = DbRow.Int(r, "pagematerial"),
            StartQuest = DbRow.Int(r, "startquest"),
            LockId = DbRow.Int(r, "lockid"),
            RandomProperty = DbRow.Int(r, "randomproperty"),
            RandomSuffix = DbRow.Int(r, "randomsuffix"),
            ItemSet = DbRow.Int(r, "itemset"),
            MaxDurability = DbRow.Int(r, "maxdurability"),
            Area = DbRow.Int(r, "area"),
            MapId = DbRow.Int(r, "map"),
            BagFamily = DbRow.Int(r, "bagfamily"),
            TotemCategory = DbRow.Int(r, "totemcategory"),
        };
    }

    /// <summary>
    /// Runs one statement on the expansion's world database and maps every row. ToArray forces the
    /// mapping before the connection is disposed at the end of the method.
    /// </summary>
    private async Task<IReadOnlyList<ItemTemplateRecord>> QueryAsync(
        ExpansionKind expansion, string sql, object parameters, CancellationToken ct)
    {
        await using var conn = await _factory.OpenAsync(ExpansionDatabase.World, expansion, ct).ConfigureAwait(false);
        var rows = (await conn.QueryAsync(new CommandDefinition(sql, parameters, cancellationToken: ct)).ConfigureAwait(false))
            .Cast<IDictionary<string, object>>();
        return rows.Select(r => Map(r, expansion)).ToArray();
    }

    public async Task<ItemTemplateRecord?> GetAsync(ExpansionKind expansion, int entry,
        CancellationToken ct = default)
    {
        // LIMIT 1 together with the Count check below returns null when no item has that entry.
        var rows = await QueryAsync(expansion,
            $"SELECT {Columns} FROM `item_template` WHERE `entry` = @Entry LIMIT 1;",
            new { Entry = entry }, ct).ConfigureAwait(false);
        return rows.Count == 0 ? null : rows[0];
    }

    public async Task<IReadOnlyDictionary<int, ItemTemplateRecord>> GetManyAsync(ExpansionKind expansion,
        IReadOnlyCollection<int> entries, CancellationToken ct = default)
    {
        // Zero, negative and repeated entries are dropped before querying, and an empty list
        // returns an empty dictionary without opening a connection. Example: {3, 3, 0, -1, 9}
        // queries entries 3 and 9 only.
        var wanted = entries.Where(e => e > 0).Distinct().ToArray();
        if (wanted.Length == 0) return new Dictionary<int, ItemTemplateRecord>();
        // Dapper expands the array into an IN list.
        var rows = await QueryAsync(expansion,
            $"SELECT {Columns} FROM `item_template` WHERE `entry` IN @Entries;",
            new { Entries = wanted }, ct).ConfigureAwait(false);
        // The result is keyed by Entry, and requested entries that are not in the table are simply
        // absent from it.
        return rows.ToDictionary(r => r.Entry);
    }

    public async Task<PagedResult<ItemTemplateRecord>> SearchAsync(ExpansionKind expansion,
        ItemSearchFilter filter, PageRequest page, CancellationToken ct = default)
    {
        // clauses and p grow together. Add appends a clause and its parameter only when the value
        // is non-null, so an unset filter leaves no trace in the SQL.
        var clauses = new List<string>();
        var p = new DynamicParameters();
        void Add(string clause, string name, object? value)
        {
            if (value is null) return;
            clauses.Add(clause);
            p.Add(name, value);
        }
        // A blank or whitespace name adds no clause. Backslash is escaped before % and _ so the
        // backslashes added for those aren't doubled again. For example, " 50%_off " becomes
        // "%50\%\_off%", which with backslash as MySQL's default LIKE escape matches that literal
        // text anywhere in the name.
        Add("`name` LIKE @Name", "Name", string.IsNullOrWhiteSpace(filter.Name) ? null
            : "%" + filter.Name.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%");
        Add("`class` = @ClassId", "ClassId", filter.ClassId);
        Add("`subclass` = @SubclassId", "SubclassId", filter.SubclassId);
        Add("`Quality` = @Quality", "Quality", filter.Quality);
        Add("`InventoryType` = @InventoryType", "InventoryType", filter.InventoryType);
        Add("`ItemLevel` >= @MinItemLevel", "MinItemLevel", filter.MinItemLevel);
        Add("`ItemLevel` <= @MaxItemLevel", "MaxItemLevel", filter.MaxItemLevel);
        Add("`RequiredLevel` >= @MinRequiredLevel", "MinRequiredLevel", filter.MinRequiredLevel);
        Add("`RequiredLevel` <= @MaxRequiredLevel", "MaxRequiredLevel", filter.MaxRequiredLevel);
        // Take and Skip are added on every call and are also sent to the COUNT query, which
        // doesn't use them. The normalised page size and the offset set the bounds.
        p.Add("Take", page.NormalizedPageSize);
        p.Add("Skip", page.Offset);
        // With no filters, where is empty and both queries cover the whole table.
        var where = clauses.Count == 0 ? string.Empty : "WHERE " + string.Join(" AND ", clauses);

        await using var conn = await _factory.OpenAsync(ExpansionDatabase.World, expansion, ct).ConfigureAwait(false);
        // Total counts every matching row before LIMIT/OFFSET. The count and the page share one
        // connection and the same parameters, so they apply the same filter.
        var total = await conn.ExecuteScalarAsync<long>(
            new CommandDefinition($"SELECT COUNT(*) FROM `item_template` {where};", p, cancellationToken: ct)).ConfigureAwait(false);
        // Ordering by ItemLevel descending, then entry ascending, gives each row a fixed position,
        // so consecutive pages neither overlap nor skip rows while the data is unchanged.
        var rows = (await conn.QueryAsync(new CommandDefinition(
            $"SELECT {Columns} FROM `item_template` {where} ORDER BY `ItemLevel` DESC, `entry` ASC LIMIT @Take OFFSET @Skip;",
            p, cancellationToken: ct)).ConfigureAwait(false)).Cast<IDictionary<string, object>>();
        // Page and PageSize report the normalised values actually used, not the raw request.
        return new PagedResult<ItemTemplateRecord>
        {
            Items = rows.Select(r => Map(r, expansion)).ToArray(),
            Page = page.NormalizedPage,
            PageSize = page.NormalizedPageSize,
            Total = total,
        };
    }
}
