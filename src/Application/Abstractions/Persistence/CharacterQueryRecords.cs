using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>One row of the equipped-artifact join.</summary>
public sealed record CharacterArtifactRecord(
    ulong ItemGuid,
    long Power,
    int AppearanceId,
    string Powers);

/// <summary>
/// One character as it lives in an expansion's <c>characters</c> table.
/// <see cref="Expansion"/> tags which realm the row came from.
/// </summary>
public sealed record CharacterLocation(
    ExpansionKind Expansion,
    ulong Guid,
    string Name,
    int AccountId);

/// <summary>Per-realm count of the characters an account owns.</summary>
public sealed record AccountCharacterCount(
    ExpansionKind Expansion,
    int Count);

/// <summary>
/// One character from the achievement-points leaderboard.
/// </summary>
public sealed record CharacterAchievementLeader(
    ulong Guid,
    string Name,
    int RaceId,
    int ClassId,
    int Gender,
    int Level,
    int GuildId,
    bool Online,
    int Achievements);

/// <summary>
/// Optional filters for <c>GetCharacterPageAsync</c>. Every property
/// defaults to "no constraint".
/// </summary>
public sealed class CharacterSearchFilter
{
    /// <summary>
    /// Name filter.
    /// </summary>
    public string? Name { get; init; }
    public int? RaceId { get; init; }
    public int? ClassId { get; init; }

    /// <summary>0 = male, 1 = female (gender is stored as an enum ordinal).</summary>
    public int? Gender { get; init; }

    public int? MinLevel { get; init; }
    public int? MaxLevel { get; init; }
    public int? GuildId { get; init; }

    /// <summary>
    /// Restricts to any of the listed races.
    /// </summary>
    public IReadOnlyCollection<int>? RaceIds { get; init; }

    /// <summary>When true, restricts to currently-online characters.</summary>
    public bool OnlineOnly { get; init; }

    /// <summary>When false (default), excludes deleted characters.</summary>
    public bool IncludeDeleted { get; init; }

    /// <summary>Sort order for the page.</summary>
    public CharacterSortOrder Sort { get; init; }
}

/// <summary>
/// One stat slot of an item.
/// </summary>
public sealed record ItemStatEntry(
    int Type,
    int Value);

public sealed record ItemSpellEntry(
    int SpellId,
    int Trigger,
    int Charges,
    int Cooldown,
    int Category,
    int CategoryCooldown);
