/*
 * Carries one gem-properties row as init-only integers: the enchantment it points to, count and
 * level limits, and a color value kept as raw mask bits.
 */
namespace EvdaNix.Api.Application.Abstractions.Dbc.Records;

/// <summary>
/// Typed projection of GemProperties.dbc (engine columns: spellitemenchantement, maxcount, minlevel, color).
/// </summary>
public sealed class GemPropertiesRecord
{
    public int Id { get; init; }
    public int SpellItemEnchantment { get; init; }
    public int MaxCount { get; init; }
    public int MinLevel { get; init; }
    public int ColorMask { get; init; }
}
