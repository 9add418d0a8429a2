using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>
/// Immutable snapshot of a <c>characters</c> row, decoded into the shape
/// the rest of the API consumes. Built by
/// <see cref="ICharacterRepository.GetByAccountAsync"/> from the Dapper
/// row plus a free function for the <c>at_login</c> bitmask.
///
/// Stays in the Application layer because every concrete database
/// provider produces this same shape and every consumer (mapper,
/// validator, service) reads it.
/// </summary>
public sealed class CharacterRecord
{
    public required ExpansionKind Expansion { get; init; }
    public required ulong Guid { get; init; }
    public required int AccountId { get; init; }
    public required string Name { get; init; }
    public int RaceId { get; init; }
    public int ClassId { get; init; }
    public int Gender { get; init; }
    public int Level { get; init; }
    public long Xp { get; init; }
    public long Money { get; init; }
    public int PlayerFlags { get; init; }
    public int MapId { get; init; }
    public int Zone { get; init; }
    public float PositionX { get; init; }
    public float PositionY { get; init; }
    public float PositionZ { get; init; }
    public float Orientation { get; init; }

    /// <summary>
    /// Whether the character is currently flagged online
    /// (Cmangos <c>characters.online</c>).
    /// </summary>
    public bool Online { get; init; }

    /// <summary>
    /// Cumulative wall-clock seconds the character has been played
    /// (Cmangos <c>characters.totaltime</c>).
    /// </summary>
    public int TotalTimeSeconds { get; init; }

    /// <summary>
    /// Wall-clock seconds played at the current level
    /// (Cmangos <c>characters.leveltime</c>).
    /// </summary>
    public int LevelTimeSeconds { get; init; }

    /// <summary>
    /// Persisted timestamp of the most recent logout
    /// (Cmangos <c>characters.logout_time</c>).
    /// </summary>
    public DateTimeOffset? LogoutTime { get; init; }

    /// <summary>
    /// Whether the character was resting at the most recent logout
    /// (Cmangos <c>characters.is_logout_resting</c>).
    /// </summary>
    public bool IsRestingOnLogout { get; init; }

    /// <summary>
    /// Saved rest XP bonus (Cmangos <c>characters.rest_bonus</c>).
    /// </summary>
    public float RestBonus { get; init; }

    /// <summary>
    /// Cumulative PvP kill count
    /// (Cmangos <c>characters.totalKills</c>).
    /// </summary>
    public int TotalKills { get; init; }

    /// <summary>
    /// Today's PvP kill count
    /// (Cmangos <c>characters.todayKills</c>).
    /// </summary>
    public int TodayKills { get; init; }

    /// <summary>
    /// Yesterday's PvP kill count
    /// (Cmangos <c>characters.yesterdayKills</c>).
    /// </summary>
    public int YesterdayKills { get; init; }

    /// <summary>
    /// Chosen character title id (Cmangos <c>characters.chosenTitle</c>).
    /// </summary>
    public int ChosenTitle { get; init; }

    /// <summary>
    /// Watched faction id (Cmangos <c>characters.watchedFaction</c>).
    /// </summary>
    public int WatchedFaction { get; init; }

    /// <summary>
    /// Drunkenness level
    /// (Cmangos <c>characters.drunk</c>).
    /// 0 sober, 100 fully drunk.
    /// </summary>
    public int Drunk { get; init; }

    /// <summary>
    /// Persisted current-health value
    /// (Cmangos <c>characters.health</c>).
    /// </summary>
    public int Health { get; init; }

    /// <summary>
    /// Granted levels the character can still redeem
    /// (Cmangos <c>characters.grantableLevels</c>).
    /// </summary>
    public int GrantableLevels { get; init; }

    /// <summary>
    /// Raw <c>characters.power1</c>…<c>characters.power7</c> slots in
    /// ascending column order, used to hydrate each UnitField power
    /// array subfield (Mana, Rage, Focus, Energy, Happiness, Rune,
    /// RunicPower). The mapper / snapshot builder maps slot i to the
    /// matching PowerType via the UnitPowerType enum order.
    /// </summary>
    public IReadOnlyList<int> Powers { get; init; } = [];

    /// <summary>
    /// Character's guild membership id (Cmangos
    /// <c>characters.guild</c>); 0 means no guild.
    /// </summary>
    public int GuildId { get; init; }

    /// <summary>
    /// Raw <c>characters.at_login</c> bitmask. The bridge composes its
    /// own high-bit flags (deleted-transient, etc.) on top of this.
    /// </summary>
    public int AtLoginFlags { get; init; }

    /// <summary>
    /// Account that requested the soft-delete, or 0 when the
    /// character is not deleted.
    /// </summary>
    public int DeletedByAccountId { get; init; }

    /// <summary>
    /// UTC timestamp of the soft-delete. Null when the character is
    /// active.
    /// </summary>
    public DateTimeOffset? DeleteDate { get; init; }

    /// <summary>Computed: row has been soft-deleted.</summary>
    public bool IsDeleted => DeleteDate is not null;

    /// <summary>
    /// Cmangos <c>characters.activeTalentGroup</c>: the index (0 or 1)
    /// of the spec slot that is currently applied.
    /// </summary>
    public int ActiveSpec { get; init; }

    /// <summary>
    /// Cmangos <c>characters.specCount</c>: how many talent-spec slots
    /// the character has paid for. 1 = single-spec, 2 = dual-spec.
    /// </summary>
    public int SpecCount { get; init; }

    /// <summary>Cmangos <c>characters.specialization</c>: primary spec</summary>
    public int Specialization { get; init; }

    /// <summary>Cmangos <c>characters.loot_specialization</c>: loot spec</summary>
    public int LootSpecialization { get; init; }

    /// <summary>Cmangos <c>characters.talent_tree</c></summary>
    public int TalentTree { get; init; }

    /// <summary>Cmangos <c>characters.arena_points</c>: arena currency</summary>
    public int ArenaPoints { get; init; }

    /// <summary>Cmangos <c>characters.totalHonorPoints</c> (all-time honor)</summary>
    public int TotalHonorPoints { get; init; }

    /// <summary>Cmangos <c>characters.todayHonorPoints</c> (honor earned today)</summary>
    public int TodayHonorPoints { get; init; }

    /// <summary>Cmangos <c>characters.yesterdayHonorPoints</c> (honor earned yesterday)</summary>
    public int YesterdayHonorPoints { get; init; }

    /// <summary>Cmangos <c>characters.honor_rank_points</c></summary>
    public int HonorRankPoints { get; init; }

    /// <summary>Cmangos <c>characters.honor_standing</c></summary>
    public int HonorStanding { get; init; }

    /// <summary>Cmangos <c>characters.kill_points</c></summary>
    public int KillPoints { get; init; }

    /// <summary>
    /// Cmangos <c>characters.cachedAchievementPoints</c>: cached sum
    /// of raw achievement points earned by the character.
    /// </summary>
    public int CachedAchievementPoints { get; init; }

    /// <summary>
    /// Timestamp of the account's last successful login
    /// (sourced from <c>account.last_login</c>); null until first
    /// login completes.
    /// </summary>
    public DateTimeOffset? LastLogin { get; init; }

    /// <summary>
    /// UTC creation timestamp of the character.
    /// </summary>
    public DateTimeOffset? CreatedTime { get; init; }

    /// <summary>
    /// Immutable character appearance (the five visual bytes from
    /// <c>player_bytes</c>/<c>player_bytes2</c> plus Tattoo/Horn/Blindfold).
    /// Tattoo/Horn/Blindfold are not stored on the WotLK line, so
    /// there those three always read 0.
    /// </summary>
    public CharacterAppearance Appearance { get; init; } = CharacterAppearance.Empty;

    /// <summary>Name read off a deleted row.</summary>
    public string DeletedName { get; init; } = string.Empty;

    /// <summary>
    /// Character slot (0-based).
    /// </summary>
    public int Slot { get; init; }
}
