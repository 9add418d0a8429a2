/*
 * Holds one item enchantment row (also what a socketed gem adds) as init-only values; the name
 * defaults to an empty string.
 */
namespace EvdaNix.Api.Application.Abstractions.Dbc.Records;

/// <summary>Typed projection of SpellItemEnchantment.dbc.</summary>
public sealed class ItemEnchantmentRecord
{
    public int Id { get; init; }
    public int Charges { get; init; }
    public int EffectType { get; init; }
    public int EffectSpellId { get; init; }
    public int EffectAmount { get; init; }
    public string Name { get; init; } = string.Empty;
}
