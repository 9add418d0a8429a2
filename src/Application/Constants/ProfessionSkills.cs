/*
 * The professions the shop can grant: each one's skill line and the spell that teaches it, found
 * by name or skill id, and the highest skill an expansion allows.
 */
namespace EvdaNix.Api.Application.Constants;

public sealed record ProfessionSkill(int SkillId, string Name, int LearnSpellId);

public static class ProfessionSkills
{
    private static readonly ProfessionSkill[] All =
    [
        new(171, "Alchemy", 2259), new(164, "Blacksmithing", 2018), new(333, "Enchanting", 7411),
        new(202, "Engineering", 4036), new(182, "Herbalism", 2366), new(773, "Inscription", 45357),
        new(755, "Jewelcrafting", 25229), new(165, "Leatherworking", 2108), new(186, "Mining", 2575),
        new(393, "Skinning", 8613), new(197, "Tailoring", 3908), new(185, "Cooking", 2550),
        new(129, "First Aid", 3273), new(356, "Fishing", 7620),
    ];

    /// <summary>A profession by its name (spaces ignored) or its skill id; null when unknown.</summary>
    public static ProfessionSkill? Resolve(string id)
    {
        var key = id.Replace(" ", string.Empty);
        return All.FirstOrDefault(p => p.Name.Replace(" ", string.Empty).Equals(key, StringComparison.OrdinalIgnoreCase)
            || p.SkillId.ToString(System.Globalization.CultureInfo.InvariantCulture) == key);
    }

    public static int SkillCap(ExpansionKind expansion) => expansion switch
    {
        ExpansionKind.TBC => 375,
        ExpansionKind.WOTLK => 450,
        ExpansionKind.CATA => 525,
        ExpansionKind.MOP => 600,
        _ => 800,
    };
}
