/*
 * None is zero, so an unset GlyphStorage value reads as None.
 */
namespace EvdaNix.Api.Application.Constants;

/// <summary>
/// How an expansion's character_glyphs table is shaped.
/// </summary>
public enum GlyphStorage
{
    None = 0,
    RowPerSlot = 1,
    Columns = 2,
    RowPerGlyph = 3
}
