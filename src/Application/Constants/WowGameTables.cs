namespace EvdaNix.Api.Application.Constants;

// WoW's own global string tables. These are the names the client shows for raw
// enum values, so a tooltip built from them reads the same as one built
// client-side.
public static class WowGameTables
{
    // ItemModType.
    public static string StatName(int type)
    {
        return ItemStatTypes.TryGetValue(type, out var name) ? name : string.Empty;
    }

    // ItemBonding.
    public static string BondingName(int bonding)
    {
        return ItemBondings.TryGetValue(bonding, out var name) ? name : string.Empty;
    }

    // ItemSpell trigger type.
    public static string SpellTriggerName(int trigger)
    {
        return SpellTriggers.TryGetValue(trigger, out var name) ? name : "Use:";
    }

    // Reputation standing is one running number from Hated to Exalted, with
    // each tier holding a fixed-width band. The bar and its tier are both
    // derived from it, walking the bands from the top so a standing that has
    // reached Exalted fills the whole bar.
    public static (string Name, int Tier, int Into, int Width) Reputation(int standing)
    {
        for (var index = ReputationTiers.Count - 1; index >= 0; index--)
        {
            var tier = ReputationTiers[index];
            if (standing < tier.Floor)
            {
                continue;
            }

            var into = standing - tier.Floor;

            // The top tier has no band above it, so its bar is full once the
            // standing has reached its floor rather than being measured against
            // an absent ceiling.
            if (index == ReputationTiers.Count - 1)
            {
                return (tier.Name, index, tier.Width, tier.Width);
            }

            return (tier.Name, index, Math.Clamp(into, 0, tier.Width), tier.Width);
        }

        // Below even Hated's floor, which is treated as an empty bar rather
        // than a negative one.
        var bottom = ReputationTiers[0];
        return (bottom.Name, 0, 0, bottom.Width);
    }

    // SkillLine id to the name shown in the profession and spellbook windows.
    public static string SkillName(int skillId)
    {
        return SkillLines.TryGetValue(skillId, out var name) ? name : string.Empty;
    }

    // Which group a skill belongs to: primary profession, secondary skill,
    // language, weapon, armor or other.
    public static string SkillCategory(int skillId)
    {
        if (PrimaryProfessions.Contains(skillId))
        {
            return "profession";
        }

        if (SecondarySkills.Contains(skillId))
        {
            return "secondary";
        }

        return skillId switch
        {
            98 or 109 or 111 or 113 or 115 or 137 or 138 or 139 or 140 or 141
                or 313 or 315 or 673 or 759 or 791 or 792 or 905 => "language",
            43 or 44 or 45 or 46 or 54 or 55 or 118 or 136 or 160 or 172
                or 173 or 176 or 226 or 228 or 229 or 473 => "weapon",
            95 or 293 or 413 or 414 or 415 or 433 => "armor",
            _ => "other"
        };
    }

    // Currency type id to its name.
    public static string CurrencyName(int currencyId)
    {
        return Currencies.TryGetValue(currencyId, out var name) ? name : string.Empty;
    }

    // Enchant slot to the word that describes it.
    public static string EnchantSlotName(int slot) => slot switch
    {
        0 => "Permanent",
        1 => "Temporary",
        2 or 3 or 4 => "Socket",
        6 => "Prismatic Socket",
        _ => ""
    };

    // The first damage school on a weapon names it in the damage line, as
    // "Fire Damage" or "Shadow Damage".
    public static string DamageSchoolName(int school) => school switch
    {
        0 => "Physical",
        1 => "Holy",
        2 => "Fire",
        3 => "Nature",
        4 => "Frost",
        5 => "Shadow",
        6 => "Arcane",
        _ => "Physical"
    };

    public static string SubclassName(int classId, int subclassId)
    {
        return ItemSubclasses.TryGetValue(classId, out var subclasses)
            && subclasses.TryGetValue(subclassId, out var name)
                ? name
                : string.Empty;
    }

    // Which weapon subclasses are wielded with both hands, which is what the
    // client names "Two-Hand" and sorts apart from one-handed weapons.
    public static bool IsTwoHandedWeapon(int subclassId) => subclassId switch
    {
        1 or 5 or 6 or 8 or 10 or 17 => true,
        _ => false
    };

    // ItemModType enum values mapped to their display names.
    public static readonly IReadOnlyDictionary<int, string> ItemStatTypes = new Dictionary<int, string>
    {
        [0]  = "Mana",
        [1]  = "Health",
        [3]  = "Agility",
        [4]  = "Strength",
        [5]  = "Intellect",
        [6]  = "Spirit",
        [7]  = "Stamina",
        [12] = "Defense Rating",
        [13] = "Dodge Rating",
        [14] = "Parry Rating",
        [15] = "Block Rating",
        [16] = "Melee Hit Rating",
        [17] = "Ranged Hit Rating",
        [18] = "Spell Hit Rating",
        [19] = "Melee Critical Strike",
        [20] = "Ranged Critical Strike",
        [21] = "Spell Critical Strike",
        [28] = "Melee Haste",
        [29] = "Ranged Haste",
        [30] = "Spell Haste",
        [31] = "Hit Rating",
        [32] = "Critical Strike",
        [35] = "Resilience",
        [36] = "Haste",
        [37] = "Expertise",
        [38] = "Attack Power",
        [39] = "Ranged Attack Power",
        [40] = "Feral Attack Power",
        [41] = "Spell Healing Done",
        [42] = "Spell Damage Done",
        [43] = "Mana Regeneration",
        [44] = "Armor Penetration",
        [45] = "Spell Power",
        [46] = "Health Regeneration",
        [47] = "Spell Penetration",
        [48] = "Block Value",
        [49] = "Mastery",
        [50] = "Bonus Armor",
        [57] = "PvP Power",
        [59] = "Multistrike",
        [61] = "Speed",
        [62] = "Leech",
        [63] = "Avoidance",
        [64] = "Indestructible",
        [71] = "Agility, Strength or Intellect",
        [72] = "Agility or Strength",
        [73] = "Agility or Intellect",
        [74] = "Strength or Intellect"
    };

    // ItemBonding, the enum that decides when the binding line appears.
    public static readonly IReadOnlyDictionary<int, string> ItemBondings = new Dictionary<int, string>
    {
        [0] = "",
        [1] = "Binds when picked up",
        [2] = "Binds when equipped",
        [3] = "Binds when used",
        [4] = "Quest Item",
        [5] = "Quest Item",
        [6] = "Binds to Battle.net account"
    };

    // ItemSpell trigger: what makes the attached spell take effect.
    public static readonly IReadOnlyDictionary<int, string> SpellTriggers = new Dictionary<int, string>
    {
        [0] = "Use:",
        [1] = "Equip:",
        [2] = "Chance on hit:",
        [4] = "Soulstone",
        [5] = "Use:",
        [6] = "Learn:"
    };

    // Reputation ranks, each holding a band of standing starting at its floor.
    // The Exalted tier is the top, so its bar is drawn full once reached.
    public static readonly IReadOnlyList<ReputationTier> ReputationTiers = new[]
    {
        new ReputationTier("Hated",     -42000, 36000),
        new ReputationTier("Hostile",    -6000,  3000),
        new ReputationTier("Unfriendly", -3000,  3000),
        new ReputationTier("Neutral",        0,  3000),
        new ReputationTier("Friendly",    3000,  6000),
        new ReputationTier("Honored",     9000, 12000),
        new ReputationTier("Revered",    21000, 21000),
        new ReputationTier("Exalted",    42000,  1000)
    };

    // SkillLine ids to skill names: professions, secondary skills, weapon and
    // armor skills, and languages.
    public static readonly IReadOnlyDictionary<int, string> SkillLines = new Dictionary<int, string>
    {
        [164] = "Blacksmithing",
        [165] = "Leatherworking",
        [171] = "Alchemy",
        [182] = "Herbalism",
        [186] = "Mining",
        [197] = "Tailoring",
        [202] = "Engineering",
        [333] = "Enchanting",
        [393] = "Skinning",
        [755] = "Jewelcrafting",
        [773] = "Inscription",
        [129] = "First Aid",
        [185] = "Cooking",
        [356] = "Fishing",
        [762] = "Riding",
        [794] = "Archaeology",
        [43] = "Swords",
        [44] = "Axes",
        [45] = "Bows",
        [46] = "Guns",
        [54] = "Maces",
        [55] = "Two-Handed Swords",
        [95] = "Defense",
        [118] = "Daggers",
        [136] = "Staves",
        [160] = "Two-Handed Maces",
        [172] = "Two-Handed Axes",
        [173] = "Unarmed",
        [176] = "Thrown",
        [226] = "Crossbows",
        [228] = "Wands",
        [229] = "Polearms",
        [473] = "Fist Weapons",
        [633] = "Lockpicking",
        [293] = "Plate Mail",
        [413] = "Mail",
        [414] = "Leather",
        [415] = "Cloth",
        [433] = "Shield",
        [98]  = "Language: Common",
        [109] = "Language: Forsaken",
        [111] = "Language: Dwarven",
        [113] = "Language: Darnassian",
        [115] = "Language: Taurahe",
        [137] = "Language: Thalassian",
        [138] = "Language: Draconic",
        [139] = "Language: Demon Tongue",
        [140] = "Language: Titan",
        [141] = "Language: Old Tongue",
        [313] = "Language: Gnomish",
        [315] = "Language: Troll",
        [673] = "Language: Gutterspeak",
        [759] = "Language: Draenei",
        [791] = "Language: Goblin",
        [792] = "Language: Gilnean",
        [905] = "Language: Pandaren"
    };

    // Primary profession skill ids.
    public static readonly IReadOnlySet<int> PrimaryProfessions = new HashSet<int>
    {
        164, 165, 171, 182, 186, 197, 202, 333, 393, 755, 773
    };

    // Secondary skill ids.
    public static readonly IReadOnlySet<int> SecondarySkills = new HashSet<int>
    {
        129, 185, 356, 762, 794
    };

    // CurrencyTypes ids to names.
    public static readonly IReadOnlyDictionary<int, string> Currencies = new Dictionary<int, string>
    {
        [241]  = "Champion's Seal",
        [361]  = "Illustrious Jewelcrafter's Token",
        [384]  = "Dalaran Jewelcrafter's Token",
        [390]  = "Conquest Points",
        [391]  = "Tol Barad Commendation",
        [392]  = "Honor Points",
        [394]  = "Mote of Darkness",
        [395]  = "Justice Points",
        [396]  = "Valor Points",
        [402]  = "Chef's Award",
        [416]  = "Mark of the World Tree",
        [515]  = "Darkmoon Prize Ticket",
        [614]  = "Mote of Darkness",
        [615]  = "Essence of Corrupted Deathwing",
        [676]  = "Pandaren Fortune Coin",
        [697]  = "Elder Charm of Good Fortune",
        [738]  = "Lesser Charm of Good Fortune",
        [752]  = "Mogu Rune of Fate",
        [776]  = "Warforged Seal",
        [777]  = "Timeless Coin",
        [789]  = "Bloody Coin",
        [823]  = "Apexis Crystal",
        [824]  = "Garrison Resources",
        [910]  = "Secret of Draenor Alchemy",
        [944]  = "Timewarped Badge",
        [980]  = "Dingy Iron Coins",
        [994]  = "Seal of Tempered Fate",
        [1101] = "Oil",
        [1129] = "Seal of Inevitable Fate",
        [1149] = "Sightless Eye",
        [1155] = "Ancient Mana",
        [1166] = "Timewarped Badge",
        [1171] = "Artifact Knowledge",
        [1191] = "Valor",
        [1220] = "Order Resources",
        [1226] = "Nethershard",
        [1273] = "Seal of Broken Fate",
        [1275] = "Curious Coin",
        [1299] = "Brawler's Gold",
        [1342] = "Legionfall War Supplies",
        [1355] = "Felessence",
        [1356] = "Echoes of Battle",
        [1357] = "Echoes of Domination",
        [1379] = "Coins of Air",
        [1501] = "Writhing Essence",
        [1508] = "Veiled Argunite",
        [1533] = "Wakening Essence"
    };

    // Item subclass names, keyed by item class and then subclass.
    public static readonly IReadOnlyDictionary<int, IReadOnlyDictionary<int, string>> ItemSubclasses =
        new Dictionary<int, IReadOnlyDictionary<int, string>>
        {
            [0] = new Dictionary<int, string>
            {
                [0] = "Consumable", [1] = "Potion", [2] = "Elixir", [3] = "Flask",
                [4] = "Scroll", [5] = "Food & Drink", [6] = "Item Enhancement",
                [7] = "Bandage", [8] = "Other"
            },
            [1] = new Dictionary<int, string>
            {
                [0] = "Bag", [1] = "Soul Bag", [2] = "Herb Bag", [3] = "Enchanting Bag",
                [4] = "Engineering Bag", [5] = "Gem Bag", [6] = "Mining Bag",
                [7] = "Leatherworking Bag", [8] = "Inscription Bag", [9] = "Tackle Box"
            },
            [2] = new Dictionary<int, string>
            {
                [0] = "Axe", [1] = "Axe", [2] = "Bow", [3] = "Gun", [4] = "Mace",
                [5] = "Mace", [6] = "Polearm", [7] = "Sword", [8] = "Sword",
                [9] = "Warglaive", [10] = "Staff", [11] = "Exotic", [12] = "Exotic",
                [13] = "Fist Weapon", [14] = "Miscellaneous", [15] = "Dagger",
                [16] = "Thrown", [17] = "Spear", [18] = "Crossbow", [19] = "Wand",
                [20] = "Fishing Pole"
            },
            [3] = new Dictionary<int, string>
            {
                [0] = "Red", [1] = "Blue", [2] = "Yellow", [3] = "Purple", [4] = "Green",
                [5] = "Orange", [6] = "Meta", [7] = "Simple", [8] = "Prismatic",
                [9] = "Hydraulic", [10] = "Cogwheel", [11] = "Iron Kingpin"
            },
            [4] = new Dictionary<int, string>
            {
                [0] = "Miscellaneous", [1] = "Cloth", [2] = "Leather", [3] = "Mail",
                [4] = "Plate", [5] = "Cosmetic", [6] = "Shield", [7] = "Libram",
                [8] = "Idol", [9] = "Totem", [10] = "Sigil", [11] = "Relic"
            },
            [6] = new Dictionary<int, string>
            {
                [2] = "Arrow", [3] = "Bullet"
            },
            [7] = new Dictionary<int, string>
            {
                [0] = "Trade Goods", [1] = "Parts", [2] = "Explosives", [3] = "Devices",
                [4] = "Jewelcrafting", [5] = "Cloth", [6] = "Leather", [7] = "Metal & Stone",
                [8] = "Meat", [9] = "Herb", [10] = "Elemental", [11] = "Other",
                [12] = "Enchanting", [13] = "Materials", [14] = "Item Enchantment"
            },
            [9] = new Dictionary<int, string>
            {
                [0] = "Book", [1] = "Leatherworking", [2] = "Tailoring",
                [3] = "Engineering", [4] = "Blacksmithing", [5] = "Cooking",
                [6] = "Alchemy", [7] = "First Aid", [8] = "Enchanting",
                [9] = "Fishing", [10] = "Jewelcrafting", [11] = "Inscription"
            },
            [11] = new Dictionary<int, string>
            {
                [2] = "Quiver", [3] = "Ammo Pouch"
            },
            [12] = new Dictionary<int, string>
            {
                [0] = "Quest"
            },
            [13] = new Dictionary<int, string>
            {
                [0] = "Key", [1] = "Lockpick"
            },
            [15] = new Dictionary<int, string>
            {
                [0] = "Junk", [1] = "Reagent", [2] = "Companion Pet", [3] = "Holiday",
                [4] = "Other", [5] = "Mount"
            },
            [16] = new Dictionary<int, string>
            {
                [1] = "Warrior", [2] = "Paladin", [3] = "Hunter", [4] = "Rogue",
                [5] = "Priest", [6] = "Death Knight", [7] = "Shaman", [8] = "Mage",
                [9] = "Warlock", [10] = "Monk", [11] = "Druid"
            }
        };

    public readonly record struct ReputationTier(string Name, int Floor, int Width);
}
