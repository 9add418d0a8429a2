/*
 * Holds records read from client DBC data, namely item sets, races, spell icons and character
 * titles, plus a status report on one expansion's loaded DBC set. Each record type requires only
 * its Id. Its other members fall back to empty strings, zero or empty lists, so a partly filled
 * record still serializes without nulls.
 */
namespace EvdaNix.Api.Application.Dto.Dbc;

public sealed class ItemSetDto
{
    public required int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public int SpellId { get; init; }
    /// <summary>
    /// The three lists are separate arrays, and nothing here ties their lengths or order together.
    /// A consumer that pairs SetSpellIds with SetThresholds by index must check both counts.
    /// </summary>
    public IReadOnlyList<int> ItemIds { get; init; } = Array.Empty<int>();
    public IReadOnlyList<int> SetSpellIds { get; init; } = Array.Empty<int>();
    public IReadOnlyList<int> SetThresholds { get; init; } = Array.Empty<int>();
}

public sealed class ChrRaceDto
{
    public required int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public int FactionId { get; init; }
    public string FactionName { get; init; } = string.Empty;
    public string ClientPrefix { get; init; } = string.Empty;
    public int Flags { get; init; }
    public int TeamId { get; init; }
}

public sealed class SpellIconDto
{
    public required int Id { get; init; }
    public string TextureFilename { get; init; } = string.Empty;
    public string IconName { get; init; } = string.Empty;
}

public sealed class CharTitleDto
{
    public required int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string NameFemale { get; init; } = string.Empty;
    public int MaskId { get; init; }
}

public sealed class DbcProviderStatusDto
{
    public required string Expansion { get; init; }
    /// <summary>
    /// Required alongside Expansion. The counts below default to 0 when not set, so an unloaded set
    /// can report IsLoaded false with zero counts.
    /// </summary>
    public required bool IsLoaded { get; init; }
    public int FileCount { get; init; }
    public int ItemCount { get; init; }
    public int SpellCount { get; init; }
    public int MapCount { get; init; }
    public int AreaCount { get; init; }
    public int AchievementCount { get; init; }
    public int FactionCount { get; init; }
    public int TalentCount { get; init; }
    public int SpellIconCount { get; init; }
    public int CharTitleCount { get; init; }
    public IReadOnlyList<string> RequiredFiles { get; init; } = Array.Empty<string>();
}
