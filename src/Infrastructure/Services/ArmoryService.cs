/*
 * Builds read-only Armory views of characters, guilds and arena teams for a chosen expansion. It
 * combines character rows from repositories, item templates, realm names and optional client data
 * tables into DTOs. Calls that address one character on one expansion first resolve it through
 * FindAsync, which validates the name and returns a failure that the caller passes on with its
 * code and message. The Build helpers then take the found record, the expansion's schema and a
 * client data provider that may be null. Schema flags decide which tables are read and which DTO
 * fields are filled or left null, and GetCapabilities reports those same flags. Two static caches
 * are shared by every instance: realm names per expansion and a spell-to-talent index built on
 * first use.
 */
using System.Collections.Concurrent;
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Application.Abstractions.Persistence;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Application.Dto.Armory;
using EvdaNix.Api.Infrastructure.Persistence;

namespace EvdaNix.Api.Infrastructure.Services;

/// <summary>
/// The Armory's read model. One account fans out across every expansion, so a character
/// page addresses a <see cref="ExpansionKind"/> first; the same name legitimately exists (or
/// resolves to a different character) on each world database.
/// </summary>
/// <remarks>
/// This is read-only over shared tables and never reaches for the emulator's own API.
/// </remarks>
public sealed class ArmoryService : IArmoryService
{
    // Realm display names per expansion, cached for the lifetime of the process.
    private static readonly ConcurrentDictionary<ExpansionKind, string> _realmNames = new();

    // Spell id -> talent index, built once per expansion and then only read.
    private static readonly ConcurrentDictionary<
        ExpansionKind, IReadOnlyDictionary<int, TalentBySpell>> _talentIndex = new();
    /// <summary>
    /// Shared empty index returned when an expansion has no loaded client data or no talents; this
    /// one instance serves every such expansion.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, TalentBySpell> NoTalents = new Dictionary<int, TalentBySpell>();

    /// <summary>
    /// Bit masks tested against a reputation row's Flags in BuildReputationsAsync: value 1 sets
    /// Visible and value 2 sets AtWar, so Flags 3 sets both.
    /// </summary>
    private const int FactionFlagVisible = 1;
    private const int FactionFlagAtWar = 2;

    /// <summary>
    /// Source of every character, guild, arena, skill, currency and equipment-set read; each call
    /// takes the expansion as its first argument.
    /// </summary>
    private readonly ICharacterRepository _chars;
    /// <summary>
    /// Item templates, fetched in batches by entry for equipment, artifacts and the render view.
    /// </summary>
    private readonly IItemTemplateRepository _items;
    /// <summary>
    /// Read only by RealmNameAsync, and then only when the realm name cache has no entry for the
    /// expansion.
    /// </summary>
    private readonly IRealmRepository _realms;
    /// <summary>
    /// In this class only its EnabledExpansions list is read, by FindEverywhereAsync.
    /// </summary>
    private readonly IExpansionConnectionFactory _factory;
    /// <summary>
    /// Client data providers keyed by expansion; reached only through ProviderOrNull, which also
    /// requires the provider to have finished loading.
    /// </summary>
    private readonly IDbcProviderFactory _dbc;
    /// <summary>
    /// Builds item tooltip text, once per equipped slot in BuildEquipmentAsync.
    /// </summary>
    private readonly ITooltipService _tooltips;

    // Rank is zero-based: 0 is the bottom rank.
    private readonly record struct TalentBySpell(TalentRecord Talent, int Rank);

    /// <summary>
    /// Each collaborator is stored as given. The two caches are static, so every instance built
    /// here shares them.
    /// </summary>
    public ArmoryService(
        ICharacterRepository chars,
        IItemTemplateRepository items,
        IRealmRepository realms,
        IExpansionConnectionFactory factory,
        IDbcProviderFactory dbc,
        ITooltipService tooltips)
    {
        _chars = chars;
        _items = items;
        _realms = realms;
        _factory = factory;
        _dbc = dbc;
        _tooltips = tooltips;
    }

    // ------------------------------------------------------------------ catalogue

    public ArmoryCapabilitiesDto GetCapabilities(ExpansionKind expansion)
    {
        // Every flag below comes from this schema, which is looked up on each call; the
        // capabilities therefore follow whatever For returns for this expansion.
        var s = ExpansionSchema.For(expansion);
        // A schema with no talent column reports the set as derived from the spellbook, so the
        // client is never sent hunting for a column that does not exist.
        bool derived = !s.HasCharacterTalent || s.TalentColumn.Length == 0;
        // Talents is always true, because a set is derived from the spellbook when no talent
        // column exists. DualSpec is true exactly when the schema names an active-spec column, and
        // Specializations is true when either a specialization or a talent-tree column exists.
        return new ArmoryCapabilitiesDto
        {
            Expansion = expansion.ToUrlSlug(),
            Core = s.Core,
            GameBuild = s.GameBuild,
            MaxLevel = s.MaxLevel,

            Talents = true,
            TalentRanks = s.TalentHasRank,
            TalentIdKind = derived || s.TalentColumn == "spell" ? "spell" : "talent",
            TalentsFromSpellbook = derived,
            Glyphs = s.HasCharacterGlyphs,
            GlyphSlots = GlyphSlotCount(s),
            DualSpec = s.ActiveSpecColumn.Length > 0,
            Specializations = s.HasSpecializationColumn || s.HasTalentTreeColumn,

            Stats = s.HasCharacterStats,
            Resilience = s.HasCharacterStats && s.StatsHasResilience,
            Achievements = s.HasCharacterAchievement,
            AchievementProgress = s.HasAchievementProgress,
            Currencies = s.HasCharacterCurrency,
            EquipmentSets = s.HasEquipmentSets,
            ArenaTeams = s.HasArenaTeams,
            // Team ratings are reported only where the team table stores them.
            ArenaRatings = s.HasArenaTeams && s.ArenaTeamHasRating,
            HonorPoints = s.HasArenaPoints,
            HonorLevels = s.HasHonorTable,
            Artifacts = s.HasArtifacts,
            PvpTalents = s.HasPvpTalents,

            Transmog = s.ItemInstanceHasTransmog || s.HasTransmogTables,
            ItemUpgrades = s.ItemInstanceHasUpgrade,
            Reforging = s.ItemInstanceHasReforge,
            RealItemLevels = s.ItemInstanceHasItemLevel,

            GuildLevels = s.GuildHasLevel,
            GuildExperience = s.GuildHasExperience,

            Tabs = BuildTabs(s),
        };
    }

    /// <summary>
    /// Number of glyph slots the client should lay out. Both row layouts report six, the column
    /// layout reports one slot per glyph column, and no storage or an unknown layout reports zero.
    /// </summary>
    private static int GlyphSlotCount(ExpansionSchema s) => s.GlyphLayout switch
    {
        GlyphStorage.None => 0,
        GlyphStorage.RowPerSlot => 6,
        GlyphStorage.Columns => s.GlyphColumnCount,
        GlyphStorage.RowPerGlyph => 6, // six display slots per spec; see CharacterGlyphEntry
        _ => 0,
    };

    // The client decides what to draw; this is only the order it suggests.
    private static IReadOnlyList<string> BuildTabs(ExpansionSchema s)
    {
        // Five tabs are always present. With every optional table available the list reaches ten
        // entries, which the initial capacity covers. Positions are fixed, so pvp always comes
        // after achievements and currencies when those exist, and before equipment-sets and
        // artifacts.
        var tabs = new List<string>(10) { "summary", "equipment", "talents", "reputation", "skills" };
        if (s.HasCharacterAchievement) tabs.Add("achievements");
        if (s.HasCharacterCurrency) tabs.Add("currencies");
        tabs.Add("pvp");
        if (s.HasEquipmentSets) tabs.Add("equipment-sets");
        if (s.HasArtifacts) tabs.Add("artifacts");
        return tabs;
    }

    // ------------------------------------------------------------------ composed read

    /// <summary>
    /// One call for the whole profile: the character slice, its equipment, talents,
    /// achievements, PvP and progression, read one after another from the same shard.
    /// Profiles are the shape a viewer opens first, which makes this the one composed call
    /// worth shaping for rather than leaving to the client.
    /// </summary>
    public async Task<Result<ArmoryProfileDto>> GetProfileAsync(
        ExpansionKind expansion, string name, CancellationToken ct = default)
    {
        // A failed name check or lookup returns a failure whose code and message are copied into
        // the profile's own result type.
        var found = await FindAsync(expansion, name, ct).ConfigureAwait(false);
        if (!found.IsSuccess) return Result.Fail<ArmoryProfileDto>(found.Code!, found.Error!);
        var c = found.Value!;
        var s = ExpansionSchema.For(expansion);
        // May be null. The builders below then leave names, icons and totals that depend on client
        // data blank or zero instead of failing.
        var dbc = ProviderOrNull(expansion);
        // Equipment is built before the header because BuildCharacterAsync copies its
        // AverageItemLevel.
        var equipment = await BuildEquipmentAsync(c, s, dbc, ct).ConfigureAwait(false);
        var character = await BuildCharacterAsync(c, s, dbc, equipment, ct).ConfigureAwait(false);
        var talents = await BuildTalentsAsync(c, s, dbc, ct).ConfigureAwait(false);
        // Only the recent summary here; the full achievement list is the achievements call's job.
        var achievements = s.HasCharacterAchievement
            ? await BuildAchievementsAsync(c, dbc, includeAll: false, ct).ConfigureAwait(false) : null;
        var pvp = await BuildPvpAsync(c, s, ct).ConfigureAwait(false);
        var reputations = await BuildReputationsAsync(c, dbc, ct).ConfigureAwait(false);
        var skills = await BuildSkillsAsync(c, ct).ConfigureAwait(false);
        // When the schema lacks a table, currencies, equipment sets and artifacts become empty
        // arrays, while achievements above become null.
        var currencies = s.HasCharacterCurrency
            ? await BuildCurrenciesAsync(c, ct).ConfigureAwait(false)
            : Array.Empty<ArmoryCurrencyDto>();
        var sets = s.HasEquipmentSets
            ? await BuildEquipmentSetsAsync(c, ct).ConfigureAwait(false)
            : Array.Empty<ArmoryEquipmentSetDto>();
        var artifacts = s.HasArtifacts
            ? await BuildArtifactsAsync(c, ct).ConfigureAwait(false)
            : Array.Empty<ArmoryArtifactDto>();
        // Capabilities are computed again here so the profile tells the client which of its
        // sections apply to this expansion.
        return Result.Ok(new ArmoryProfileDto
        {
            Capabilities = GetCapabilities(expansion),
            Character = character,
            Equipment = equipment,
            Talents = talents,
            Achievements = achievements,
            Pvp = pvp,
            Reputations = reputations,
            Skills = skills,
            Currencies = currencies,
            EquipmentSets = sets,
            Artifacts = artifacts,
        });
    }

    public async Task<Result<ArmoryCharacterDto>> GetCharacterAsync(
        ExpansionKind expansion, string name, CancellationToken ct = default)
    {
        var found = await FindAsync(expansion, name, ct).ConfigureAwait(false);
        if (!found.IsSuccess)
            return Result.Fail<ArmoryCharacterDto>(found.Code!, found.Error!);

        var c = found.Value!;
        var s = ExpansionSchema.For(expansion);
        var dbc = ProviderOrNull(expansion);

        // Equipment is fetched first on purpose: the header needs its average item level, and
        // asking twice would mean two walks of the inventory table.
        var equipment = await BuildEquipmentAsync(c, s, dbc, ct).ConfigureAwait(false);
        return Result.Ok(await BuildCharacterAsync(c, s, dbc, equipment, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Assembles the header from the character row plus further reads, each awaited before the
    /// next: the realm name (usually cached), the stats row, the achievement points, the guild
    /// membership, and honor only when the schema has the honor table.
    /// </summary>
    private async Task<ArmoryCharacterDto> BuildCharacterAsync(
        CharacterRecord c, ExpansionSchema s, IDbcProvider? dbc, ArmoryEquipmentDto equipment,
        CancellationToken ct)
    {
        string realm = await RealmNameAsync(c.Expansion, ct).ConfigureAwait(false);
        var stats = await _chars.GetStatsAsync(c.Expansion, c.Guid, ct).ConfigureAwait(false);
        int points = await AchievementPointsAsync(c, s, dbc, ct).ConfigureAwait(false);
        var guild = await BuildGuildBriefAsync(c, s, ct).ConfigureAwait(false);
        var honor = s.HasHonorTable
            ? await _chars.GetHonorAsync(c.Expansion, c.Guid, ct).ConfigureAwait(false) : null;

        // Gender 1 maps to Female and any other value to Male. Race and class names, tokens,
        // colour, team and faction come from static lookups keyed by the row's ids, not from
        // client data.
        return new ArmoryCharacterDto
        {
            Expansion = c.Expansion.ToUrlSlug(),
            Realm = realm,
            Guid = c.Guid,
            Name = c.Name,
            Level = c.Level,
            Xp = c.Xp,

            RaceId = c.RaceId,
            Race = WowStaticReference.RaceName(c.RaceId),
            RaceToken = WowStaticReference.RaceToken(c.RaceId),
            ClassId = c.ClassId,
            Class = WowStaticReference.ClassName(c.ClassId),
            ClassToken = WowStaticReference.ClassToken(c.ClassId),
            ClassColor = WowStaticReference.ClassColor(c.ClassId),
            Gender = c.Gender,
            GenderName = c.Gender == 1 ? "Female" : "Male",
            TeamId = WowStaticReference.TeamId(c.RaceId),
            Faction = WowStaticReference.FactionName(c.RaceId),

            Title = ResolveTitle(dbc, c),
            Guild = guild,
            Money = ArmoryMoneyDto.FromCopper(c.Money),
            Location = BuildLocation(dbc, c),
            Spec = BuildSpec(c, s),
            Progress = BuildProgress(c),
            Pvp = BuildPvpBrief(c, s, honor),
            Appearance = MapAppearance(c.Appearance),
            Stats = MapStats(stats, s),

            AchievementPoints = points,
            AverageItemLevel = equipment.AverageItemLevel,

            Online = c.Online,
            LastSeen = c.LogoutTime,
            CreatedAt = c.CreatedTime,
        };
    }

    // ------------------------------------------------------------------ equipment

    public async Task<Result<ArmoryEquipmentDto>> GetEquipmentAsync(
        ExpansionKind expansion, string name, CancellationToken ct = default)
    {
        var found = await FindAsync(expansion, name, ct).ConfigureAwait(false);
        if (!found.IsSuccess)
            return Result.Fail<ArmoryEquipmentDto>(found.Code!, found.Error!);

        return Result.Ok(await BuildEquipmentAsync(
            found.Value!, ExpansionSchema.For(expansion), ProviderOrNull(expansion), ct)
            .ConfigureAwait(false));
    }

    /// <summary>
    /// Serves the equipment, character and profile calls. Tooltips, item levels, enchant counts and
    /// empty sockets are all worked out in a single pass over the slots.
    /// </summary>
    private async Task<ArmoryEquipmentDto> BuildEquipmentAsync(
        CharacterRecord c, ExpansionSchema s, IDbcProvider? dbc, CancellationToken ct)
    {
        // One row per equipped slot. An empty list returns a DTO that carries only expansion, guid
        // and name, with the counters and average left at their defaults.
        var slots = await _chars.GetEquipmentAsync(c.Expansion, c.Guid, ct).ConfigureAwait(false);
        if (slots.Count == 0)
        {
            return new ArmoryEquipmentDto { Expansion = c.Expansion.ToUrlSlug(), Guid = c.Guid, Name = c.Name };
        }

        // Template ids are deduplicated and non-positive entries are dropped, so two items with
        // the same entry cost one lookup. When no entries remain, the repository is not called.
        var entries = slots.Select(x => x.ItemEntry).Where(e => e > 0).Distinct().ToArray();
        var templates = entries.Length > 0
            ? await _items.GetManyAsync(c.Expansion, entries, ct).ConfigureAwait(false)
            : new Dictionary<int, ItemTemplateRecord>();

        var items = new List<ArmoryEquippedItemDto>(slots.Count);
        // Running totals: sum and count for the average item level, plus counts of enchanted items
        // and of sockets left empty.
        int averageSum = 0, averaged = 0;
        int enchanted = 0, emptySockets = 0;

        foreach (var slot in slots)
        {
            // A missing template leaves tpl null. The slot is still listed, with zero max
            // durability and item level zero unless an override is set.
            templates.TryGetValue(slot.ItemEntry, out var tpl);

            // Always exactly three gem ids, with zero meaning no gem.
            var gems = SocketGems(slot);

            // Client text first: the stats, sockets and bonuses are already in this row, so
            // rendering them here is what makes the response self-contained. An entry with no
            // template still gets a placeholder tooltip.
            var tooltip = tpl is not null
                ? _tooltips.Build(tpl, slot.PermanentEnchantId, gems)
                : _tooltips.BuildMissingTemplate(c.Expansion, slot.ItemEntry);

            // The per-instance override wins over the template's item level.
            int itemLevel = slot.ItemLevelOverride is > 0 ? slot.ItemLevelOverride.Value
                : tpl?.ItemLevel ?? 0;
            // Counts every slot with a positive permanent enchant id, whether or not client data
            // can name the enchant.
            if (slot.PermanentEnchantId > 0) enchanted++;
            // A socket counts as empty when it has a colour and its gem id is zero. Socket g is
            // read against gem index min(g, 2), so a fourth socket is checked against the third
            // gem.
            if (tpl is not null)
                for (int g = 0; g < tpl.Sockets.Count; g++)
                    if (tpl.Sockets[g].Color != 0 && gems[Math.Min(g, gems.Count - 1)] == 0) emptySockets++;

            // Only positive item levels outside the shirt and tabard slots feed the average.
            // Example: levels 200 and 213 plus a shirt give sum 413 over 2 slots.
            if (itemLevel > 0 && CountsTowardAverage(slot.Slot)) { averageSum += itemLevel; averaged++; }

            // Transmog, upgrade and reforge ids are null when the item instance table has no such
            // column, so clients can tell a missing column from a zero. The enchant name is empty
            // when there is no enchant id, no client data, or no matching record.
            items.Add(new ArmoryEquippedItemDto
            {
                Slot = slot.Slot,
                SlotName = WowStaticReference.SlotName(slot.Slot),
                ItemGuid = slot.ItemGuid,
                Entry = slot.ItemEntry,
                Count = slot.Count,
                Durability = slot.Durability,
                MaxDurability = tpl?.MaxDurability ?? 0,
                ItemLevel = itemLevel,

                PermanentEnchantId = slot.PermanentEnchantId,
                PermanentEnchant = slot.PermanentEnchantId > 0
                    ? dbc?.GetItemEnchantment(slot.PermanentEnchantId)?.Name ?? string.Empty : string.Empty,
                RandomPropertyId = slot.RandomPropertyId,

                TransmogEntry = s.ItemInstanceHasTransmog ? slot.TransmogItemEntry : null,
                UpgradeId = s.ItemInstanceHasUpgrade ? slot.UpgradeId : null,
                ReforgeId = s.ItemInstanceHasReforge ? slot.ReforgeId : null,
                BonusListIds = slot.BonusListIds,

                Tooltip = tooltip,
            });
        }

        // The average uses integer division and truncates, so 413 / 2 reports 206. When no slot
        // was averaged it is zero, which avoids dividing by zero.
        return new ArmoryEquipmentDto
        {
            Expansion = c.Expansion.ToUrlSlug(),
            Guid = c.Guid,
            Name = c.Name,
            Items = items,
            EquippedCount = items.Count,
            AverageItemLevel = averaged > 0 ? averageSum / averaged : 0,
            EnchantedCount = enchanted,
            EmptySocketCount = emptySockets,
        };
    }

    // Shirt and tabard do not count toward the average item level.
    private static bool CountsTowardAverage(int slot) => slot is not (3 or 18);

    /// <summary>
    /// Socket contents, widened to three sockets. Schemas that store no gem columns read back
    /// all zeros, which the tooltip renders as empty sockets.
    /// </summary>
    private static IReadOnlyList<int> SocketGems(CharacterEquipmentSlot slot)
    {
        // Index 0 is the permanent enchant and index 1 the temporary one, so gems start at 2.
        var all = slot.AllEnchantIds;
        // Example: an AllEnchantIds list of length 3 yields gems [all[2], 0, 0]. A list of length
        // 2 or less yields all zeros, and entries past index 4 are ignored.
        var gems = new int[3];
        for (int i = 0; i < 3; i++) gems[i] = i + 2 < all.Count ? all[i + 2] : 0;
        return gems;
    }

    // ----------------------------------------------------------------- talents & glyphs

    public async Task<Result<ArmoryTalentsDto>> GetTalentsAsync(
        ExpansionKind expansion, string name, CancellationToken ct = default)
    {
        var found = await FindAsync(expansion, name, ct).ConfigureAwait(false);
        if (!found.IsSuccess)
            return Result.Fail<ArmoryTalentsDto>(found.Code!, found.Error!);

        return Result.Ok(await BuildTalentsAsync(
            found.Value!, ExpansionSchema.For(expansion), ProviderOrNull(expansion), ct)
            .ConfigureAwait(false));
    }

    private async Task<ArmoryTalentsDto> BuildTalentsAsync(
        CharacterRecord c, ExpansionSchema s, IDbcProvider? dbc, CancellationToken ct)
    {
        // Talent rows are always read. Glyph and PvP talent rows are read only when the schema has
        // their tables, otherwise an empty array is used.
        var set = await _chars.GetTalentsAsync(c.Expansion, c.Guid, ct: ct).ConfigureAwait(false);
        var glyphRows = s.HasCharacterGlyphs
            ? await _chars.GetGlyphsAsync(c.Expansion, c.Guid, ct: ct).ConfigureAwait(false)
            : Array.Empty<CharacterGlyphEntry>();
        var pvp = s.HasPvpTalents
            ? await _chars.GetPvpTalentsAsync(c.Expansion, c.Guid, ct).ConfigureAwait(false)
            : Array.Empty<CharacterTalentEntry>();

        // MapTalents resolves ids against client data. Without a provider the rows are kept, but
        // names, icons and tree positions stay blank or zero.
        var talents = MapTalents(c.Expansion, set, dbc);

        // The shape clients actually chart with: points invested in each tree, of this spec.
        var perTab = new Dictionary<int, int>();
        // Points per tree count only the active spec group and skip rows with TabId 0, which
        // includes talents the client data could not place. Because Rank is zero-based, each
        // talent adds Rank + 1: ranks 0 and 2 in one tree give 1 + 3 = 4.
        foreach (var t in talents)
            if (t.Group == c.ActiveSpec && t.TabId != 0)
                perTab[t.TabId] = perTab.GetValueOrDefault(t.TabId) + t.Rank + 1;

        // GroupCount is 1 when the row stores no spec count. IdKind reports how the repository
        // says the ids were stored.
        return new ArmoryTalentsDto
        {
            Expansion = c.Expansion.ToUrlSlug(),
            Guid = c.Guid,
            ActiveGroup = c.ActiveSpec,
            GroupCount = c.SpecCount > 0 ? c.SpecCount : 1,
            DerivedFromSpellbook = set.DerivedFromSpellbook,
            IdKind = set.IdKind == TalentIdKind.SpellId ? "spell" : "talent",
            Talents = talents,
            Glyphs = MapGlyphs(glyphRows, s),
            PointsPerTab = perTab,
            PvpTalents = MapPvpTalents(pvp, dbc),
        };
    }

    private IReadOnlyList<ArmoryTalentDto> MapTalents(
        ExpansionKind expansion, CharacterTalentSet set, IDbcProvider? dbc)
    {
        if (set.Entries.Count == 0) return Array.Empty<ArmoryTalentDto>();

        // Stored ids are talent record ids, so each one is looked up directly.
        if (set.IdKind == TalentIdKind.TalentDbcId)
        {
            var direct = new List<ArmoryTalentDto>(set.Entries.Count);
            foreach (var e in set.Entries)
            {
                var t = dbc?.GetTalent(e.Id);
                if (t is null)
                {
                    // Client data and world database disagree on this build: keep the row so
                    // the count is still right, but it cannot be drawn.
                    direct.Add(new ArmoryTalentDto { Id = e.Id, Rank = e.Rank, Group = e.Spec });
                    continue;
                }
                // Uses the rank's own spell when the stored rank indexes SpellRanks, and the
                // talent's base spell otherwise. Example: SpellRanks [100, 101, 102] with rank 1
                // gives 101, while rank 5 or -1 gives SpellId.
                int spell = e.Rank >= 0 && e.Rank < t.SpellRanks.Count
                    ? t.SpellRanks[e.Rank] : t.SpellId;
                direct.Add(FromTalentRecord(t, e.Id, spell, e.Rank, e.Spec, dbc));
            }
            return direct;
        }

        // Stored ids are spell ids: match them against every talent rank's spell.
        var bySpell = TalentsBySpell(expansion);
        // A derived set starts at 32 slots instead of the full entry count because spells from the
        // spellbook that are not talent ranks are skipped below.
        var result = new List<ArmoryTalentDto>(set.DerivedFromSpellbook ? 32 : set.Entries.Count);
        foreach (var e in set.Entries)
        {
            // In a set that is not derived, an unmatched spell is kept as its own row. It is named
            // from the spell table but has no tree, tier or max rank.
            if (!bySpell.TryGetValue(e.Id, out var hit))
            {
                // In the spellbook-derived view, a spell that is no talent rank is not a tree point.
                if (!set.DerivedFromSpellbook)
                    result.Add(new ArmoryTalentDto
                    {
                        Id = e.Id, SpellId = e.Id,
                        Name = dbc?.GetSpell(e.Id)?.Name ?? string.Empty,
                        Icon = dbc?.ResolveSpellIconName(e.Id) ?? string.Empty,
                        Rank = e.Rank, Group = e.Spec,
                    });
                continue;
            }
            // For a match, the stored spell id becomes both Id and SpellId, and the rank comes
            // from the index, not from the stored row.
            result.Add(FromTalentRecord(hit.Talent, e.Id, e.Id, hit.Rank, e.Spec, dbc));
        }
        return result;
    }

    /// <summary>
    /// A spellId of zero or less falls back to the talent's own spell, as happens when a SpellRanks
    /// slot holds 0. Name and icon come from that spell; tree, tier, column and max rank come from
    /// the talent record.
    /// </summary>
    private static ArmoryTalentDto FromTalentRecord(
        TalentRecord t, int storedId, int spellId, int rank, int group, IDbcProvider? dbc)
    {
        if (spellId <= 0) spellId = t.SpellId;
        return new ArmoryTalentDto
        {
            Id = storedId,
            SpellId = spellId,
            Name = dbc?.GetSpell(spellId)?.Name ?? string.Empty,
            Icon = dbc?.ResolveSpellIconName(spellId) ?? string.Empty,
            TabId = t.TabId,
            Tier = t.TierId,
            Column = t.ColumnIndex,
            Rank = rank,
            MaxRank = t.Ranks,
            Group = group,
        };
    }

    private static IReadOnlyList<ArmoryGlyphDto> MapGlyphs(
        IReadOnlyList<CharacterGlyphEntry> rows, ExpansionSchema s)
    {
        if (rows.Count == 0) return Array.Empty<ArmoryGlyphDto>();

        // One DTO per stored row, in repository order. GlyphId is passed through without any
        // client data lookup.
        var result = new List<ArmoryGlyphDto>(rows.Count);
        foreach (var r in rows)
        {
            result.Add(new ArmoryGlyphDto
            {
                Group = r.Spec,
                // Modern storage carries no zero-based display slot.
                Slot = s.GlyphLayout == GlyphStorage.RowPerGlyph ? -1 : r.Slot,
                GlyphId = r.GlyphId,
            });
        }
        return result;
    }

    /// <summary>
    /// PvP talents are keyed by spell id, so Id and SpellId carry the same value and the name comes
    /// from the spell table. No tree position or max rank is set.
    /// </summary>
    private static IReadOnlyList<ArmoryTalentDto> MapPvpTalents(
        IReadOnlyList<CharacterTalentEntry> rows, IDbcProvider? dbc)
    {
        if (rows.Count == 0) return Array.Empty<ArmoryTalentDto>();
        var result = new List<ArmoryTalentDto>(rows.Count);
        foreach (var r in rows)
        {
            result.Add(new ArmoryTalentDto
            {
                Id = r.Id,
                SpellId = r.Id,
                Name = dbc?.GetSpell(r.Id)?.Name ?? string.Empty,
                Icon = dbc?.ResolveSpellIconName(r.Id) ?? string.Empty,
                Rank = r.Rank,
                Group = r.Spec,
            });
        }
        return result;
    }

    /// <summary>
    /// Spell id → talent, with an explicit rank. Built once per expansion rather than walked
    /// per request.
    /// </summary>
    private IReadOnlyDictionary<int, TalentBySpell> TalentsBySpell(ExpansionKind expansion)
        => _talentIndex.GetOrAdd(expansion, BuildTalentSpellIndex);

    /// <summary>
    /// Value factory for the static index; no provider or no talents yields the shared empty map.
    /// Each rank's spell maps to its zero-based index, so SpellRanks [100, 101, 102] gives 100→0,
    /// 101→1 and 102→2, and zero entries are skipped.
    /// </summary>
    private IReadOnlyDictionary<int, TalentBySpell> BuildTalentSpellIndex(ExpansionKind expansion)
    {
        var dbc = ProviderOrNull(expansion);
        if (dbc is null)
            return NoTalents;
        var talents = dbc.AllTalents;
        if (talents.Count == 0)
            return NoTalents;
        // Sized for about three rank spells per talent.
        var map = new Dictionary<int, TalentBySpell>(talents.Count * 3);
        foreach (var t in talents.Values)
        {
            for (int i = 0; i < t.SpellRanks.Count; i++)
            {
                int spell = t.SpellRanks[i];
                // When two talents list the same spell, the one reached later in AllTalents
                // overwrites the earlier.
                if (spell > 0) map[spell] = new TalentBySpell(t, i);
            }
            // The talent's own spell counts as rank zero when no rank already claimed it.
            if (t.SpellId > 0 && !map.ContainsKey(t.SpellId)) map[t.SpellId] = new TalentBySpell(t, 0);
        }
        return map;
    }

    // ----------------------------------------------------------------- achievements

    public async Task<Result<ArmoryAchievementsDto>> GetAchievementsAsync(
        ExpansionKind expansion, string name, bool includeAll = false, CancellationToken ct = default)
    {
        // An expansion without the achievement table fails with NOT_SUPPORTED before the name is
        // validated or looked up.
        var s = ExpansionSchema.For(expansion);
        if (!s.HasCharacterAchievement)
            return Result.Fail<ArmoryAchievementsDto>("NOT_SUPPORTED",
                $"{expansion.ToUrlSlug()} has no achievement system.");

        var found = await FindAsync(expansion, name, ct).ConfigureAwait(false);
        if (!found.IsSuccess)
            return Result.Fail<ArmoryAchievementsDto>(found.Code!, found.Error!);

        return Result.Ok(await BuildAchievementsAsync(
            found.Value!, ProviderOrNull(expansion), includeAll, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Serves the achievements call and, with includeAll false, the profile.
    /// </summary>
    private async Task<ArmoryAchievementsDto> BuildAchievementsAsync(
        CharacterRecord c, IDbcProvider? dbc, bool includeAll, CancellationToken ct)
    {
        // Each earned row is looked up in client data. Unknown ids are still listed, with zero
        // points and category 0, but add nothing to PointsByCategory.
        var rows = await _chars.GetAchievementsAsync(c.Expansion, c.Guid, ct).ConfigureAwait(false);
        var earned = new List<ArmoryAchievementDto>(rows.Count);
        var perCategory = new Dictionary<int, int>();
        int total = 0;

        foreach (var a in rows)
        {
            var rec = dbc?.GetAchievement(a.AchievementId);
            // Example: two known achievements worth 10 each plus an unknown one give a total of
            // 20, and if both known ones share a category, that category also gets 20.
            total += rec?.Points ?? 0;
            if (rec is not null) perCategory[rec.Category] = perCategory.GetValueOrDefault(rec.Category) + rec.Points;
            earned.Add(new ArmoryAchievementDto
            {
                Id = a.AchievementId,
                Title = rec?.Title ?? string.Empty,
                Description = rec?.Description ?? string.Empty,
                Points = rec?.Points ?? 0,
                Category = rec?.Category ?? 0,
                EarnedAt = a.EarnedAt,
            });
        }

        // Rows without a time sort last.
        var recent = earned.OrderByDescending(x => x.EarnedAt ?? DateTimeOffset.MinValue).Take(10).ToArray();

        // TotalPoints falls back to the row's cached total when the sum is zero, which is the
        // result whenever client data is absent. All is filled only on request, while Recent holds
        // at most the ten newest.
        return new ArmoryAchievementsDto
        {
            Expansion = c.Expansion.ToUrlSlug(),
            Guid = c.Guid,
            TotalPoints = total > 0 ? total : c.CachedAchievementPoints,
            EarnedCount = earned.Count,
            Recent = recent,
            All = includeAll ? earned : Array.Empty<ArmoryAchievementDto>(),
            PointsByCategory = perCategory,
        };
    }

    // ------------------------------------------------------------------ progression

    public async Task<Result<IReadOnlyList<ArmoryReputationDto>>> GetReputationsAsync(
        ExpansionKind expansion, string name, CancellationToken ct = default)
    {
        var found = await FindAsync(expansion, name, ct).ConfigureAwait(false);
        if (!found.IsSuccess)
            return Result.Fail<IReadOnlyList<ArmoryReputationDto>>(found.Code!, found.Error!);
        var list = await BuildReputationsAsync(found.Value!, ProviderOrNull(expansion), ct)
            .ConfigureAwait(false);
        return Result.Ok(list);
    }

    /// <summary>
    /// Client data supplies only the faction name and parent. WowGameTables.Reputation turns the
    /// raw standing alone into a name, an index, a value and a max.
    /// </summary>
    private async Task<IReadOnlyList<ArmoryReputationDto>> BuildReputationsAsync(
        CharacterRecord c, IDbcProvider? dbc, CancellationToken ct)
    {
        var rows = await _chars.GetReputationsAsync(c.Expansion, c.Guid, ct).ConfigureAwait(false);
        if (rows.Count == 0) return Array.Empty<ArmoryReputationDto>();
        var result = new List<ArmoryReputationDto>(rows.Count);
        foreach (var r in rows)
        {
            var f = dbc?.GetFaction(r.FactionId);
            var (stName, stIdx, val, max) = WowGameTables.Reputation(r.Standing);
            result.Add(new ArmoryReputationDto
            {
                FactionId = r.FactionId,
                Name = f?.Name ?? string.Empty,
                Standing = stIdx, StandingName = stName, Value = val, Max = max,
                Flags = r.Flags,
                AtWar = (r.Flags & FactionFlagAtWar) != 0,
                Visible = (r.Flags & FactionFlagVisible) != 0,
                ParentFactionId = f?.ParentFactionId ?? 0,
            });
        }
        // Visible factions come first, then names compared without case, with the faction id
        // breaking ties. Without client data every name is empty, so each group is ordered by
        // faction id.
        return result.OrderByDescending(x => x.Visible)
                     .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(x => x.FactionId).ToArray();
    }

    public async Task<Result<IReadOnlyList<ArmorySkillDto>>> GetSkillsAsync(
        ExpansionKind expansion, string name, CancellationToken ct = default)
    {
        var found = await FindAsync(expansion, name, ct).ConfigureAwait(false);
        if (!found.IsSuccess)
            return Result.Fail<IReadOnlyList<ArmorySkillDto>>(found.Code!, found.Error!);
        var list = await BuildSkillsAsync(found.Value!, ct).ConfigureAwait(false);
        return Result.Ok(list);
    }

    private async Task<IReadOnlyList<ArmorySkillDto>> BuildSkillsAsync(CharacterRecord c, CancellationToken ct)
    {
        var rows = await _chars.GetSkillsAsync(c.Expansion, c.Guid, ct).ConfigureAwait(false);
        if (rows.Count == 0) return Array.Empty<ArmorySkillDto>();
        var result = new List<ArmorySkillDto>(rows.Count);
        foreach (var r in rows)
            result.Add(new ArmorySkillDto
            {
                SkillId = r.SkillId,
                Name = WowGameTables.SkillName(r.SkillId),
                Value = r.Value,
                Max = r.Max,
                Category = WowGameTables.SkillCategory(r.SkillId),
            });
        // Sorted by the rank from SkillCategoryOrder, then name without case, then skill id.
        return result.OrderBy(x => SkillCategoryOrder(x.Category))
                     .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(x => x.SkillId).ToArray();
    }

    /// <summary>
    /// Professions come first, then secondary skills, languages, weapons and armor. Every other
    /// category string shares the last place, 5.
    /// </summary>
    private static int SkillCategoryOrder(string category) => category switch
    {
        "profession" => 0, "secondary" => 1, "language" => 2, "weapon" => 3, "armor" => 4, _ => 5,
    };

    public async Task<Result<IReadOnlyList<ArmoryCurrencyDto>>> GetCurrenciesAsync(
        ExpansionKind expansion, string name, CancellationToken ct = default)
    {
        // As with achievements, this check comes before the name is validated.
        var s = ExpansionSchema.For(expansion);
        if (!s.HasCharacterCurrency)
            return Result.Fail<IReadOnlyList<ArmoryCurrencyDto>>("NOT_SUPPORTED",
                $"{expansion.ToUrlSlug()} predates the currency system.");
        var found = await FindAsync(expansion, name, ct).ConfigureAwait(false);
        if (!found.IsSuccess)
            return Result.Fail<IReadOnlyList<ArmoryCurrencyDto>>(found.Code!, found.Error!);
        var list = await BuildCurrenciesAsync(found.Value!, ct).ConfigureAwait(false);
        return Result.Ok(list);
    }

    private async Task<IReadOnlyList<ArmoryCurrencyDto>> BuildCurrenciesAsync(CharacterRecord c, CancellationToken ct)
    {
        var rows = await _chars.GetCurrenciesAsync(c.Expansion, c.Guid, ct).ConfigureAwait(false);
        if (rows.Count == 0) return Array.Empty<ArmoryCurrencyDto>();
        var result = new List<ArmoryCurrencyDto>(rows.Count);
        foreach (var r in rows)
            result.Add(new ArmoryCurrencyDto
            {
                CurrencyId = r.CurrencyId,
                Name = WowGameTables.CurrencyName(r.CurrencyId),
                Total = r.TotalCount,
                ThisWeek = r.WeekCount,
                ThisSeason = r.SeasonCount,
                Flags = r.Flags,
            });
        // Largest total first; equal totals are ordered by currency id.
        return result.OrderByDescending(x => x.Total).ThenBy(x => x.CurrencyId).ToArray();
    }

    // --------------------------------------------------------------------- combat

    public async Task<Result<ArmoryPvpDto>> GetPvpAsync(
        ExpansionKind expansion, string name, CancellationToken ct = default)
    {
        var found = await FindAsync(expansion, name, ct).ConfigureAwait(false);
        if (!found.IsSuccess)
            return Result.Fail<ArmoryPvpDto>(found.Code!, found.Error!);
        var dto = await BuildPvpAsync(found.Value!, ExpansionSchema.For(expansion), ct)
            .ConfigureAwait(false);
        return Result.Ok(dto);
    }

    /// <summary>
    /// Shared by the PvP call and the profile. Each optional table is read only when the schema has
    /// it, and a missing one becomes null or an empty array.
    /// </summary>
    private async Task<ArmoryPvpDto> BuildPvpAsync(
        CharacterRecord c, ExpansionSchema s, CancellationToken ct)
    {
        var honor = s.HasHonorTable
            ? await _chars.GetHonorAsync(c.Expansion, c.Guid, ct).ConfigureAwait(false) : null;
        var teams = s.HasArenaTeams
            ? await _chars.GetArenaTeamsForCharacterAsync(c.Expansion, c.Guid, ct).ConfigureAwait(false)
            : Array.Empty<ArenaTeamRecord>();
        var pvpTalents = s.HasPvpTalents
            ? await _chars.GetPvpTalentsAsync(c.Expansion, c.Guid, ct).ConfigureAwait(false)
            : Array.Empty<CharacterTalentEntry>();

        var mapped = new List<ArmoryArenaTeamDto>(teams.Count);
        // One members query per team finds this character's personal rating. When the character is
        // not in the member list, the rating stays null.
        foreach (var t in teams)
        {
            var members = await _chars.GetArenaTeamMembersAsync(c.Expansion, t.TeamId, ct)
                .ConfigureAwait(false);
            var mine = members.FirstOrDefault(m => m.Guid == c.Guid);
            mapped.Add(MapArenaTeam(t, s, mine?.PersonalRating));
        }

        // Honor and arena point fields are null when the schema has no arena points. Honor and
        // prestige levels are null without the honor table.
        return new ArmoryPvpDto
        {
            Expansion = c.Expansion.ToUrlSlug(),
            Guid = c.Guid,
            TotalKills = c.TotalKills,
            TodayKills = c.TodayKills,
            YesterdayKills = c.YesterdayKills,
            ArenaPoints = s.HasArenaPoints ? c.ArenaPoints : null,
            HonorPoints = s.HasArenaPoints ? c.TotalHonorPoints : null,
            TodayHonorPoints = s.HasArenaPoints ? c.TodayHonorPoints : null,
            YesterdayHonorPoints = s.HasArenaPoints ? c.YesterdayHonorPoints : null,
            HonorLevel = honor?.HonorLevel,
            PrestigeLevel = honor?.PrestigeLevel,
            HonorAtLevel = honor?.CurrentHonorAtLevel,
            ArenaTeams = mapped,
            PvpTalents = MapPvpTalents(pvpTalents, ProviderOrNull(c.Expansion)),
        };
    }

    /// <summary>
    /// Used by both the character view and the ladder. RatingIsDerived is true when the team table
    /// has no rating column.
    /// </summary>
    private static ArmoryArenaTeamDto MapArenaTeam(
        ArenaTeamRecord t, ExpansionSchema s, int? personalRating) => new()
    {
        TeamId = t.TeamId,
        Name = t.Name,
        Type = t.Type,
        CaptainGuid = t.CaptainGuid,
        Rating = t.Rating,
        RatingIsDerived = !s.ArenaTeamHasRating,
        SeasonGames = t.SeasonGames,
        SeasonWins = t.SeasonWins,
        WeekGames = t.WeekGames,
        WeekWins = t.WeekWins,
        Rank = t.Rank,
        PersonalRating = personalRating,
    };

    public async Task<Result<PagedResult<ArmoryArenaTeamDto>>> GetArenaLadderAsync(
        ExpansionKind expansion, int bracket, PageRequest page, CancellationToken ct = default)
    {
        var s = ExpansionSchema.For(expansion);
        if (!s.HasArenaTeams)
            return Result.Fail<PagedResult<ArmoryArenaTeamDto>>(
                "NOT_SUPPORTED", $"{expansion.ToUrlSlug()} has no arena team tables.");
        // Only the 2, 3 and 5 brackets are accepted; any other value fails before the repository
        // is queried.
        if (bracket is not (2 or 3 or 5))
            return Result.Fail<PagedResult<ArmoryArenaTeamDto>>(
                "ARENA_BRACKET_INVALID", "Arena bracket must be 2, 3 or 5.");

        // Paging values are passed back from the repository as returned. Ladder teams are mapped
        // without a personal rating because no single character is in view.
        var found = await _chars.GetArenaLadderAsync(expansion, bracket, page, ct)
            .ConfigureAwait(false);
        return Result.Ok(new PagedResult<ArmoryArenaTeamDto>
        {
            Items = found.Items.Select(t => MapArenaTeam(t, s, personalRating: null)).ToArray(),
            Page = found.Page,
            PageSize = found.PageSize,
            Total = found.Total,
        });
    }

    public async Task<Result<IReadOnlyList<ArmoryArenaMemberDto>>> GetArenaTeamAsync(
        ExpansionKind expansion, int teamId, CancellationToken ct = default)
    {
        var s = ExpansionSchema.For(expansion);
        if (!s.HasArenaTeams)
            return Result.Fail<IReadOnlyList<ArmoryArenaMemberDto>>(
                "NOT_SUPPORTED", $"{expansion.ToUrlSlug()} has no arena team tables.");
        // An empty member list is the only not-found signal, so a team row with no members reads
        // as missing.
        var members = await _chars.GetArenaTeamMembersAsync(expansion, teamId, ct)
            .ConfigureAwait(false);
        if (members.Count == 0)
            return Result.Fail<IReadOnlyList<ArmoryArenaMemberDto>>("ARENA_TEAM_NOT_FOUND",
                $"Arena team {teamId} does not exist on {expansion.ToUrlSlug()}.");

        // Highest personal rating first, then name without case.
        return Result.Ok<IReadOnlyList<ArmoryArenaMemberDto>>(members
            .Select(m => new ArmoryArenaMemberDto
            {
                Guid = m.Guid,
                Name = m.Name,
                PersonalRating = m.PersonalRating,
                WeekGames = m.WeekGames,
                WeekWins = m.WeekWins,
                SeasonGames = m.SeasonGames,
                SeasonWins = m.SeasonWins,
            })
            .OrderByDescending(m => m.PersonalRating)
            .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray());
    }

    public async Task<Result<IReadOnlyList<ArmoryEquipmentSetDto>>> GetEquipmentSetsAsync(
        ExpansionKind expansion, string name, CancellationToken ct = default)
    {
        if (!ExpansionSchema.For(expansion).HasEquipmentSets)
            return Result.Fail<IReadOnlyList<ArmoryEquipmentSetDto>>("NOT_SUPPORTED",
                $"{expansion.ToUrlSlug()} has no equipment manager.");
        var found = await FindAsync(expansion, name, ct).ConfigureAwait(false);
        if (!found.IsSuccess)
            return Result.Fail<IReadOnlyList<ArmoryEquipmentSetDto>>(found.Code!, found.Error!);
        return Result.Ok(await BuildEquipmentSetsAsync(found.Value!, ct).ConfigureAwait(false));
    }

    private async Task<IReadOnlyList<ArmoryEquipmentSetDto>> BuildEquipmentSetsAsync(
        CharacterRecord c, CancellationToken ct)
    {
        var sets = await _chars.GetEquipmentSetsAsync(c.Expansion, c.Guid, ct).ConfigureAwait(false);
        if (sets.Count == 0) return Array.Empty<ArmoryEquipmentSetDto>();

        // Every non-zero item guid across all sets, deduplicated, is resolved to its entry in one
        // query; with none, the query is skipped.
        var guids = sets.SelectMany(s => s.Items).Where(g => g != 0).Distinct().ToArray();
        var entries = guids.Length > 0
            ? await _chars.ResolveItemEntriesAsync(c.Expansion, guids, ct).ConfigureAwait(false)
            : new Dictionary<ulong, int>();

        var result = new List<ArmoryEquipmentSetDto>(sets.Count);
        foreach (var s in sets)
            result.Add(new ArmoryEquipmentSetDto
            {
                SetGuid = s.SetGuid,
                Index = s.SetIndex,
                Name = s.Name,
                IconName = s.IconName,
                AssignedSpecIndex = s.AssignedSpecIndex,
                // Zero keeps the slot's position: storage is positional, and dropping the
                // holes would move every item one slot towards the head of the array.
                ItemEntries = s.Items.Select(g => g != 0 && entries.TryGetValue(g, out int e) ? e : 0).ToArray(),
            });
        // Ordered by each set's stored index.
        return result.OrderBy(x => x.Index).ToArray();
    }

    // ---------------------------------------------------------------- augmentation

    public async Task<Result<IReadOnlyList<ArmoryArtifactDto>>> GetArtifactsAsync(
        ExpansionKind expansion, string name, CancellationToken ct = default)
    {
        if (!ExpansionSchema.For(expansion).HasArtifacts)
            return Result.Fail<IReadOnlyList<ArmoryArtifactDto>>("NOT_SUPPORTED",
                $"Artifact weapons exist only in Legion, not in {expansion.ToUrlSlug()}.");
        var found = await FindAsync(expansion, name, ct).ConfigureAwait(false);
        if (!found.IsSuccess)
            return Result.Fail<IReadOnlyList<ArmoryArtifactDto>>(found.Code!, found.Error!);
        return Result.Ok(await BuildArtifactsAsync(found.Value!, ct).ConfigureAwait(false));
    }

    private async Task<IReadOnlyList<ArmoryArtifactDto>> BuildArtifactsAsync(
        CharacterRecord c, CancellationToken ct)
    {
        // Artifact rows point at item instances by guid. Guids are turned into entries in one
        // query, then entries into templates in another.
        var rows = await _chars.GetArtifactsAsync(c.Expansion, c.Guid, ct).ConfigureAwait(false);
        if (rows.Count == 0) return Array.Empty<ArmoryArtifactDto>();

        var entries = await _chars.ResolveItemEntriesAsync(
            c.Expansion, rows.Select(r => r.ItemGuid).ToArray(), ct).ConfigureAwait(false);
        // The template query is skipped when no guid resolved, and duplicate entries are removed
        // before it.
        var templates = entries.Count > 0
            ? await _items.GetManyAsync(c.Expansion, entries.Values.Distinct().ToArray(), ct)
                          .ConfigureAwait(false)
            : new Dictionary<int, ItemTemplateRecord>();

        var result = new List<ArmoryArtifactDto>(rows.Count);
        foreach (var r in rows)
        {
            // An unresolved guid leaves entry at 0, which matches no template, so the row is kept
            // with an empty item name.
            entries.TryGetValue(r.ItemGuid, out int entry);
            templates.TryGetValue(entry, out var t);
            result.Add(new ArmoryArtifactDto
            {
                ItemGuid = r.ItemGuid,
                ItemEntry = entry,
                ItemName = t?.Name ?? string.Empty,
                Power = r.Power,
                AppearanceId = r.AppearanceId,
                TraitIds = ParseIdList(r.Powers),
            });
        }
        return result;
    }

    // ------------------------------------------------------------------- render

    public async Task<Result<ArmoryRenderDto>> GetRenderAsync(
        ExpansionKind expansion, string name, CancellationToken ct = default)
    {
        var found = await FindAsync(expansion, name, ct).ConfigureAwait(false);
        if (!found.IsSuccess)
            return Result.Fail<ArmoryRenderDto>(found.Code!, found.Error!);
        var c = found.Value!;
        var s = ExpansionSchema.For(expansion);
        // Reads equipment rows directly instead of through BuildEquipmentAsync, because only
        // entries are used here, not tooltips or item levels.
        var slots = await _chars.GetEquipmentAsync(expansion, c.Guid, ct).ConfigureAwait(false);

        // Transmog is the whole point here: the model wears what the player chose, so the
        // visible entry is the transmog row's when one is set, the real item's otherwise.
        var visible = new int[19];
        // The array has nineteen positions, indexed by slot number 0 to 18. Rows outside that
        // range are ignored and slots with no row stay 0. A positive transmog entry replaces the
        // item only when the schema stores transmog.
        foreach (var slot in slots)
        {
            if (slot.Slot is < 0 || slot.Slot >= visible.Length) continue;
            visible[slot.Slot] = s.ItemInstanceHasTransmog && slot.TransmogItemEntry is > 0
                ? slot.TransmogItemEntry!.Value : slot.ItemEntry;
        }

        // Templates are fetched for the visible entries, so a transmogged slot is resolved by the
        // item it looks like.
        var distinct = visible.Where(e => e > 0).Distinct().ToArray();
        var templates = distinct.Length > 0
            ? await _items.GetManyAsync(expansion, distinct, ct).ConfigureAwait(false)
            : new Dictionary<int, ItemTemplateRecord>();

        // The template's display id is used when set; otherwise the client data supplies one.
        var dbc = ProviderOrNull(expansion);
        // Each visible entry takes the template's display id when positive, else the client data
        // item's, else 0. Example: a template with DisplayId 0 and a client data item with 5 gives
        // 5.
        var display = new int[visible.Length];
        for (int i = 0; i < visible.Length; i++)
        {
            if (visible[i] == 0) continue;
            display[i] = templates.TryGetValue(visible[i], out var t) && t.DisplayId > 0
                ? t.DisplayId : dbc?.GetItem(visible[i])?.DisplayId ?? 0;
        }

        return Result.Ok(new ArmoryRenderDto
        {
            Expansion = expansion.ToUrlSlug(),
            Guid = c.Guid,
            Name = c.Name,
            RaceId = c.RaceId,
            RaceToken = WowStaticReference.RaceToken(c.RaceId),
            ClassId = c.ClassId,
            ClassToken = WowStaticReference.ClassToken(c.ClassId),
            Gender = c.Gender,
            Appearance = MapAppearance(c.Appearance),
            EquipmentDisplayIds = display,
            EquipmentEntries = visible,
        });
    }

    // ------------------------------------------------------------------ guilds

    public async Task<Result<ArmoryGuildDto>> GetGuildAsync(
        ExpansionKind expansion, string name, CancellationToken ct = default)
    {
        // Guild names are checked only for being non-blank; the character name rules do not apply.
        // The trimmed name is queried, while the error message repeats the name as given.
        if (string.IsNullOrWhiteSpace(name))
            return Result.Fail<ArmoryGuildDto>("NAME_INVALID", "Guild name is required.");

        var g = await _chars.FindGuildByNameAsync(expansion, name.Trim(), ct).ConfigureAwait(false);
        if (g is null)
            return Result.Fail<ArmoryGuildDto>("GUILD_NOT_FOUND",
                $"No guild named \"{name}\" on {expansion.ToUrlSlug()}.");

        return Result.Ok(await BuildGuildAsync(expansion, g, ct).ConfigureAwait(false));
    }

    public async Task<Result<ArmoryGuildDto>> GetGuildByIdAsync(
        ExpansionKind expansion, int guildId, CancellationToken ct = default)
    {
        // Lookup by id needs no name validation; a missing row fails with GUILD_NOT_FOUND.
        var g = await _chars.GetGuildAsync(expansion, guildId, ct).ConfigureAwait(false);
        if (g is null)
            return Result.Fail<ArmoryGuildDto>("GUILD_NOT_FOUND",
                $"Guild {guildId} does not exist on {expansion.ToUrlSlug()}.");
        return Result.Ok(await BuildGuildAsync(expansion, g, ct).ConfigureAwait(false));
    }

    private async Task<ArmoryGuildDto> BuildGuildAsync(
        ExpansionKind expansion, GuildRecord g, CancellationToken ct)
    {
        // Realm, ranks and members are read one after another. The member list drives every total
        // below.
        string realm = await RealmNameAsync(expansion, ct).ConfigureAwait(false);
        var ranks = await _chars.GetGuildRanksAsync(expansion, g.Id, ct).ConfigureAwait(false);
        var members = await _chars.GetGuildMembersAsync(expansion, g.Id, ct).ConfigureAwait(false);

        var roster = new List<ArmoryGuildMemberDto>(members.Count);
        var classes = new Dictionary<int, int>();
        int levelSum = 0, online = 0, achievements = 0;
        int factionRaceId = 0;
        foreach (var m in members)
        {
            // Members are counted per class id, so three members of class 4 give {4: 3}.
            classes[m.ClassId] = classes.GetValueOrDefault(m.ClassId) + 1;
            levelSum += m.Level;
            achievements += m.AchievementPoints;
            if (m.Online) online++;
            // Faction comes from the first member with a non-zero race, unless the leader appears
            // later, in which case the leader's race wins. Example: members with races 1, 2
            // (leader) and 5 give race 2; with no leader in the roster, race 1.
            if (factionRaceId == 0 || m.Guid == g.LeaderGuid) factionRaceId = m.RaceId;
            roster.Add(new ArmoryGuildMemberDto
            {
                Guid = m.Guid,
                Name = m.Name,
                Rank = m.Rank,
                RankName = m.RankName,
                Level = m.Level,
                ClassId = m.ClassId,
                Class = WowStaticReference.ClassName(m.ClassId),
                ClassColor = WowStaticReference.ClassColor(m.ClassId),
                RaceId = m.RaceId,
                Race = WowStaticReference.RaceName(m.RaceId),
                Gender = m.Gender,
                Online = m.Online,
                LastSeen = m.LastSeen,
                PublicNote = m.PublicNote,
                OfficerNote = m.OfficerNote,
                AchievementPoints = m.AchievementPoints,
            });
        }

        // MemberCount uses the guild row's stored count when the roster is empty. AverageLevel
        // rounds to one decimal: levels 80, 80 and 79 give 239 / 3 = 79.67, reported as 79.7, and
        // an empty roster gives 0.
        return new ArmoryGuildDto
        {
            Expansion = expansion.ToUrlSlug(),
            Realm = realm,
            Id = g.Id,
            Name = g.Name,
            LeaderGuid = g.LeaderGuid,
            LeaderName = g.LeaderName,
            Level = g.Level,
            Experience = g.Experience,
            MemberCount = members.Count > 0 ? members.Count : g.MemberCount,
            OnlineCount = online,
            AverageLevel = members.Count > 0 ? Math.Round((double)levelSum / members.Count, 1) : 0,
            AchievementPoints = achievements,
            Motd = g.Motd,
            Info = g.Info,
            BankMoney = ArmoryMoneyDto.FromCopper(g.BankMoney),
            Emblem = new ArmoryGuildEmblemDto
            {
                EmblemStyle = g.EmblemStyle,
                EmblemColor = g.EmblemColor,
                BorderStyle = g.BorderStyle,
                BorderColor = g.BorderColor,
                BackgroundColor = g.BackgroundColor,
            },
            CreatedAt = g.CreatedAt,
            Faction = factionRaceId > 0 ? WowStaticReference.FactionName(factionRaceId) : string.Empty,
            Ranks = ranks.Select(r => new ArmoryGuildRankDto
            {
                RankId = r.RankId,
                Name = r.Name,
                Rights = r.Rights,
                BankMoneyPerDay = r.BankMoneyPerDay,
            }).ToArray(),
            Members = roster,
            ClassBreakdown = classes,
        };
    }

    // ------------------------------------------------------------- account & search

    public async Task<Result<PagedResult<ArmoryCharacterBriefDto>>> SearchCharactersAsync(
        ExpansionKind expansion, CharacterSearchFilter filter, PageRequest page,
        CancellationToken ct = default)
    {
        // The repository filters and pages; guild names for the whole page are then fetched in one
        // batch.
        var found = await _chars.SearchAsync(expansion, filter, page, ct).ConfigureAwait(false);
        var guildIds = found.Items.Select(x => x.GuildId).Where(id => id > 0).Distinct().ToArray();
        var guildNames = guildIds.Length > 0
            ? await _chars.GetGuildNamesAsync(expansion, guildIds, ct).ConfigureAwait(false)
            : new Dictionary<int, string>();

        return Result.Ok(new PagedResult<ArmoryCharacterBriefDto>
        {
            Items = found.Items.Select(x => MapBrief(x, guildNames)).ToArray(),
            Page = found.Page,
            PageSize = found.PageSize,
            Total = found.Total,
        });
    }

    /// <summary>
    /// Every character on one account, by <c>account</c> id.
    /// </summary>
    public async Task<Result<IReadOnlyList<ArmoryCharacterBriefDto>>> GetAccountCharactersAsync(
        ExpansionKind expansion, int accountId, CancellationToken ct = default)
    {
        // No characters returns an empty success, not a failure, and the guild query is skipped.
        var characters = await _chars.GetByAccountAsync(expansion, accountId, ct).ConfigureAwait(false);
        if (characters.Count == 0)
            return Result.Ok<IReadOnlyList<ArmoryCharacterBriefDto>>(Array.Empty<ArmoryCharacterBriefDto>());

        var guildIds = characters.Select(c => c.GuildId).Where(id => id > 0).Distinct().ToArray();
        var guildNames = guildIds.Length > 0
            ? await _chars.GetGuildNamesAsync(expansion, guildIds, ct).ConfigureAwait(false)
            : new Dictionary<int, string>();
        return Result.Ok<IReadOnlyList<ArmoryCharacterBriefDto>>(
            characters.Select(c => MapBrief(c, guildNames)).ToArray());
    }

    /// <summary>
    /// Guild search by a partial name. <c>GetGuildAsync</c> resolves the one exact name; the
    /// search box needs the same table matchable from a fragment.
    /// </summary>
    public async Task<Result<PagedResult<ArmoryGuildBriefListDto>>> SearchGuildsAsync(
        ExpansionKind expansion, string? nameFragment, PageRequest page,
        CancellationToken ct = default)
    {
        // The fragment may be null and is passed through unchecked; this method only maps the
        // returned rows.
        var found = await _chars.SearchGuildsAsync(expansion, nameFragment, page, ct)
            .ConfigureAwait(false);
        return Result.Ok(new PagedResult<ArmoryGuildBriefListDto>
        {
            Items = found.Items.Select(g => new ArmoryGuildBriefListDto
            {
                Expansion = expansion.ToUrlSlug(),
                Id = g.Id,
                Name = g.Name,
                LeaderName = g.LeaderName,
                Level = g.Level,
                MemberCount = g.MemberCount,
                Emblem = new ArmoryGuildEmblemDto
                {
                    EmblemStyle = g.EmblemStyle,
                    EmblemColor = g.EmblemColor,
                    BorderStyle = g.BorderStyle,
                    BorderColor = g.BorderColor,
                    BackgroundColor = g.BackgroundColor,
                },
                CreatedAt = g.CreatedAt,
            }).ToArray(),
            Page = found.Page,
            PageSize = found.PageSize,
            Total = found.Total,
        });
    }

    /// <summary>
    /// One character name fanned out to every enabled expansion, since accounts and names are
    /// per-world. Misses are not errors: most names exist on zero or one expansion. Input is
    /// rejected up front for the same reason <c>FindAsync</c> rejects it.
    /// </summary>
    public async Task<Result<IReadOnlyList<ArmoryCharacterBriefDto>>> FindEverywhereAsync(
        string name, CancellationToken ct = default)
    {
        if (!IsPlausibleName(name))
            return Result.Fail<IReadOnlyList<ArmoryCharacterBriefDto>>(
                "NAME_INVALID", "A character name is 2 to 12 letters.");

        string typed = name.Trim();
        // ToArray starts one lookup per enabled expansion at once, so the probes run concurrently
        // and WhenAll waits for all of them. An exception in any probe fails the whole call.
        var probes = _factory.EnabledExpansions.Select(async e =>
            new
            {
                Expansion = e,
                Character = await _chars.FindByNameAsync(e, typed, ct).ConfigureAwait(false),
            }).ToArray();

        var results = await Task.WhenAll(probes).ConfigureAwait(false);
        var hits = new List<ArmoryCharacterBriefDto>(results.Length);
        // Guild names are resolved one hit at a time, after every probe has finished.
        foreach (var r in results)
        {
            if (r.Character is null) continue;
            // Guild names are per-expansion too: the same character can belong to a different
            // guild (or none) on another shard, so this cannot be looked up once up front.
            var guildNames = r.Character.GuildId > 0
                ? await _chars.GetGuildNamesAsync(r.Expansion, [r.Character.GuildId], ct).ConfigureAwait(false)
                : new Dictionary<int, string>();
            hits.Add(MapBrief(r.Character, guildNames));
        }

        // Highest level first, then by expansion slug.
        return Result.Ok<IReadOnlyList<ArmoryCharacterBriefDto>>(hits
            .OrderByDescending(h => h.Level)
            .ThenBy(h => h.Expansion)
            .ToArray());
    }

    // ---------------------------------------------------------------- shared

    private static bool IsPlausibleName(string? name)
    {
        // Surrounding whitespace is ignored, and the trimmed text must be 2 to 12 characters, all
        // letters. Example: " Thrall " passes, while "Th3" and "A" fail. char.IsLetter accepts
        // letters of any script, so accented names pass.
        if (string.IsNullOrWhiteSpace(name)) return false;
        var t = name.Trim();
        if (t.Length is < 2 or > 12) return false;
        foreach (char ch in t)
            if (!char.IsLetter(ch)) return false;
        return true;
    }

    /// <summary>
    /// Resolves a name to the one character the URL means on that expansion. Equipment,
    /// talents, progress and guild all derive from this record's own expansion, which is what
    /// guarantees a route's <c>{expansion}</c> and its payload cannot drift apart.
    /// </summary>
    private async Task<Result<CharacterRecord>> FindAsync(
        ExpansionKind expansion, string name, CancellationToken ct)
    {
        // Reject pathological input before it costs a query: '%'/'_' are LIKE wildcards, and
        // front-end URL building alone is not the abuse boundary once this API is reachable
        // directly.
        if (!IsPlausibleName(name))
            return Result.Fail<CharacterRecord>("NAME_INVALID",
                "A character name is 2 to 12 letters.");
        // The trimmed name is the one queried and the one repeated in the not-found message.
        var c = await _chars.FindByNameAsync(expansion, name.Trim(), ct).ConfigureAwait(false);
        return c is null
            ? Result.Fail<CharacterRecord>("CHARACTER_NOT_FOUND",
                $"No character named '{name.Trim()}' on {expansion.ToUrlSlug()}.")
            : Result.Ok(c);
    }

    /// <summary>
    /// Null when the expansion's client data provider is missing or never loaded; callers
    /// then leave names and icons blank.
    /// </summary>
    private IDbcProvider? ProviderOrNull(ExpansionKind expansion)
        => _dbc.Providers.TryGetValue(expansion, out var dbc) && dbc.IsLoaded ? dbc : null;

    private async Task<string> RealmNameAsync(ExpansionKind expansion, CancellationToken ct)
    {
        // Once a name is cached for an expansion, the repository is not asked again, so a renamed
        // realm keeps its old name until the process restarts.
        if (_realmNames.TryGetValue(expansion, out var cached))
            return cached;

        var realms = await _realms.GetByExpansionAsync(expansion, ct).ConfigureAwait(false);
        // Among realms with a non-blank name, enabled ones come first, then the lowest id. When no
        // realm has a name, the expansion's URL slug is used instead.
        var name = realms.Where(r => !string.IsNullOrWhiteSpace(r.Name))
                         .OrderByDescending(r => r.Enabled)
                         .ThenBy(r => r.Id)
                         .Select(r => r.Name!)
                         .FirstOrDefault()
                   ?? expansion.ToUrlSlug();

        _realmNames[expansion] = name;
        return name;
    }

    // ---------------------------------------------------------------- maps

    /// <summary>
    /// The cached point total on the character row is used when the schema has one and it is
    /// non-zero; otherwise the points are summed from the earned achievements.
    /// </summary>
    private async Task<int> AchievementPointsAsync(
        CharacterRecord c, ExpansionSchema s, IDbcProvider? dbc, CancellationToken ct)
    {
        // The cached total is used when the schema has the column and the value is positive. It is
        // also used as-is when there is no achievement table or no client data. Otherwise points
        // are summed from the earned rows: a column present with cached 0 and loaded client data
        // leads to a fresh sum.
        if (s.HasAchievementPointColumn && c.CachedAchievementPoints > 0)
            return c.CachedAchievementPoints;
        if (!s.HasCharacterAchievement || dbc is null)
            return c.CachedAchievementPoints;

        var earned = await _chars.GetAchievementsAsync(c.Expansion, c.Guid, ct).ConfigureAwait(false);
        return earned.Sum(a => dbc.GetAchievement(a.AchievementId)?.Points ?? 0);
    }

    private async Task<ArmoryGuildBriefDto?> BuildGuildBriefAsync(
        CharacterRecord c, ExpansionSchema s, CancellationToken ct)
    {
        // No guild id means no query. A positive id whose membership row is missing also yields
        // null.
        if (c.GuildId <= 0) return null;
        var m = await _chars.GetGuildMembershipAsync(c.Expansion, c.Guid, ct).ConfigureAwait(false);
        if (m is null) return null;

        return new ArmoryGuildBriefDto
        {
            Id = m.GuildId,
            Name = m.GuildName,
            // Null where the guild table has no level column.
            Level = s.GuildHasLevel ? m.GuildLevel : null,
            Rank = m.Rank,
            RankName = m.RankName,
        };
    }

    private static string ResolveTitle(IDbcProvider? dbc, CharacterRecord c)
    {
        // Needs client data and a positive chosen title; otherwise the title is empty.
        if (dbc is null || c.ChosenTitle <= 0) return string.Empty;
        var title = dbc.GetCharTitleByMask(c.ChosenTitle);
        if (title is null) return string.Empty;
        // Female wording is used only for gender 1 and only when that text is non-empty. Removing
        // the placeholder and trimming spaces and commas also turns "Sergeant %s" into "Sergeant".
        string raw = c.Gender == 1 && title.NameFemale.Length > 0 ? title.NameFemale : title.Name;
        // "%s, the Patient" is a template for the player name; only the title text is kept.
        return raw.Replace("%s", string.Empty).Trim(' ', ',');
    }

    /// <summary>
    /// Ids and coordinates always come from the row. Map and zone names need client data and are
    /// empty without it.
    /// </summary>
    private static ArmoryLocationDto BuildLocation(IDbcProvider? dbc, CharacterRecord c) => new()
    {
        MapId = c.MapId,
        MapName = dbc?.GetMap(c.MapId)?.MapName ?? string.Empty,
        ZoneId = c.Zone,
        ZoneName = dbc?.GetArea(c.Zone)?.AreaName ?? string.Empty,
        X = c.PositionX,
        Y = c.PositionY,
        Z = c.PositionZ,
    };

    private static ArmorySpecDto BuildSpec(CharacterRecord c, ExpansionSchema s)
    {
        // Specialization is read only when the schema has that column. A value of 0 means none,
        // and then the name and role stay empty.
        int spec = s.HasSpecializationColumn ? c.Specialization : 0;
        return new ArmorySpecDto
        {
            ActiveGroup = c.ActiveSpec,
            // A schema without spec groups counts as one.
            GroupCount = c.SpecCount > 0 ? c.SpecCount : 1,
            SpecializationId = spec,
            SpecializationName = spec > 0 ? WowStaticReference.SpecName(spec) : string.Empty,
            Role = spec > 0 ? WowStaticReference.SpecRole(spec) : string.Empty,
            TalentTreeId = s.HasTalentTreeColumn ? c.TalentTree : 0,
            LootSpecializationId = s.LootSpecColumn.Length > 0 ? c.LootSpecialization : 0,
        };
    }

    /// <summary>
    /// Raw seconds are kept next to the text that ArmoryProgressDto.Format produces from them.
    /// </summary>
    private static ArmoryProgressDto BuildProgress(CharacterRecord c) => new()
    {
        TotalTimeSeconds = c.TotalTimeSeconds,
        TotalTimePlayed = ArmoryProgressDto.Format(c.TotalTimeSeconds),
        LevelTimeSeconds = c.LevelTimeSeconds,
        LevelTimePlayed = ArmoryProgressDto.Format(c.LevelTimeSeconds),
        RestingOnLogout = c.IsRestingOnLogout,
        RestBonus = c.RestBonus,
        GrantableLevels = c.GrantableLevels,
    };

    /// <summary>
    /// The same kill, point and honor fields as BuildPvpAsync, without arena teams or PvP talents,
    /// taken from rows the header has already loaded.
    /// </summary>
    private static ArmoryPvpBriefDto BuildPvpBrief(
        CharacterRecord c, ExpansionSchema s, CharacterHonorRecord? honor) => new()
    {
        TotalKills = c.TotalKills,
        TodayKills = c.TodayKills,
        YesterdayKills = c.YesterdayKills,
        ArenaPoints = s.HasArenaPoints ? c.ArenaPoints : null,
        HonorPoints = s.HasArenaPoints ? c.TotalHonorPoints : null,
        TodayHonorPoints = s.HasArenaPoints ? c.TodayHonorPoints : null,
        YesterdayHonorPoints = s.HasArenaPoints ? c.YesterdayHonorPoints : null,
        HonorLevel = honor?.HonorLevel,
        PrestigeLevel = honor?.PrestigeLevel,
        HonorAtLevel = honor?.CurrentHonorAtLevel,
    };

    /// <summary>
    /// Field-by-field copy, shared by the character header and the render view.
    /// </summary>
    private static ArmoryAppearanceDto MapAppearance(CharacterAppearance a) => new()
    {
        Skin = a.Skin,
        Face = a.Face,
        HairStyle = a.HairStyle,
        HairColor = a.HairColor,
        FacialStyle = a.FacialStyle,
        Tattoo = a.Tattoo,
        Horn = a.Horn,
        Blindfold = a.Blindfold,
    };

    private static ArmoryStatsDto? MapStats(CharacterStatsRecord? st, ExpansionSchema s)
    {
        // Null when the stats row is missing or the schema has no stats table. Resilience is
        // further gated on its own column.
        if (st is null || !s.HasCharacterStats) return null;
        return new ArmoryStatsDto
        {
            MaxHealth = st.MaxHealth,
            MaxPowers = st.MaxPowers,
            Strength = st.Strength,
            Agility = st.Agility,
            Stamina = st.Stamina,
            Intellect = st.Intellect,
            Spirit = st.Spirit,
            Armor = st.Armor,
            ResistHoly = st.ResistHoly,
            ResistFire = st.ResistFire,
            ResistNature = st.ResistNature,
            ResistFrost = st.ResistFrost,
            ResistShadow = st.ResistShadow,
            ResistArcane = st.ResistArcane,
            BlockPercent = st.BlockPct,
            DodgePercent = st.DodgePct,
            ParryPercent = st.ParryPct,
            CritPercent = st.CritPct,
            RangedCritPercent = st.RangedCritPct,
            SpellCritPercent = st.SpellCritPct,
            AttackPower = st.AttackPower,
            RangedAttackPower = st.RangedAttackPower,
            SpellPower = st.SpellPower,
            // Null where the stats table has no resilience column.
            Resilience = s.StatsHasResilience ? st.Resilience : null,
        };
    }

    /// <summary>
    /// GuildName is filled only for a positive guild id found in the supplied map; a missing entry
    /// gives an empty name instead of an error.
    /// </summary>
    private static ArmoryCharacterBriefDto MapBrief(
        CharacterRecord c, IReadOnlyDictionary<int, string> guildNames) => new()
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
        GuildName = c.GuildId > 0 && guildNames.TryGetValue(c.GuildId, out var gn) ? gn : string.Empty,
        TotalKills = c.TotalKills,
        Online = c.Online,
        LastSeen = c.LogoutTime,
    };

    /// <summary>
    /// Packed ids separated by spaces, commas or semicolons. Anything unparseable is dropped
    /// rather than failing the request: a corrupt trait list is a data problem, not a reason
    /// to hide a whole artifact from the viewer.
    /// </summary>
    private static IReadOnlyList<int> ParseIdList(string packed)
    {
        // Example: "12, 7;;x 0 -3 45" splits into 12, 7, x, 0, -3 and 45, and keeps 12, 7 and 45.
        // Null or blank input returns an empty list without splitting.
        if (string.IsNullOrWhiteSpace(packed)) return Array.Empty<int>();
        var parts = packed.Split([' ', ',', ';'], StringSplitOptions.RemoveEmptyEntries);
        var list = new List<int>(parts.Length);
        foreach (var p in parts)
            if (int.TryParse(p, out int id) && id > 0) list.Add(id);
        return list;
    }
}
