/*
 * Immutable, init-only shapes that carry a public character profile out of the service.
 * ArmoryProfileDto is the root: its Capabilities and Character must be set, the larger sections
 * stay null when left out, and every list starts empty. Most members fall back to empty strings,
 * Array.Empty lists or fresh nested objects, so a serialized result has few nulls beyond the
 * members declared nullable. The only logic is ArmoryProgressDto.Format, which turns a seconds
 * count into short text such as "12d 3h 20m".
 */

namespace EvdaNix.Api.Application.Dto.Armory;

/// <summary>Played-time and rest summary for the character card.</summary>
public sealed class ArmoryProgressDto
{
    /// <summary>
    /// Each played-time figure comes as both text and raw seconds; Format below builds this kind of
    /// short text from a seconds count, but nothing here links the two values.
    /// </summary>
    public string TotalTimePlayed { get; init; } = string.Empty;
    public int TotalTimeSeconds { get; init; }
    public string LevelTimePlayed { get; init; } = string.Empty;
    public int LevelTimeSeconds { get; init; }
    public bool RestingOnLogout { get; init; }
    public float RestBonus { get; init; }
    public int GrantableLevels { get; init; }

    /// <summary>Compact duration, e.g. 12d 3h 20m or 4h.</summary>
    public static string Format(int seconds)
    {
        // A zero or negative count returns "0m" at once. Without this check, -300 seconds would
        // give a TimeSpan with Minutes of -5, and the fallback branch below would print "-5m".
        if (seconds <= 0)
        {
            return "0m";
        }
        // TimeSpan splits the count so that Days has no upper limit, Hours runs 0–23 and Minutes
        // 0–59. Leftover seconds are dropped, not rounded: 1,048,845 seconds is 12 days, 3 hours,
        // 20 minutes and 45 seconds, and becomes "12d 3h 20m".
        var t = TimeSpan.FromSeconds(seconds);
        // At most three parts (days, hours, minutes), so the list is sized for three.
        var parts = new List<string>(3);
        if (t.Days > 0)
        {
            parts.Add($"{t.Days}d");
        }
        // Zero components are skipped rather than printed, so 90,000 seconds gives "1d 1h" and
        // 86,400 gives plain "1d".
        if (t.Hours > 0)
        {
            parts.Add($"{t.Hours}h");
        }
        // The Count check keeps the result from being empty when the count is under a minute: 45
        // seconds has no days, hours or minutes, so it prints "0m".
        if (t.Minutes > 0 || parts.Count == 0)
        {
            parts.Add($"{t.Minutes}m");
        }
        return string.Join(' ', parts);
    }
}

/// <summary>PvP summary: kills, arena points, honor, prestige.</summary>
public sealed class ArmoryPvpBriefDto
{
    /// <summary>
    /// Kill counts are plain ints that read as zero when unset. The point and level members are
    /// nullable, so "not supplied" can be told apart from zero.
    /// </summary>
    public int TotalKills { get; init; }
    public int TodayKills { get; init; }
    public int YesterdayKills { get; init; }
    public int? ArenaPoints { get; init; }
    public int? HonorPoints { get; init; }
    public int? TodayHonorPoints { get; init; }
    public int? YesterdayHonorPoints { get; init; }
    public int? HonorLevel { get; init; }
    public int? PrestigeLevel { get; init; }
    /// <summary>
    /// HonorAtLevel is the only 64-bit counter in this summary.
    /// </summary>
    public long? HonorAtLevel { get; init; }
}

/// <summary>Final combat stats for the character card.</summary>
public sealed class ArmoryStatsDto
{
    public int MaxHealth { get; init; }
    /// <summary>
    /// Power maxima are a list rather than fixed members, so the producer sets how many there are;
    /// the default is an empty list.
    /// </summary>
    public IReadOnlyList<int> MaxPowers { get; init; } = Array.Empty<int>();
    public int Strength { get; init; }
    public int Agility { get; init; }
    public int Stamina { get; init; }
    public int Intellect { get; init; }
    public int Spirit { get; init; }
    public int Armor { get; init; }
    public int ResistHoly { get; init; }
    public int ResistFire { get; init; }
    public int ResistNature { get; init; }
    public int ResistFrost { get; init; }
    public int ResistShadow { get; init; }
    public int ResistArcane { get; init; }
    public float BlockPercent { get; init; }
    public float DodgePercent { get; init; }
    public float ParryPercent { get; init; }
    public float CritPercent { get; init; }
    public float RangedCritPercent { get; init; }
    public float SpellCritPercent { get; init; }
    public int AttackPower { get; init; }
    public int RangedAttackPower { get; init; }
    public int SpellPower { get; init; }
    /// <summary>
    /// Resilience is the only nullable stat, so it can be left out instead of reading as zero.
    /// </summary>
    public int? Resilience { get; init; }
}

/// <summary>Character card: identity, guild, stats, money, location, spec, progress, PvP and appearance.</summary>
public sealed class ArmoryCharacterDto
{
    /// <summary>
    /// The required members must be given in every object initializer, which the compiler enforces.
    /// All other members fall back to the defaults shown.
    /// </summary>
    public required string Expansion { get; init; }
    public required string Realm { get; init; }
    public required ulong Guid { get; init; }
    public required string Name { get; init; }
    public int Level { get; init; }
    public long Xp { get; init; }
    /// <summary>
    /// Race, class and gender each come as a numeric id plus display strings, so clients can use
    /// either form.
    /// </summary>
    public int RaceId { get; init; }
    public string Race { get; init; } = string.Empty;
    public string RaceToken { get; init; } = string.Empty;
    public int ClassId { get; init; }
    public string Class { get; init; } = string.Empty;
    public string ClassToken { get; init; } = string.Empty;
    public string ClassColor { get; init; } = string.Empty;
    public int Gender { get; init; }
    public string GenderName { get; init; } = string.Empty;
    public int TeamId { get; init; }
    public string Faction { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    /// <summary>
    /// Guild and Stats are nullable. The sections from Money down instead default to a zero-copper
    /// amount or a new empty object, so they are never null unless set that way.
    /// </summary>
    public ArmoryGuildBriefDto? Guild { get; init; }
    public ArmoryStatsDto? Stats { get; init; }
    public int AchievementPoints { get; init; }
    public int AverageItemLevel { get; init; }
    public bool Online { get; init; }
    public DateTimeOffset? LastSeen { get; init; }
    public DateTimeOffset? CreatedAt { get; init; }
    public ArmoryMoneyDto Money { get; init; } = ArmoryMoneyDto.FromCopper(0L);
    public ArmoryLocationDto Location { get; init; } = new ArmoryLocationDto();
    public ArmorySpecDto Spec { get; init; } = new ArmorySpecDto();
    public ArmoryProgressDto Progress { get; init; } = new ArmoryProgressDto();
    public ArmoryPvpBriefDto Pvp { get; init; } = new ArmoryPvpBriefDto();
    public ArmoryAppearanceDto Appearance { get; init; } = new ArmoryAppearanceDto();
}

/// <summary>
/// A socket carries its numeric colour and gem enchant id next to display names for both.
/// </summary>
public sealed class ArmorySocketDto
{
    public int Index { get; init; }
    public int Color { get; init; }
    public string ColorName { get; init; } = string.Empty;
    public int GemEnchantId { get; init; }
    public string GemName { get; init; } = string.Empty;
}

public sealed class ArmoryStatLineDto
{
    public int Type { get; init; }
    public string Name { get; init; } = string.Empty;
    public int Value { get; init; }
}

/// <summary>Item tooltip data.</summary>
public sealed class TooltipDto
{
    public int Entry { get; init; }
    /// <summary>
    /// MetadataAvailable defaults to true, so only a producer that sets it to false marks a tooltip
    /// as lacking item data. In that case the other members keep their empty defaults.
    /// </summary>
    public bool MetadataAvailable { get; init; } = true;
    public string Name { get; init; } = string.Empty;
    public int Quality { get; init; }
    public string QualityName { get; init; } = string.Empty;
    public string QualityColor { get; init; } = string.Empty;
    public string Icon { get; init; } = string.Empty;
    public int ItemLevel { get; init; }
    public int RequiredLevel { get; init; }
    public string Binding { get; init; } = string.Empty;
    public string InventoryType { get; init; } = string.Empty;
    public string ItemClass { get; init; } = string.Empty;
    public string ItemSubclass { get; init; } = string.Empty;
    public IReadOnlyList<string> AllowedClasses { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> AllowedRaces { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Armor, block and the weapon figures are nullable, so items without them carry null rather
    /// than zero.
    /// </summary>
    public int? Armor { get; init; }
    public int? Block { get; init; }
    public float? DamageMin { get; init; }
    public float? DamageMax { get; init; }
    public string? DamageSchool { get; init; }
    public float? Speed { get; init; }
    public float? DamagePerSecond { get; init; }
    public IReadOnlyList<ArmoryStatLineDto> Stats { get; init; } = Array.Empty<ArmoryStatLineDto>();
    public IReadOnlyList<int> Resistances { get; init; } = Array.Empty<int>();
    public IReadOnlyList<ArmorySocketDto> Sockets { get; init; } = Array.Empty<ArmorySocketDto>();
    public int SocketBonusEnchantId { get; init; }
    public string SocketBonus { get; init; } = string.Empty;
    public IReadOnlyList<string> SpellEffects { get; init; } = Array.Empty<string>();
    public int ItemSetId { get; init; }
    public string ItemSetName { get; init; } = string.Empty;
    public IReadOnlyList<string> SetBonuses { get; init; } = Array.Empty<string>();
    public string Enchant { get; init; } = string.Empty;
    public int MaxDurability { get; init; }
    /// <summary>
    /// Prices are whole copper as 64-bit values, the same unit ArmoryMoneyDto.FromCopper takes.
    /// </summary>
    public long SellPriceCopper { get; init; }
    public long BuyPriceCopper { get; init; }
    public string FlavorText { get; init; } = string.Empty;
}

public sealed class ArmoryEquippedItemDto
{
    /// <summary>
    /// Slot, ItemGuid and Entry are required; everything else about the item is optional.
    /// </summary>
    public required int Slot { get; init; }
    public string SlotName { get; init; } = string.Empty;
    public required ulong ItemGuid { get; init; }
    public required int Entry { get; init; }
    public int Count { get; init; }
    public int Durability { get; init; }
    public int MaxDurability { get; init; }
    public int ItemLevel { get; init; }
    public int PermanentEnchantId { get; init; }
    public string PermanentEnchant { get; init; } = string.Empty;
    public int RandomPropertyId { get; init; }
    /// <summary>
    /// Transmog, upgrade and reforge ids are nullable, so null can mean "none" as distinct from id
    /// zero.
    /// </summary>
    public int? TransmogEntry { get; init; }
    public int? UpgradeId { get; init; }
    public int? ReforgeId { get; init; }
    /// <summary>
    /// Bonus list ids travel as one string, not a list.
    /// </summary>
    public string BonusListIds { get; init; } = string.Empty;
    /// <summary>
    /// The default tooltip is an empty TooltipDto that still reports MetadataAvailable as true.
    /// </summary>
    public TooltipDto Tooltip { get; init; } = new TooltipDto();
}

public sealed class ArmoryEquipmentDto
{
    public required string Expansion { get; init; }
    public required ulong Guid { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// These totals sit beside Items but are not computed from it here, so they match the list only
    /// if the producer fills both from the same data.
    /// </summary>
    public int EquippedCount { get; init; }
    public int AverageItemLevel { get; init; }
    public int EnchantedCount { get; init; }
    public int EmptySocketCount { get; init; }
    public IReadOnlyList<ArmoryEquippedItemDto> Items { get; init; } = Array.Empty<ArmoryEquippedItemDto>();
}

public sealed class ArmoryTalentDto
{
    public int Id { get; init; }
    public int SpellId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Icon { get; init; } = string.Empty;
    public int TabId { get; init; }
    public int Tier { get; init; }
    public int Column { get; init; }
    public int Rank { get; init; }
    public int MaxRank { get; init; }
    public int Group { get; init; }
}

public sealed class ArmoryTalentsDto
{
    public required string Expansion { get; init; }
    public required ulong Guid { get; init; }
    public int ActiveGroup { get; init; }
    public int GroupCount { get; init; }
    public bool DerivedFromSpellbook { get; init; }
    /// <summary>
    /// IdKind defaults to "talent", and DerivedFromSpellbook defaults to false; both keep those
    /// values unless a producer sets them.
    /// </summary>
    public string IdKind { get; init; } = "talent";
    public IReadOnlyList<ArmoryTalentDto> Talents { get; init; } = Array.Empty<ArmoryTalentDto>();
    public IReadOnlyList<ArmoryGlyphDto> Glyphs { get; init; } = Array.Empty<ArmoryGlyphDto>();
    /// <summary>
    /// The map defaults to an empty Dictionary exposed through the read-only interface, so readers
    /// of the DTO cannot add entries.
    /// </summary>
    public IReadOnlyDictionary<int, int> PointsPerTab { get; init; } = new Dictionary<int, int>();
    public IReadOnlyList<ArmoryTalentDto> PvpTalents { get; init; } = Array.Empty<ArmoryTalentDto>();
}

public sealed class ArmoryAchievementsDto
{
    public required string Expansion { get; init; }
    public required ulong Guid { get; init; }
    public int TotalPoints { get; init; }
    public int EarnedCount { get; init; }
    /// <summary>
    /// Recent and All are separate lists; nothing here stops the same achievement from appearing in
    /// both.
    /// </summary>
    public IReadOnlyList<ArmoryAchievementDto> Recent { get; init; } = Array.Empty<ArmoryAchievementDto>();
    public IReadOnlyList<ArmoryAchievementDto> All { get; init; } = Array.Empty<ArmoryAchievementDto>();
    /// <summary>
    /// Category points are an int-to-int map that starts empty.
    /// </summary>
    public IReadOnlyDictionary<int, int> PointsByCategory { get; init; } = new Dictionary<int, int>();
}

public sealed class ArmoryReputationDto
{
    public int FactionId { get; init; }
    public string Name { get; init; } = string.Empty;
    public int Standing { get; init; }
    public string StandingName { get; init; } = string.Empty;
    public int Value { get; init; }
    public int Max { get; init; }
    public int Flags { get; init; }
    public bool AtWar { get; init; }
    public bool Visible { get; init; }
    public int ParentFactionId { get; init; }
}

public sealed class ArmoryCurrencyDto
{
    public int CurrencyId { get; init; }
    public string Name { get; init; } = string.Empty;
    public long Total { get; init; }
    public long ThisWeek { get; init; }
    public long ThisSeason { get; init; }
    public int Flags { get; init; }
}

public sealed class ArmoryArenaTeamDto
{
    public int TeamId { get; init; }
    public string Name { get; init; } = string.Empty;
    public int Type { get; init; }
    public ulong CaptainGuid { get; init; }
    public int Rating { get; init; }
    /// <summary>
    /// RatingIsDerived is a separate flag beside Rating; nothing in this class sets it.
    /// </summary>
    public bool RatingIsDerived { get; init; }
    public int SeasonGames { get; init; }
    public int SeasonWins { get; init; }
    public int WeekGames { get; init; }
    public int WeekWins { get; init; }
    public int Rank { get; init; }
    /// <summary>
    /// PersonalRating is nullable on the team, so it can be absent, but it is a plain int on
    /// ArmoryArenaMemberDto.
    /// </summary>
    public int? PersonalRating { get; init; }
}

public sealed class ArmoryArenaMemberDto
{
    public ulong Guid { get; init; }
    public string Name { get; init; } = string.Empty;
    public int PersonalRating { get; init; }
    public int WeekGames { get; init; }
    public int WeekWins { get; init; }
    public int SeasonGames { get; init; }
    public int SeasonWins { get; init; }
}

public sealed class ArmoryArtifactDto
{
    public ulong ItemGuid { get; init; }
    public int ItemEntry { get; init; }
    public string ItemName { get; init; } = string.Empty;
    public long Power { get; init; }
    public int AppearanceId { get; init; }
    public IReadOnlyList<int> TraitIds { get; init; } = Array.Empty<int>();
}

/// <summary>
/// The full PvP section repeats the kill, point and honor counters of ArmoryPvpBriefDto, and adds
/// arena teams and PvP talents.
/// </summary>
public sealed class ArmoryPvpDto
{
    public required string Expansion { get; init; }
    public required ulong Guid { get; init; }
    public int TotalKills { get; init; }
    public int TodayKills { get; init; }
    public int YesterdayKills { get; init; }
    public int? ArenaPoints { get; init; }
    public int? HonorPoints { get; init; }
    public int? TodayHonorPoints { get; init; }
    public int? YesterdayHonorPoints { get; init; }
    public int? HonorLevel { get; init; }
    public int? PrestigeLevel { get; init; }
    public long? HonorAtLevel { get; init; }
    public IReadOnlyList<ArmoryArenaTeamDto> ArenaTeams { get; init; } = Array.Empty<ArmoryArenaTeamDto>();
    public IReadOnlyList<ArmoryTalentDto> PvpTalents { get; init; } = Array.Empty<ArmoryTalentDto>();
}

public sealed class ArmoryEquipmentSetDto
{
    public ulong SetGuid { get; init; }
    public int Index { get; init; }
    public string Name { get; init; } = string.Empty;
    public string IconName { get; init; } = string.Empty;
    /// <summary>
    /// A null AssignedSpecIndex leaves the set without a spec, which is distinct from index zero.
    /// </summary>
    public int? AssignedSpecIndex { get; init; }
    public IReadOnlyList<int> ItemEntries { get; init; } = Array.Empty<int>();
}

public sealed class ArmoryRenderDto
{
    public required string Expansion { get; init; }
    public required ulong Guid { get; init; }
    public required string Name { get; init; }
    public int RaceId { get; init; }
    public string RaceToken { get; init; } = string.Empty;
    public int ClassId { get; init; }
    public string ClassToken { get; init; } = string.Empty;
    public int Gender { get; init; }
    public ArmoryAppearanceDto Appearance { get; init; } = new ArmoryAppearanceDto();
    /// <summary>
    /// Display ids and item entries are two separate lists; nothing here makes them the same length
    /// or pairs them by position.
    /// </summary>
    public IReadOnlyList<int> EquipmentDisplayIds { get; init; } = Array.Empty<int>();
    public IReadOnlyList<int> EquipmentEntries { get; init; } = Array.Empty<int>();
}

public sealed class ArmoryGuildMemberDto
{
    public ulong Guid { get; init; }
    public string Name { get; init; } = string.Empty;
    public int Rank { get; init; }
    public string RankName { get; init; } = string.Empty;
    public int Level { get; init; }
    public int ClassId { get; init; }
    public string Class { get; init; } = string.Empty;
    public string ClassColor { get; init; } = string.Empty;
    public int RaceId { get; init; }
    public string Race { get; init; } = string.Empty;
    public int Gender { get; init; }
    public bool Online { get; init; }
    public DateTimeOffset? LastSeen { get; init; }
    public string PublicNote { get; init; } = string.Empty;
    public string OfficerNote { get; init; } = string.Empty;
    public int AchievementPoints { get; init; }
}

public sealed class ArmoryGuildRankDto
{
    public int RankId { get; init; }
    public string Name { get; init; } = string.Empty;
    public long Rights { get; init; }
    public long BankMoneyPerDay { get; init; }
}

public sealed class ArmoryGuildEmblemDto
{
    public int EmblemStyle { get; init; }
    public int EmblemColor { get; init; }
    public int BorderStyle { get; init; }
    public int BorderColor { get; init; }
    public int BackgroundColor { get; init; }
}

public sealed class ArmoryGuildDto
{
    public required string Expansion { get; init; }
    public required string Realm { get; init; }
    public required int Id { get; init; }
    public required string Name { get; init; }
    public ulong LeaderGuid { get; init; }
    public string LeaderName { get; init; } = string.Empty;
    public string Motd { get; init; } = string.Empty;
    public string Info { get; init; } = string.Empty;
    /// <summary>
    /// Guild level and experience are nullable, so they can be left out rather than reported as
    /// zero.
    /// </summary>
    public int? Level { get; init; }
    public long? Experience { get; init; }
    /// <summary>
    /// Bank money defaults to a zero-copper amount, like the character's Money.
    /// </summary>
    public ArmoryMoneyDto BankMoney { get; init; } = ArmoryMoneyDto.FromCopper(0L);
    public ArmoryGuildEmblemDto Emblem { get; init; } = new ArmoryGuildEmblemDto();
    public string Faction { get; init; } = string.Empty;
    public int MemberCount { get; init; }
    public int OnlineCount { get; init; }
    /// <summary>
    /// AverageLevel is a double, so it can hold fractional averages.
    /// </summary>
    public double AverageLevel { get; init; }
    public int AchievementPoints { get; init; }
    public DateTimeOffset? CreatedAt { get; init; }
    public IReadOnlyList<ArmoryGuildRankDto> Ranks { get; init; } = Array.Empty<ArmoryGuildRankDto>();
    public IReadOnlyList<ArmoryGuildMemberDto> Members { get; init; } = Array.Empty<ArmoryGuildMemberDto>();
    /// <summary>
    /// Class counts are an int-to-int map that starts empty.
    /// </summary>
    public IReadOnlyDictionary<int, int> ClassBreakdown { get; init; } = new Dictionary<int, int>();
}

public sealed class ArmoryGuildBriefListDto
{
    public required string Expansion { get; init; }
    public required int Id { get; init; }
    public required string Name { get; init; }
    public string LeaderName { get; init; } = string.Empty;
    public int? Level { get; init; }
    public int MemberCount { get; init; }
    public ArmoryGuildEmblemDto Emblem { get; init; } = new ArmoryGuildEmblemDto();
    public DateTimeOffset? CreatedAt { get; init; }
}

/// <summary>Full armory profile: character card plus the optional sections.</summary>
public sealed class ArmoryProfileDto
{
    /// <summary>
    /// Capabilities and Character must always be set. Equipment, Talents, Achievements and Pvp stay
    /// null unless supplied, while the list sections below default to empty lists.
    /// </summary>
    public required ArmoryCapabilitiesDto Capabilities { get; init; }
    public required ArmoryCharacterDto Character { get; init; }
    public ArmoryEquipmentDto? Equipment { get; init; }
    public ArmoryTalentsDto? Talents { get; init; }
    public ArmoryAchievementsDto? Achievements { get; init; }
    public ArmoryPvpDto? Pvp { get; init; }
    public IReadOnlyList<ArmoryReputationDto> Reputations { get; init; } = Array.Empty<ArmoryReputationDto>();
    public IReadOnlyList<ArmorySkillDto> Skills { get; init; } = Array.Empty<ArmorySkillDto>();
    public IReadOnlyList<ArmoryCurrencyDto> Currencies { get; init; } = Array.Empty<ArmoryCurrencyDto>();
    public IReadOnlyList<ArmoryEquipmentSetDto> EquipmentSets { get; init; } = Array.Empty<ArmoryEquipmentSetDto>();
    public IReadOnlyList<ArmoryArtifactDto> Artifacts { get; init; } = Array.Empty<ArmoryArtifactDto>();
}
