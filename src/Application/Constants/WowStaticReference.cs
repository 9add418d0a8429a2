/*
 * Static lookup tables for World of Warcraft reference data: classes, races, specializations,
 * equipment slots, item qualities and colors, inventory types, item classes, socket colors, power
 * types and spell schools, each keyed by an integer ID. The tables are read-only dictionaries
 * built once when the class is first used, and nothing changes them afterwards. Small accessor
 * methods wrap single dictionary lookups and return a fixed fallback for unknown IDs instead of
 * throwing. The final methods filter the class, race and specialization tables with deferred LINQ
 * queries, comparing expansion gates as plain integers.
 */
namespace EvdaNix.Api.Application.Constants;

/// <summary>
/// Static reference data shared by all game data families: common enumerations (classes, races, specs,
/// slots, qualities, item classes), keyed by the canonical Blizzard IDs. Classes and races carry the first
/// ExpansionKind in which they are available.
/// </summary>
public static class WowStaticReference
{
    /// <summary>
    /// MinExpansion holds the integer value of an ExpansionKind rather than the enum itself, so
    /// ClassesFor compares numbers. PowerType is an integer code of the kind listed in PowerTypes,
    /// and PowerName is stored separately as display text. ColorHex uses the "#RRGGBB" form.
    /// </summary>
    public sealed record ClassInfo(int Id, string Name, string Token, string ColorHex, int PowerType, string PowerName, int MinExpansion);
    /// <summary>
    /// TeamId follows the encoding in the Races summary (0 Horde, 1 Alliance, 2 Neutral), and
    /// Faction repeats it as text. Name and Token are not unique: the three Pandaren entries (24,
    /// 25, 26) share both and differ only in team.
    /// </summary>
    public sealed record RaceInfo(int Id, string Name, string Token, int TeamId, string Faction, int MinExpansion);
    /// <summary>
    /// ClassId points at a key in Classes. Role is one of the upper-case strings used below
    /// ("DAMAGER", "TANK", "HEALER"). Icon is a bare icon name string with no path or extension.
    /// </summary>
    public sealed record SpecInfo(int Id, int ClassId, string Name, string Role, string Icon);

    /// <summary>Index of the last character equipment slot.</summary>
    public const int LastEquippedSlot = 18;

    /// <summary>
    /// Each key equals the Id inside its record. The lookup helpers read by key, while ClassesFor
    /// sorts by the record Id, so adding an entry with a mismatched key would make the two views
    /// disagree.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, ClassInfo> Classes = new Dictionary<int, ClassInfo>
    {
        [1]  = new(1,  "Warrior",       "WARRIOR",      "#C79C6E", 1, "Rage",          (int)ExpansionKind.Era),
        [2]  = new(2,  "Paladin",       "PALADIN",      "#F58CBA", 0, "Mana",          (int)ExpansionKind.Era),
        [3]  = new(3,  "Hunter",        "HUNTER",       "#ABD473", 2, "Focus",         (int)ExpansionKind.Era),
        [4]  = new(4,  "Rogue",         "ROGUE",        "#FFF569", 3, "Energy",        (int)ExpansionKind.Era),
        [5]  = new(5,  "Priest",        "PRIEST",       "#FFFFFF", 0, "Mana",          (int)ExpansionKind.Era),
        [6]  = new(6,  "Death Knight",  "DEATHKNIGHT",  "#C41F3B", 6, "Runic Power",   (int)ExpansionKind.WotLK),
        [7]  = new(7,  "Shaman",        "SHAMAN",       "#0070DE", 0, "Mana",          (int)ExpansionKind.Era),
        [8]  = new(8,  "Mage",          "MAGE",         "#69CCF0", 0, "Mana",          (int)ExpansionKind.Era),
        [9]  = new(9,  "Warlock",       "WARLOCK",      "#9482C9", 0, "Mana",          (int)ExpansionKind.Era),
        [10] = new(10, "Monk",          "MONK",         "#00FF96", 3, "Energy",        (int)ExpansionKind.MoP),
        [11] = new(11, "Druid",         "DRUID",        "#FF7D0A", 0, "Mana",          (int)ExpansionKind.Era),
        [12] = new(12, "Demon Hunter",  "DEMONHUNTER",  "#A330C9", 17, "Fury",          (int)ExpansionKind.Legion),
    };

    /// <summary>Race IDs with their team (0 = Horde, 1 = Alliance, 2 = Neutral) and faction.</summary>
    public static readonly IReadOnlyDictionary<int, RaceInfo> Races = new Dictionary<int, RaceInfo>
    {
        [1]  = new(1,  "Human",       "Human",       1, "Alliance", (int)ExpansionKind.Era),
        [2]  = new(2,  "Orc",         "Orc",         0, "Horde",    (int)ExpansionKind.Era),
        [3]  = new(3,  "Dwarf",       "Dwarf",       1, "Alliance", (int)ExpansionKind.Era),
        [4]  = new(4,  "Night Elf",   "NightElf",    1, "Alliance", (int)ExpansionKind.Era),
        [5]  = new(5,  "Undead",      "Scourge",     0, "Horde",    (int)ExpansionKind.Era),
        [6]  = new(6,  "Tauren",      "Tauren",      0, "Horde",    (int)ExpansionKind.Era),
        [7]  = new(7,  "Gnome",       "Gnome",       1, "Alliance", (int)ExpansionKind.Era),
        [8]  = new(8,  "Troll",       "Troll",       0, "Horde",    (int)ExpansionKind.Era),
        [9]  = new(9,  "Goblin",      "Goblin",      0, "Horde",    (int)ExpansionKind.Cataclysm),
        [10] = new(10, "Blood Elf",   "BloodElf",    0, "Horde",    (int)ExpansionKind.TBC),
        [11] = new(11, "Draenei",     "Draenei",     1, "Alliance", (int)ExpansionKind.TBC),
        [22] = new(22, "Worgen",      "Worgen",      1, "Alliance", (int)ExpansionKind.Cataclysm),
        [24] = new(24, "Pandaren",    "Pandaren",    2, "Neutral",  (int)ExpansionKind.MoP),
        [25] = new(25, "Pandaren",    "Pandaren",    1, "Alliance", (int)ExpansionKind.MoP),
        [26] = new(26, "Pandaren",    "Pandaren",    0, "Horde",    (int)ExpansionKind.MoP),
        [27] = new(27, "Nightborne",  "Nightborne",  0, "Horde",    (int)ExpansionKind.Legion),
        [28] = new(28, "Highmountain Tauren", "HighmountainTauren", 0, "Horde", (int)ExpansionKind.Legion),
        [29] = new(29, "Void Elf",    "VoidElf",     1, "Alliance", (int)ExpansionKind.Legion),
        [30] = new(30, "Lightforged Draenei", "LightforgedDraenei", 1, "Alliance", (int)ExpansionKind.Legion),
        [34] = new(34, "Dark Iron Dwarf",     "DarkIronDwarf", 1, "Alliance", (int)ExpansionKind.Legion),
        [36] = new(36, "Mag'har Orc", "MagharOrc",    0, "Horde",    (int)ExpansionKind.Legion),
    };

    /// <summary>
    /// A race ID not in the table yields 2, the Neutral team. For example, TeamId(25) returns 1 and
    /// TeamId(99) returns 2.
    /// </summary>
    public static int TeamId(int raceId) => Races.TryGetValue(raceId, out var r) ? r.TeamId : 2;
    /// <summary>
    /// The unknown-race fallback "Neutral" matches the fallback team 2 in TeamId. It is also the
    /// faction stored for race 24, so an unknown race cannot be told apart from that entry by this
    /// method alone.
    /// </summary>
    public static string FactionName(int raceId) => Races.TryGetValue(raceId, out var r) ? r.Faction : "Neutral";

    /// <summary>Specialization IDs. Hunter (253-255), Paladin (65-70), Warrior (71-73), Rogue (259-261),
    /// Shaman (262-264), Mage (62-64), Warlock (265-267), Monk (268-270), Druid (102-105),
    /// Death Knight (250-252), Priest (256-258), Demon Hunter (577, 581).</summary>
    public static readonly IReadOnlyDictionary<int, SpecInfo> Specializations = new Dictionary<int, SpecInfo>
    {
        // Warrior
        [71]  = new(71, 1, "Arms", "DAMAGER", "ability_warrior_savageblow"),
        [72]  = new(72, 1, "Fury", "DAMAGER", "ability_warrior_innerrage"),
        [73]  = new(73, 1, "Protection", "TANK", "ability_warrior_defensivestance"),
        // Paladin
        [65]  = new(65, 2, "Holy", "HEALER", "spell_holy_holybolt"),
        [66]  = new(66, 2, "Protection", "TANK", "ability_paladin_shieldofthetemplar"),
        [70]  = new(70, 2, "Retribution", "DAMAGER", "spell_holy_auraoflight"),
        // Hunter
        [253] = new(253, 3, "Beast Mastery", "DAMAGER", "ability_hunter_bestialdiscipline"),
        [254] = new(254, 3, "Marksmanship", "DAMAGER", "ability_hunter_focusedaim"),
        [255] = new(255, 3, "Survival", "DAMAGER", "ability_hunter_camouflage"),
        // Rogue
        [259] = new(259, 4, "Assassination", "DAMAGER", "ability_rogue_deadlybrew"),
        [260] = new(260, 4, "Outlaw", "DAMAGER", "inv_sword_30"),
        [261] = new(261, 4, "Subtlety", "DAMAGER", "ability_stealth"),
        // Priest
        [256] = new(256, 5, "Discipline", "HEALER", "spell_holy_powerwordshield"),
        [257] = new(257, 5, "Holy", "HEALER", "spell_holy_guardianspirit"),
        [258] = new(258, 5, "Shadow", "DAMAGER", "spell_shadow_shadowwordpain"),
        // Death Knight
        [250] = new(250, 6, "Blood", "TANK", "spell_deathknight_bloodpresence"),
        [251] = new(251, 6, "Frost", "DAMAGER", "spell_deathknight_frostpresence"),
        [252] = new(252, 6, "Unholy", "DAMAGER", "spell_deathknight_unholypresence"),
        // Shaman
        [262] = new(262, 7, "Elemental", "DAMAGER", "spell_nature_lightning"),
        [263] = new(263, 7, "Enhancement", "DAMAGER", "spell_shaman_improvedstormstrike"),
        [264] = new(264, 7, "Restoration", "HEALER", "spell_nature_magicimmunity"),
        // Mage
        [62]  = new(62, 8, "Arcane", "DAMAGER", "spell_holy_magicalsentry"),
        [63]  = new(63, 8, "Fire", "DAMAGER", "spell_fire_firebolt02"),
        [64]  = new(64, 8, "Frost", "DAMAGER", "spell_frost_frostbolt02"),
        // Warlock
        [265] = new(265, 9, "Affliction", "DAMAGER", "spell_shadow_deathcoil"),
        [266] = new(266, 9, "Demonology", "DAMAGER", "spell_shadow_metamorphosis"),
        [267] = new(267, 9, "Destruction", "DAMAGER", "spell_shadow_rainoffire"),
        // Monk
        [268] = new(268, 10, "Brewmaster", "TANK", "spell_monk_brewmaster_spec"),
        [270] = new(270, 10, "Mistweaver", "HEALER", "spell_monk_mistweaver_spec"),
        [269] = new(269, 10, "Windwalker", "DAMAGER", "spell_monk_windwalker_spec"),
        // Druid
        [102] = new(102, 11, "Balance", "DAMAGER", "spell_nature_starfall"),
        [103] = new(103, 11, "Feral", "DAMAGER", "ability_druid_catform"),
        [104] = new(104, 11, "Guardian", "TANK", "ability_racial_bearform"),
        [105] = new(105, 11, "Restoration", "HEALER", "spell_nature_healingtouch"),
        // Demon Hunter
        [577] = new(577, 12, "Havoc", "DAMAGER", "ability_demonhunter_specdps"),
        [581] = new(581, 12, "Vengeance", "TANK", "ability_demonhunter_spectank"),
    };

    /// <summary>Character equipment slot indices (0=head, …18=tabard).</summary>
    public static readonly IReadOnlyDictionary<int, string> EquipmentSlots = new Dictionary<int, string>
    {
        [0]  = "Head",   [1]  = "Neck",    [2]  = "Shoulder", [3]  = "Shirt",  [4]  = "Chest",
        [5]  = "Waist",  [6]  = "Legs",    [7]  = "Feet",     [8]  = "Wrist",  [9]  = "Hands",
        [10] = "Finger1",[11] = "Finger2", [12] = "Trinket1", [13] = "Trinket2", [14] = "Back",
        [15] = "MainHand",[16] = "OffHand",[17] = "Ranged",  [18] = "Tabard",
    };

    /// <summary>ItemQuality values from Blizzard.</summary>
    public static readonly IReadOnlyDictionary<int, string> ItemQualities = new Dictionary<int, string>
    {
        [0] = "Poor",  [1] = "Common",  [2] = "Uncommon", [3] = "Rare",
        [4] = "Epic",  [5] = "Legendary",[6] = "Artifact", [7] = "Heirloom",
    };

    /// <summary>Colors used when rendering item quality names.</summary>
    public static readonly IReadOnlyDictionary<int, string> ItemQualityColors = new Dictionary<int, string>
    {
        [0] = "#9D9D9D", [1] = "#FFFFFF", [2] = "#1EFF00", [3] = "#0070DD",
        [4] = "#A335EE", [5] = "#FF8000", [6] = "#E6CC80", [7] = "#00CCFF",
    };

    /// <summary>InventoryType classification for equipment slotting.</summary>
    public static readonly IReadOnlyDictionary<int, string> InventoryTypes = new Dictionary<int, string>
    {
        [0]  = "Non-equippable", [1]  = "Head",     [2]  = "Neck",       [3]  = "Shoulder",
        [4]  = "Shirt",          [5]  = "Chest",    [6]  = "Waist",      [7]  = "Legs",
        [8]  = "Feet",           [9]  = "Wrist",    [10] = "Hands",      [11] = "Finger",
        [12] = "Trinket",        [13] = "One-Hand", [14] = "Shield",     [15] = "Bow",
        [16] = "Back",           [17] = "Two-Hand", [18] = "Bag",        [19] = "Tabard",
        [20] = "Robe",           [21] = "Main Hand",[22] = "Off Hand",   [23] = "Held In Off-hand",
        [24] = "Ammo",           [25] = "Thrown",   [26] = "Ranged",     [27] = "Quiver",
        [28] = "Relic",
    };

    /// <summary>ItemClass top-level category.</summary>
    public static readonly IReadOnlyDictionary<int, string> ItemClasses = new Dictionary<int, string>
    {
        [0] = "Consumable",  [1] = "Container",  [2] = "Weapon",    [3] = "Gem",
        [4] = "Armor",       [5] = "Reagent",    [6] = "Projectile",[7] = "Trade Goods",
        [8] = "Generic",     [9] = "Recipe",     [10] = "Money",    [11] = "Quiver",
        [12] = "Quest",      [13] = "Key",       [14] = "Permanent",[15] = "Miscellaneous",
        [16] = "Glyph",      [17] = "Battle Pet", [18] = "WoW Token",
    };

    /// <summary>Socket colors keyed by their flag value.</summary>
    public static readonly IReadOnlyDictionary<int, string> SocketColors = new Dictionary<int, string>
    {
        [1] = "Meta", [2] = "Red", [4] = "Yellow", [8] = "Blue",
        [16] = "Hydraulic", [32] = "Cogwheel", [64] = "Prismatic",
    };

    /// <summary>Power-type constants Blizzard returns on character energy / alt power slots.</summary>
    public static readonly IReadOnlyDictionary<int, string> PowerTypes = new Dictionary<int, string>
    {
        [-2] = "Health", [0] = "Mana", [1] = "Rage", [2] = "Focus", [3] = "Energy",
        [4] = "Combo Points", [5] = "Runes", [6] = "Runic Power", [7] = "Soul Shards",
        [8] = "Lunar Power", [9] = "Holy Power", [11] = "Maelstrom", [12] = "Chi",
        [13] = "Insanity", [16] = "Arcane Charges", [17] = "Fury", [18] = "Pain",
    };

    /// <summary>Spell school mask — composed flags; displayed as "Physical / Frost" when masked together.</summary>
    public static readonly IReadOnlyDictionary<int, string> SpellSchools = new Dictionary<int, string>
    {
        [1] = "Physical", [2] = "Holy", [4] = "Fire", [8] = "Nature",
        [16] = "Frost", [32] = "Shadow", [64] = "Arcane",
    };

    /// <summary>Class name, token and color looked up by class id.</summary>
    public static string ClassName(int id) => Classes.TryGetValue(id, out var c) ? c.Name : $"Class {id}";
    /// <summary>
    /// Unlike ClassName, which builds a placeholder such as "Class 99" for an unknown ID, the token
    /// falls back to an empty string. Callers can therefore test for "" to detect an unknown class.
    /// </summary>
    public static string ClassToken(int id) => Classes.TryGetValue(id, out var c) ? c.Token : "";
    /// <summary>
    /// An unknown class renders as white "#FFFFFF", the same color stored for Priest (5), so the
    /// color alone does not reveal a missing class.
    /// </summary>
    public static string ClassColor(int id) => Classes.TryGetValue(id, out var c) ? c.ColorHex : "#FFFFFF";

    /// <summary>
    /// Same pattern as ClassName. RaceName(99) returns "Race 99", and 24, 25 and 26 all return
    /// "Pandaren".
    /// </summary>
    public static string RaceName(int id) => Races.TryGetValue(id, out var r) ? r.Name : $"Race {id}";
    /// <summary>
    /// An unknown race falls back to an empty token, mirroring ClassToken.
    /// </summary>
    public static string RaceToken(int id) => Races.TryGetValue(id, out var r) ? r.Token : "";

    /// <summary>
    /// An unknown specialization ID gives an empty string, not a placeholder like ClassName's. For
    /// example, 71 gives "Arms" and 67 gives "".
    /// </summary>
    public static string SpecName(int specId) => Specializations.TryGetValue(specId, out var s) ? s.Name : "";
    /// <summary>
    /// Returns the Role string unchanged (for example "TANK" for 73), or "" when the ID is missing.
    /// </summary>
    public static string SpecRole(int specId) => Specializations.TryGetValue(specId, out var s) ? s.Role : "";

    /// <summary>
    /// Keys run 0 through 18, with LastEquippedSlot naming 18 as the last. SlotName(19) therefore
    /// returns "Slot 19" and SlotName(-1) returns "Slot -1". These slot indices are a different
    /// numbering from InventoryTypes, where Head is 1 rather than 0.
    /// </summary>
    public static string SlotName(int slot) => EquipmentSlots.TryGetValue(slot, out var s) ? s : $"Slot {slot}";

    /// <summary>
    /// An unknown quality reads as "Common", identical to quality 1. For example, QualityName(9)
    /// returns "Common", the same as QualityName(1).
    /// </summary>
    public static string QualityName(int q) => ItemQualities.TryGetValue(q, out var s) ? s : "Common";
    /// <summary>
    /// The fallback "#FFFFFF" is also the color stored for quality 1. An out-of-range quality
    /// therefore gets the same name and color as Common across both methods.
    /// </summary>
    public static string QualityColor(int q) => ItemQualityColors.TryGetValue(q, out var s) ? s : "#FFFFFF";
    /// <summary>
    /// The keys are the InventoryTypes codes, not EquipmentSlots indices. InventoryTypeName(1) is
    /// "Head", while SlotName(1) is "Neck". Codes above 28 return "".
    /// </summary>
    public static string InventoryTypeName(int t) => InventoryTypes.TryGetValue(t, out var s) ? s : "";
    /// <summary>
    /// The keys are dense from 0 to 18, so any code outside that range returns "".
    /// </summary>
    public static string ItemClassName(int c) => ItemClasses.TryGetValue(c, out var s) ? s : "";

    /// <summary>
    /// Keys are not contiguous: -2 is "Health", and 10, 14 and 15 are absent, so PowerTypeName(10)
    /// returns "". The PowerType values in Classes can be passed here; for example, Death Knight's
    /// 6 gives "Runic Power".
    /// </summary>
    public static string PowerTypeName(int p) => PowerTypes.TryGetValue(p, out var s) ? s : "";

    /// <summary>Composes the spell-school mask into a slash-delimited, human-readable string. Example: Physical+Frost → "Physical / Frost".</summary>
    public static string SpellSchoolName(int mask)
    {
        // This guard is needed because a negative int has its sign bit set. A mask of -1 would
        // otherwise match every flag and list all seven schools. Zero would yield "" anyway, so it
        // is only short-circuited.
        if (mask <= 0) return "";
        // Each school whose bit is set in the mask is kept. For example, mask 17 is 1 + 16, which
        // selects "Physical" and "Frost" to give "Physical / Frost". Bits with no entry, such as
        // 128, are ignored. The parts come out in the dictionary's enumeration order, and no sort
        // is applied.
        var parts = SpellSchools.Where(kv => (mask & kv.Key) != 0).Select(kv => kv.Value).ToArray();
        // A positive mask made only of unmapped bits (for example 128) leaves parts empty, which
        // gives "" rather than a stray separator.
        return parts.Length == 0 ? "" : string.Join(" / ", parts);
    }

    /// <summary>
    /// The filter compares integer values, so every class whose stored MinExpansion is at or below
    /// the argument's value is included. Results are sorted by Id, not by dictionary order. The
    /// query is deferred and runs again on each enumeration.
    /// </summary>
    public static IEnumerable<ClassInfo> ClassesFor(ExpansionKind expansion) => Classes.Values.Where(c => c.MinExpansion <= (int)expansion).OrderBy(c => c.Id);
    /// <summary>
    /// Uses the same integer gate as ClassesFor. Once the expansion value reaches MopP's gate, all
    /// three Pandaren entries (24, 25, 26) are returned as separate rows with the same name.
    /// </summary>
    public static IEnumerable<RaceInfo> RacesFor(ExpansionKind expansion) => Races.Values.Where(r => r.MinExpansion <= (int)expansion).OrderBy(r => r.Id);
    /// <summary>
    /// Sorting by Id fixes the order regardless of how the table was declared. Monk (10) yields
    /// 268, 269, 270 even though 270 is written before 269. A class ID with no specializations
    /// gives an empty sequence.
    /// </summary>
    public static IEnumerable<SpecInfo> SpecsForClass(int classId) => Specializations.Values.Where(s => s.ClassId == classId).OrderBy(s => s.Id);
}
