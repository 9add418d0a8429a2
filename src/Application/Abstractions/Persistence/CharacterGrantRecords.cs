/*
 * Positional records for a character's reputation, spell, currency and glyph rows, which compare
 * by value and have init-only properties.
 */
namespace EvdaNix.Api.Application.Abstractions.Persistence;

public sealed record CharacterReputationEntry(int FactionId, int Standing, int Flags);

public sealed record CharacterSpellEntry(int SpellId, bool Active, bool Disabled);

public sealed record CharacterCurrencyEntry(
    int CurrencyId,
    long TotalCount,
    long WeekCount,
    long SeasonCount,
    int Flags);

public sealed record CharacterGlyphEntry(int Spec, int Slot, int GlyphId);
