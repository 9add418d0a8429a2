/*
 * Maps Spell and Talent rows of this layout onto the shared SpellRecord and TalentRecord types.
 * Each schema reads fixed zero-based columns with 0 or empty-string fallbacks and declares no
 * fields. The Talent schema derives a rank count through CountRanks, which reads the same columns
 * as the TBC Talent schema.
 */
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Infrastructure.Dbc.Schemas.WOTLK;

// ── Spell.dbc 3.3.5a ──────────────────────────────────────────────────────────
// Field indices (0-based):
//   0  Id
//   1  Category
//   2  Dispel
//   3  Mechanic
//   4  Attributes
//   5  AttributesEx
//   Name at 136, Rank at 153, SchoolMask at 225, SpellIconId at 133
public sealed class WotlkSpellSchema : DbcSchemaBase<SpellRecord>
{
    public override string FileName => "Spell.dbc";

    /// <summary>
    /// Only the six leading columns are contiguous. The rest jump to 133, 136, 153 and 225, and
    /// nothing in between is projected.
    /// </summary>
    public override SpellRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id          = raw.GetInt32OrDefault(0,   0),
        Category    = raw.GetInt32OrDefault(1,   0),
        Dispel      = raw.GetInt32OrDefault(2,   0),
        Mechanic    = raw.GetInt32OrDefault(3,   0),
        Attributes  = raw.GetInt32OrDefault(4,   0),
        AttributesEx= raw.GetInt32OrDefault(5,   0),
        SchoolMask  = raw.GetInt32OrDefault(225, 0),
        Name        = raw.GetStringOrDefault(136, ""),
        Rank        = raw.GetStringOrDefault(153, ""),
        SpellIconId = raw.GetInt32OrDefault(133, 0)
    };
}

// ── Talent.dbc 3.3.5a ─────────────────────────────────────────────────────────
//   0  Id
//   1  TabId          (TalentTab.Id)
//   2  TierId         (0-6)
//   3  ColumnIndex    (0-3)
//   4  SpellRank[0]   (rank-1 spell)
//   5  SpellRank[1]
//   6  SpellRank[2]
//   7  SpellRank[3]
//   8  SpellRank[4]
public sealed class WotlkTalentSchema : DbcSchemaBase<TalentRecord>
{
    public override string FileName => "Talent.dbc";

    /// <summary>
    /// SpellId duplicates SpellRanks[0], since both read column 4.
    /// </summary>
    public override TalentRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id          = raw.GetInt32OrDefault(0, 0),
        TabId       = raw.GetInt32OrDefault(1, 0),
        TierId      = raw.GetInt32OrDefault(2, 0),
        ColumnIndex = raw.GetInt32OrDefault(3, 0),
        SpellId     = raw.GetInt32OrDefault(4, 0),
        SpellRanks  =
        [
            raw.GetInt32OrDefault(4, 0),
            raw.GetInt32OrDefault(5, 0),
            raw.GetInt32OrDefault(6, 0),
            raw.GetInt32OrDefault(7, 0),
            raw.GetInt32OrDefault(8, 0),
        ],
        Ranks = CountRanks(raw)
    };

    /// <summary>
    /// Counts the nonzero values among columns 4 to 8, wherever they fall in the five.
    /// </summary>
    private static int CountRanks(DbcRecord raw)
    {
        var count = 0;
        for (var i = 0; i < 5; i++)
            if (raw.GetInt32OrDefault(4 + i, 0) != 0) count++;
        // Returns at least 1: columns 5001, 5002, 0, 0, 0 give 2, and an all-zero row gives 1
        // rather than 0.
        return count > 0 ? count : 1;
    }
}
