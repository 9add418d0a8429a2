/*
 * One expansion's game client data, loaded once: whether it loaded, the files it needs, and
 * lookups by id that give null (or an empty icon name) for an id the files do not hold.
 */
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Application.Abstractions.Dbc;

public interface IDbcProvider
{
    ExpansionKind Expansion { get; }

    /// <summary>False when a required file was missing and DbcOptions.FailFastOnMissing is set.</summary>
    bool IsLoaded { get; }

    /// <summary>The file names of the schemas marked Required.</summary>
    IReadOnlyList<string> RequiredFiles { get; }

    /// <summary>Every talent by talent id.</summary>
    IReadOnlyDictionary<int, TalentRecord> AllTalents { get; }

    ItemRecord? GetItem(int entry);
    SpellRecord? GetSpell(int id);
    MapRecord? GetMap(int id);
    AreaRecord? GetArea(int id);
    AchievementRecord? GetAchievement(int id);
    FactionRecord? GetFaction(int id);
    ItemEnchantmentRecord? GetItemEnchantment(int id);
    ItemSetRecord? GetItemSet(int id);
    ItemDisplayInfoRecord? GetItemDisplay(int id);
    TalentRecord? GetTalent(int id);

    /// <summary>The title whose mask id (the character's chosen title) is given.</summary>
    CharTitleRecord? GetCharTitleByMask(int maskId);

    /// <summary>The bare icon name of a spell's icon, or empty when the spell or icon is unknown.</summary>
    string ResolveSpellIconName(int spellId);
}
