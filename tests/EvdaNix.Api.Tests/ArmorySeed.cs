namespace EvdaNix.Api.Tests;

/// <summary>
/// Characters, gear, guilds and arena teams on wotlk and legion, and item templates, shared by the
/// armory and ranking tests. Each run empties the tables first.
/// </summary>
internal static class ArmorySeed
{
    private static readonly string[] Tables =
    [
        "characters", "character_inventory", "item_instance", "character_talent", "character_spell",
        "character_pvp_talent", "character_glyphs", "character_stats", "character_achievement",
        "character_skills", "character_reputation", "character_currency", "character_equipmentsets",
        "character_honor", "character_artifact", "guild", "guild_member", "guild_rank", "arena_team",
        "arena_team_member",
    ];

    public static async Task RunAsync()
    {
        foreach (var slug in ApiFixture.Slugs)
        {
            foreach (var table in Tables) await ApiFixture.SqlAsync($"{slug}_characters", $"DELETE FROM `{table}`");
            await ApiFixture.SqlAsync($"{slug}_world", "DELETE FROM item_template");
        }

        await ApiFixture.SqlAsync("wotlk_characters", """
            INSERT INTO characters (guid, account, name, race, class, gender, level, xp, money, totaltime,
              totalKills, arenaPoints, totalHonorPoints, todayHonorPoints, yesterdayHonorPoints, online,
              guildId, map, zone, specCount, playerBytes, logout_time, deleteDate) VALUES
              (1, 1, 'Arthas', 1, 2, 0, 80, 100, 12345678, 200000, 500, 1200, 30000, 50, 70, 1, 1, 571, 4395, 2, 67305985, 1700000000, NULL),
              (2, 2, 'Thrall', 2, 7, 0, 78, 0, 100, 500000, 900, 2000, 1000, 0, 0, 0, 2, 1, 1637, 1, 0, 0, NULL),
              (3, 1, 'Jaina', 1, 8, 1, 80, 0, 99999999, 100, 10, 0, 0, 0, 0, 0, 1, 0, 0, 1, 0, 0, NULL),
              (4, 1, 'Gone', 1, 1, 0, 80, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 1700000000);
            INSERT INTO item_instance (guid, itemEntry, durability, enchantments) VALUES
              (100, 40000, 90, '3817 0 0 0 0 0 3621 0 0'), (101, 40001, 120, ''), (102, 49999, 10, '');
            INSERT INTO character_inventory (guid, bag, slot, item) VALUES (1, 0, 0, 100), (1, 0, 15, 101), (1, 0, 4, 102);
            INSERT INTO character_talent (guid, spec, talent_id, current_rank) VALUES (1, 0, 1, 2), (1, 1, 1, 0);
            INSERT INTO character_glyphs (guid, spec, slot, glyph) VALUES (1, 0, 0, 41101);
            INSERT INTO character_stats (guid, maxhealth, strength, resilience) VALUES (1, 30000, 900, 400);
            INSERT INTO character_achievement (guid, achievement, date) VALUES (1, 6, 1700000000), (1, 7, 1700000500), (3, 6, 1700000000);
            INSERT INTO character_reputation (guid, faction, standing, flags) VALUES (1, 72, 3000, 1);
            INSERT INTO character_skills (guid, skill, value, max) VALUES (1, 164, 450, 450), (1, 98, 300, 300);
            INSERT INTO character_equipmentsets (guid, setguid, setindex, name, iconname, item0) VALUES (1, 1, 0, 'Tank', 'INV_Shield', 100);
            INSERT INTO guild (guildid, name, leaderguid, createdate) VALUES (1, 'Knights', 1, 1600000000), (2, 'Warband', 2, 1600000000);
            INSERT INTO guild_member (guildid, guid, `rank`) VALUES (1, 1, 0), (1, 3, 1), (2, 2, 0);
            INSERT INTO guild_rank (guildid, rid, rname) VALUES (1, 0, 'Master'), (1, 1, 'Member'), (2, 0, 'Chief');
            INSERT INTO arena_team (arenateamid, name, captainguid, type) VALUES (1, 'Wolves', 1, 2), (2, 'Bears', 2, 2), (3, 'Trio', 1, 3);
            INSERT INTO arena_team_member (arenateamid, guid, personal_rating, played_week, wons_week, played_season, wons_season) VALUES
              (1, 1, 1800, 10, 6, 40, 25), (1, 3, 1700, 8, 5, 30, 20), (2, 2, 1500, 5, 1, 20, 5), (3, 1, 1600, 0, 0, 3, 1);
            """);
        await ApiFixture.SqlAsync("wotlk_world", """
            INSERT INTO item_template (entry, class, subclass, name, Quality, InventoryType, ItemLevel, armor,
              stat_type1, stat_value1, socketColor_1, socketBonus, MaxDurability, displayid) VALUES
              (40000, 4, 4, 'Valorous Helm', 4, 1, 213, 1500, 7, 80, 1, 3600, 100, 5000);
            INSERT INTO item_template (entry, class, subclass, name, Quality, InventoryType, ItemLevel,
              dmg_min1, dmg_max1, delay, spellid_1, spelltrigger_1, MaxDurability) VALUES
              (40001, 2, 1, 'Shadowmourne', 5, 17, 284, 1000, 1500, 3700, 71903, 2, 120);
            """);

        await ApiFixture.SqlAsync("legion_characters", """
            INSERT INTO characters (guid, account, name, race, class, gender, level, money, totalKills, guildId,
              skin, face, hairStyle, specialization, online) VALUES
              (1, 1, 'Illidan', 4, 12, 0, 110, 10, 50, 1, 3, 4, 5, 577, 1),
              (2, 2, 'Sylvanas', 5, 3, 1, 105, 20, 80, 0, 0, 0, 0, 253, 0);
            INSERT INTO item_instance (guid, itemEntry, itemLevel, bonusListIDs) VALUES (200, 128832, 900, '1 2');
            INSERT INTO character_inventory (guid, bag, slot, item) VALUES (1, 0, 15, 200);
            INSERT INTO character_artifact (guid, owner, Power, AppearanceID, Powers) VALUES (200, 1, 1000, 5, '1 2 3');
            INSERT INTO character_honor (Guid, CurrentHonorAtLevel, HonorLevel, PrestigeLevel) VALUES (1, 500, 20, 1);
            INSERT INTO character_currency (guid, currency, total_count, WeeklyQuantity, TrackedQuantity) VALUES (1, 1220, 5000, 100, 200);
            INSERT INTO character_pvp_talent (guid, talent, spec) VALUES (1, 3, 0);
            INSERT INTO character_talent (guid, spec, talentId) VALUES (1, 0, 22000);
            INSERT INTO character_glyphs (guid, talentGroup, glyphId) VALUES (1, 0, 5);
            INSERT INTO character_achievement (guid, achievement, date) VALUES (1, 6, 1700000000);
            INSERT INTO character_equipmentsets (guid, setguid, setindex, name, AssignedSpecIndex, item15) VALUES (1, 9, 0, 'Havoc', 1, 200);
            INSERT INTO guild (guildid, name, leaderguid) VALUES (1, 'Illidari', 1);
            INSERT INTO guild_member (guildid, guid, `rank`) VALUES (1, 1, 0);
            """);
        await ApiFixture.SqlAsync("legion_world",
            "INSERT INTO item_template (entry, class, subclass, name, Quality, InventoryType, ItemLevel) VALUES (128832, 2, 7, 'Twinblades', 6, 13, 750)");
    }
}
