/*
 * Declares the read side of character, guild and arena data. Almost every call takes an
 * ExpansionKind first, which picks the characters database to query, followed by a character GUID
 * or a guild or team id within it. When only a GUID or name is known, LocateAsync or
 * LocateByNameAsync can supply the realm and expansion the other calls need. Single-row lookups
 * return null on no match, list calls return read-only collections, and search and ladder calls
 * take a PageRequest and return a PagedResult.
 */
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>Sortable columns exposed on the character search endpoint.</summary>
public enum CharacterSortOrder
{
    /// <summary>
    /// LevelDesc is the first member, so default(CharacterSortOrder) is LevelDesc. Inserting or
    /// reordering members shifts both the default and the underlying integers.
    /// </summary>
    LevelDesc,
    NameAsc,
    KillsDesc,
    PlayTimeDesc,
    MoneyDesc,
    HonorDesc,
    ArenaPointsDesc,
    AchievementPointsDesc
}

/// <summary>
/// Expansion-scoped calls hit one characters database. LocateAsync, LocateByNameAsync and
/// CountByAccountAllExpansionsAsync instead scan across every realm.
/// </summary>
public interface ICharacterRepository
{
    /// <summary>
    /// Returns null when no character with this unsigned 64-bit GUID exists in the chosen
    /// expansion.
    /// </summary>
    Task<CharacterRecord?> GetByGuidAsync(ExpansionKind expansion, ulong guid, CancellationToken ct = default);
    /// <summary>
    /// Searches one expansion only, so a character on another expansion is not found here, unlike
    /// with LocateByNameAsync.
    /// </summary>
    Task<CharacterRecord?> FindByNameAsync(ExpansionKind expansion, string name, CancellationToken ct = default);
    /// <summary>
    /// The return type is not nullable, so callers can iterate the result directly even when the
    /// account has no characters there.
    /// </summary>
    Task<IReadOnlyList<CharacterRecord>> GetByAccountAsync(ExpansionKind expansion, int accountId, CancellationToken ct = default);
    /// <summary>
    /// Counts within one expansion only. For a per-realm breakdown across expansions, use
    /// CountByAccountAllExpansionsAsync.
    /// </summary>
    Task<int> CountByAccountAsync(ExpansionKind expansion, int accountId, CancellationToken ct = default);
    /// <summary>
    /// Returns only the owning account id, or null for an unknown GUID. This fits ownership checks
    /// that need no full character record.
    /// </summary>
    Task<int?> GetOwnerAccountIdAsync(ExpansionKind expansion, ulong guid, CancellationToken ct = default);

    /// <summary>Search characters in a single expansion's <c>characters</c> table.</summary>
    Task<PagedResult<CharacterRecord>> SearchAsync(
        ExpansionKind expansion,
        CharacterSearchFilter filter,
        PageRequest page,
        CancellationToken ct = default);

    /// <summary>
    /// Combined achievement-points leaderboard for an expansion. Backed by a cached
    /// <c>character_achievement_points</c> snapshot table that's recomputed on a background
    /// interval — see <c>AchievementLeaderboardService</c>.
    /// </summary>
    Task<PagedResult<CharacterAchievementLeader>> GetAchievementLeadersAsync(
        ExpansionKind expansion,
        PageRequest page,
        CancellationToken ct = default);

    /// <summary>
    /// Locates the hosting realm and expansion for a character by GUID. Scans every realm's
    /// characters DB until a match is found — O(realms) worst-case. Returns null when the
    /// character does not exist.
    /// </summary>
    Task<CharacterLocation?> LocateAsync(ulong guid, CancellationToken ct = default);

    /// <summary>
    /// Locates the hosting realm and expansion for a character by case-insensitive name.
    /// Scans every realm's characters DB until a match is found — O(realms) worst-case.
    /// Returns null when the character does not exist.
    /// </summary>
    Task<CharacterLocation?> LocateByNameAsync(string name, CancellationToken ct = default);

    /// <summary>
    /// Returns character counts grouped by (realm, expansion) for an account. Unlike
    /// <see cref="CountByAccountAsync"/> which is scoped to a single expansion database, this
    /// method discovers every realm hosting a characters database via <c>mysql_dbname_ex</c> and
    /// unions the per-database <c>COUNT(*)</c> results into one array.
    /// </summary>
    Task<IReadOnlyList<AccountCharacterCount>> CountByAccountAllExpansionsAsync(int accountId, CancellationToken ct = default);

    /// <summary>
    /// Equipped slots for one character. Their item entries can be compared with the output of
    /// ResolveItemEntriesAsync to tell which saved set is worn.
    /// </summary>
    Task<IReadOnlyList<CharacterEquipmentSlot>> GetEquipmentAsync(
        ExpansionKind expansion,
        ulong guid,
        CancellationToken ct = default);

    /// <summary>
    /// spec is optional. Null leaves the choice of talent group to the implementation, and a value
    /// asks for that group; the returned set itself is never null.
    /// </summary>
    Task<CharacterTalentSet> GetTalentsAsync(
        ExpansionKind expansion,
        ulong guid,
        int? spec = null,
        CancellationToken ct = default);

    /// <summary>
    /// Nullable result, so callers must handle a character for which no stats come back.
    /// </summary>
    Task<CharacterStatsRecord?> GetStatsAsync(
        ExpansionKind expansion,
        ulong guid,
        CancellationToken ct = default);

    /// <summary>
    /// Returns earned achievements. Entries still in progress come from
    /// GetAchievementProgressAsync, so both calls are needed for a complete view.
    /// </summary>
    Task<IReadOnlyList<CharacterAchievementEntry>> GetAchievementsAsync(
        ExpansionKind expansion,
        ulong guid,
        CancellationToken ct = default);

    Task<IReadOnlyList<CharacterAchievementProgressEntry>> GetAchievementProgressAsync(
        ExpansionKind expansion,
        ulong guid,
        CancellationToken ct = default);

    /// <summary>
    /// Skills, reputations, spells and currencies each load through their own call, so a caller can
    /// fetch only the parts it needs.
    /// </summary>
    Task<IReadOnlyList<CharacterSkillEntry>> GetSkillsAsync(
        ExpansionKind expansion,
        ulong guid,
        CancellationToken ct = default);

    /// <summary>
    /// Reputation entries for one character in the given expansion, returned as a read-only list.
    /// </summary>
    Task<IReadOnlyList<CharacterReputationEntry>> GetReputationsAsync(
        ExpansionKind expansion,
        ulong guid,
        CancellationToken ct = default);

    /// <summary>
    /// Known spells for one character in the given expansion, returned as a read-only list.
    /// </summary>
    Task<IReadOnlyList<CharacterSpellEntry>> GetSpellsAsync(
        ExpansionKind expansion,
        ulong guid,
        CancellationToken ct = default);

    /// <summary>
    /// Currency entries for one character in the given expansion, returned as a read-only list.
    /// </summary>
    Task<IReadOnlyList<CharacterCurrencyEntry>> GetCurrenciesAsync(
        ExpansionKind expansion,
        ulong guid,
        CancellationToken ct = default);

    /// <summary>
    /// Takes the same optional spec as GetTalentsAsync, so glyphs and talents can be read for the
    /// same talent group.
    /// </summary>
    Task<IReadOnlyList<CharacterGlyphEntry>> GetGlyphsAsync(
        ExpansionKind expansion,
        ulong guid,
        int? spec = null,
        CancellationToken ct = default);

    /// <summary>
    /// Returns every saved gear set for a character. Items are referenced by GUID because
    /// <c>character_equipmentsets</c> stores item GUIDs (not entries) — see
    /// <see cref="CharacterEquipmentSet.Items"/>.
    /// </summary>
    Task<IReadOnlyList<CharacterEquipmentSet>> GetEquipmentSetsAsync(
        ExpansionKind expansion,
        ulong guid,
        CancellationToken ct = default);

    /// <summary>
    /// Maps a list of item GUIDs to their item templates (entry IDs). Used to translate gear-set
    /// membership from the GUID domain to the entry domain so equipped sets can be cross-referenced
    /// against equipped slots.
    /// </summary>
    Task<IReadOnlyDictionary<ulong, int>> ResolveItemEntriesAsync(
        ExpansionKind expansion,
        IReadOnlyCollection<ulong> itemGuids,
        CancellationToken ct = default);

    /// <summary>
    /// Nullable result: callers must handle a character for which no honor record comes back.
    /// </summary>
    Task<CharacterHonorRecord?> GetHonorAsync(ExpansionKind expansion, ulong guid, CancellationToken ct = default);

    /// <summary>Legion-only. Returns an empty list on other expansions.</summary>
    Task<IReadOnlyList<CharacterArtifactRecord>> GetArtifactsAsync(ExpansionKind expansion, ulong guid, CancellationToken ct = default);

    /// <summary>Legion-only. PvP talents, spec-agnostic. Empty on other expansions.</summary>
    Task<IReadOnlyList<CharacterTalentEntry>> GetPvpTalentsAsync(ExpansionKind expansion, ulong guid, CancellationToken ct = default);

    /// <summary>
    /// Guild ids are int while character GUIDs are ulong. Returns null when the guild id is unknown
    /// in that expansion.
    /// </summary>
    Task<GuildRecord?> GetGuildAsync(ExpansionKind expansion, int guildId, CancellationToken ct = default);

    /// <summary>Case-insensitive name lookup across the requested expansion's <c>guild</c> table.</summary>
    Task<GuildRecord?> FindGuildByNameAsync(ExpansionKind expansion, string name, CancellationToken ct = default);

    /// <summary>
    /// Member list for one guild id. To turn many guild ids into names at once, use
    /// GetGuildNamesAsync.
    /// </summary>
    Task<IReadOnlyList<GuildMemberRecord>> GetGuildMembersAsync(ExpansionKind expansion, int guildId, CancellationToken ct = default);

    /// <summary>Returns the full rank hierarchy defined for a guild, ordered by <c>rid</c> ascending.</summary>
    Task<IReadOnlyList<GuildRankRecord>> GetGuildRanksAsync(ExpansionKind expansion, int guildId, CancellationToken ct = default);

    /// <summary>Case-insensitive guild name search with paging.</summary>
    Task<PagedResult<GuildRecord>> SearchGuildsAsync(ExpansionKind expansion, string name, PageRequest page, CancellationToken ct = default);

    /// <summary>Bulk-resolve guild IDs → names. Used by guild-list and character-guild endpoints to avoid N+1.</summary>
    Task<IReadOnlyDictionary<int, string>> GetGuildNamesAsync(
        ExpansionKind expansion,
        IReadOnlyCollection<int> guildIds,
        CancellationToken ct = default);

    /// <summary>Returns the guild membership row for a character, or null when unguilded.</summary>
    Task<GuildMembershipRecord?> GetGuildMembershipAsync(ExpansionKind expansion, ulong guid, CancellationToken ct = default);

    /// <summary>Returns every arena team a character belongs to, across all bracket types.</summary>
    Task<IReadOnlyList<ArenaTeamRecord>> GetArenaTeamsForCharacterAsync(ExpansionKind expansion, ulong guid, CancellationToken ct = default);

    /// <summary>
    /// Roster of one arena team by int team id. GetArenaTeamsForCharacterAsync supplies the team
    /// ids that belong to a character.
    /// </summary>
    Task<IReadOnlyList<ArenaTeamMemberRecord>> GetArenaTeamMembersAsync(ExpansionKind expansion, int teamId, CancellationToken ct = default);

    /// <summary>Paged ladder for a single bracket type, sorted by Rating desc.</summary>
    Task<PagedResult<ArenaTeamRecord>> GetArenaLadderAsync(ExpansionKind expansion, int teamType, PageRequest page, CancellationToken ct = default);

}
