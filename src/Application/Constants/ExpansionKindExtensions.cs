/*
 * The URL slugs of the expansions: tbc, wotlk, cata, mop and legion, read in any case.
 */
namespace EvdaNix.Api.Application.Constants;

public static class ExpansionKindExtensions
{
    /// <summary>
    /// The five listed kinds get fixed slugs, and any other value falls back to its enum name in
    /// lower case.
    /// </summary>
    public static string ToUrlSlug(this ExpansionKind kind) => kind switch
    {
        ExpansionKind.TBC => "tbc",
        ExpansionKind.WOTLK => "wotlk",
        ExpansionKind.CATA => "cata",
        ExpansionKind.MOP => "mop",
        ExpansionKind.LEGION => "legion",
        _ => kind.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Only kinds in ExpansionSchema.Ordered can match. Input is trimmed and compared ignoring
    /// case, so " WotLK " gives WOTLK, while null or an unknown slug returns false with kind left
    /// at the enum's default.
    /// </summary>
    public static bool TryParseSlug(string? slug, out ExpansionKind kind)
    {
        kind = default;
        foreach (var candidate in ExpansionSchema.Ordered)
        {
            if (string.Equals(candidate.ToUrlSlug(), slug?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                kind = candidate;
                return true;
            }
        }

        return false;
    }
}
