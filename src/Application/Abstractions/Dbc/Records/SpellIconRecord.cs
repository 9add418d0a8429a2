/*
 * Keeps a spell icon's full texture path and derives the bare icon name from it on each read.
 */
namespace EvdaNix.Api.Application.Abstractions.Dbc.Records;

/// <summary>
/// Typed projection of SpellIcon.dbc (engine columns: texturename).
/// Icon name = filename without directory (e.g. "Interface\Icons\Spell_Nature_Lightning" → "Spell_Nature_Lightning").
/// </summary>
public sealed class SpellIconRecord
{
    public int Id { get; init; }
    public string TextureFilename { get; init; } = string.Empty;

    /// <summary>Icon name without directory path.</summary>
    public string IconName
    {
        get
        {
            // Both null and empty paths yield an empty name, so callers never get null.
            if (string.IsNullOrEmpty(TextureFilename)) return string.Empty;
            var path = TextureFilename;
            // LastIndexOf gives -1 when no backslash exists, so adding one starts at 0 and returns
            // the whole string. For example, "Foo" stays "Foo". Forward slashes are not treated as
            // separators.
            var slash = path.LastIndexOf('\\') + 1;
            return path[slash..];
        }
    }
}
