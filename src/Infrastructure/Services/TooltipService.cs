/*
 * Builds armory tooltip DTOs for an expansion by combining a world-database item row with client
 * DBC metadata such as icons, enchantment names, spell names and item sets. BuildAsync checks the
 * entry, loads the row from the repository and hands it to Build. Build resolves the expansion's
 * DBC provider once through ProviderOrNull and passes it, possibly null, to the static mapping
 * helpers. When client data is absent, those helpers fall back to empty strings, empty lists or
 * "Spell #id" text. BuildMissingTemplate covers items with no world row, filling only the icon and
 * type fields from the DBC item record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Application.Abstractions.Persistence;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Application.Dto.Armory;

namespace EvdaNix.Api.Infrastructure.Services
{
    public sealed class TooltipService : ITooltipService
    {
        private readonly IItemTemplateRepository _items;
        private readonly IDbcProviderFactory _dbc;

        public TooltipService(IItemTemplateRepository items, IDbcProviderFactory dbc)
        {
            _items = items;
            _dbc = dbc;
        }

        /// <summary>
        /// The entry is checked before any repository call, so a zero or negative entry fails with
        /// ITEM_INVALID without touching the database; a null row from the repository becomes
        /// ITEM_NOT_FOUND.
        /// </summary>
        public async Task<Result<TooltipDto>> BuildAsync(
            ExpansionKind expansion, int itemEntry, int? enchantId = null,
            IReadOnlyList<int>? socketGemEnchantIds = null, CancellationToken ct = default)
        {
            if (itemEntry <= 0)
                return Result.Fail<TooltipDto>("ITEM_INVALID", "Item entry must be a positive number.");

            var item = await _items.GetAsync(expansion, itemEntry, ct).ConfigureAwait(false);
            if (item is null)
                return Result.Fail<TooltipDto>("ITEM_NOT_FOUND",
                    $"Item {itemEntry} does not exist in the {expansion.ToUrlSlug()} world database.");

            // A null enchantId is passed on as 0, which EnchantName turns into an empty Enchant
            // string.
            return Result.Ok(Build(item, enchantId ?? 0, socketGemEnchantIds));
        }

        /// <summary>Compose a tooltip from an item_template row plus client metadata.</summary>
        public TooltipDto Build(ItemTemplateRecord item, int enchantId = 0, IReadOnlyList<int>? socketGemEnchantIds = null)
        {
            // A null provider here means the expansion has no entry in the factory or its data is
            // not loaded; every DBC-backed field then degrades to an empty value instead of
            // throwing.
            var dbc = ProviderOrNull(item.Expansion);

            // Armor, Block, damage and resistances are emitted only when CombatStatsAvailable is
            // set, and damage fields also need DamageMax above zero. Speed depends only on Delay,
            // converted from milliseconds to seconds, so 2600 becomes 2.6.
            return new TooltipDto
            {
                Entry = item.Entry,
                Name = item.Name,
                Quality = item.Quality,
                QualityName = WowStaticReference.QualityName(item.Quality),
                QualityColor = WowStaticReference.QualityColor(item.Quality),
                Icon = ResolveIcon(dbc, item.Expansion, item.Entry, item.DisplayId),
                ItemLevel = item.ItemLevel,
                RequiredLevel = item.RequiredLevel,
                Binding = WowGameTables.BondingName(item.Bonding),
                InventoryType = WowStaticReference.InventoryTypeName(item.InventoryType),
                ItemClass = WowStaticReference.ItemClassName(item.ClassId),
                ItemSubclass = WowGameTables.SubclassName(item.ClassId, item.SubclassId),
                AllowedClasses = ExpandClassMask(item.AllowableClass),
                AllowedRaces = ExpandRaceMask(item.AllowableRace),
                Armor = item.CombatStatsAvailable ? item.Armor : null,
                Block = item.CombatStatsAvailable ? item.Block : null,
                DamageMin = item.CombatStatsAvailable && item.DamageMax > 0f ? item.DamageMin : null,
                DamageMax = item.CombatStatsAvailable && item.DamageMax > 0f ? item.DamageMax : null,
                DamageSchool = item.CombatStatsAvailable && item.DamageMax > 0f
                    ? WowGameTables.DamageSchoolName(item.DamageType) : null,
                Speed = item.Delay > 0 ? item.Delay / 1000f : null,
                // Only ever derived from the authoritative item_template values; never invented.
                DamagePerSecond = DamagePerSecond(item),
                Stats = MapStats(item),
                Resistances = MapResistances(item),
                Sockets = MapSockets(dbc, item, socketGemEnchantIds),
                SocketBonusEnchantId = item.SocketBonus,
                SocketBonus = EnchantName(dbc, item.SocketBonus),
                SpellEffects = MapSpells(dbc, item),
                ItemSetId = item.ItemSet,
                ItemSetName = dbc?.GetItemSet(item.ItemSet)?.Name ?? string.Empty,
                SetBonuses = MapSetBonuses(dbc, item.ItemSet),
                Enchant = EnchantName(dbc, enchantId),
                MaxDurability = item.MaxDurability,
                SellPriceCopper = item.SellPrice,
                BuyPriceCopper = item.BuyPrice,
                FlavorText = item.Description
            };
        }

        private IDbcProvider? ProviderOrNull(ExpansionKind expansion)
        {
            // Both conditions are needed: a registered provider whose data is not loaded is
            // treated the same as a missing one.
            if (!_dbc.Providers.TryGetValue(expansion, out var dbc) || !dbc.IsLoaded)
                return null;
            return dbc;
        }

        /// <summary>
        /// Tooltip for an item the world database does not have, read from the client DBC alone. Only the
        /// fields the client files actually carry are populated; everything else is left to its default so
        /// the UI knows not to claim authority over it.
        /// </summary>
        public TooltipDto BuildMissingTemplate(ExpansionKind expansion, int itemEntry)
        {
            // ResolveIcon gets a display id of 0 here, which forces ResolveDisplayIcon to read the
            // display id from the DBC item record. When no record exists, the three type fields
            // stay empty strings.
            var dbc = ProviderOrNull(expansion);
            var it = dbc?.GetItem(itemEntry);
            return new TooltipDto
            {
                Entry = itemEntry,
                MetadataAvailable = false,
                Icon = ResolveIcon(dbc, expansion, itemEntry, 0),
                InventoryType = it is null ? "" : WowStaticReference.InventoryTypeName(it.InventoryType),
                ItemClass = it is null ? "" : WowStaticReference.ItemClassName(it.ClassId),
                ItemSubclass = it is null ? "" : WowGameTables.SubclassName(it.ClassId, it.SubclassId)
            };
        }

        private static string ResolveIcon(IDbcProvider? dbc, ExpansionKind expansion, int itemEntry, int displayId)
        {
            if (dbc is null) return "";
            // For Legion an item's positive IconFileDataId is returned as a "FILE_DATA_<id>"
            // token. If the record is missing or the id is zero, control falls through to the
            // display-based lookup used by the other expansions.
            if (expansion == ExpansionKind.LEGION)
            {
                var it = dbc.GetItem(itemEntry);
                if (it is { IconFileDataId: > 0 })
                    return $"FILE_DATA_{it.IconFileDataId}";
            }
            var icon = ResolveDisplayIcon(dbc, itemEntry, displayId);
            if (!string.IsNullOrWhiteSpace(icon))
                return icon;
            return "";
        }

        /// <summary>
        /// The icon for an item: its display → its icon row. The template's displayid is used when present;
        /// otherwise it comes from the client item record, which is keyed by item id.
        /// </summary>
        private static string ResolveDisplayIcon(IDbcProvider dbc, int itemEntry, int templateDisplayId)
        {
            // A positive template display id wins; otherwise the DBC item record supplies one.
            // When neither is available the id stays 0 and the method returns an empty string
            // without a display lookup.
            var displayId = templateDisplayId > 0 ? templateDisplayId : dbc.GetItem(itemEntry)?.DisplayId ?? 0;
            if (displayId <= 0)
                return "";

            var display = dbc.GetItemDisplay(displayId);
            return display?.InventoryIcon ?? "";
        }

        /// <summary>
        /// Ids of zero or below, a null provider or an unknown enchantment all yield an empty
        /// string.
        /// </summary>
        private static string EnchantName(IDbcProvider? dbc, int enchantId)
            => enchantId <= 0 ? "" : dbc?.GetItemEnchantment(enchantId)?.Name ?? "";

        /// <summary>
        /// (average damage / swing time). Only ever derived from the item's own authoritative damage values;
        /// returns null when either side is missing rather than guessing.
        /// </summary>
        private static float? DamagePerSecond(ItemTemplateRecord item)
        {
            // Example: DamageMin 100, DamageMax 150 and Delay 2600 give an average of 125 over 2.6
            // seconds, 48.0769, which rounds to 48.1.
            if (!item.CombatStatsAvailable || item.Delay <= 0 || item.DamageMax <= 0f)
                return null;

            var averageDamage = (item.DamageMin + item.DamageMax) / 2f;
            var swingSeconds = item.Delay / 1000f;
            return MathF.Round(averageDamage / swingSeconds, 1);
        }

        private static IReadOnlyList<ArmoryStatLineDto> MapStats(ItemTemplateRecord item)
        {
            if (item.Stats.Count == 0) return [];
            var list = new List<ArmoryStatLineDto>(item.Stats.Count);
            foreach (var s in item.Stats)
            {
                // Zero-valued stat lines are dropped, and the remaining lines keep the order of
                // item.Stats.
                if (s.Value == 0) continue;
                list.Add(new ArmoryStatLineDto { Type = s.Type, Name = WowGameTables.StatName(s.Type), Value = s.Value });
            }
            return list;
        }

        private static IReadOnlyList<int> MapResistances(ItemTemplateRecord item)
        {
            if (!item.CombatStatsAvailable) return [];
            // The array order is fixed as holy, fire, nature, frost, shadow, arcane. The array is
            // returned whole, zeros included, when any entry is non-zero, so each position keeps
            // its school; if all six are zero the list is empty.
            var values = new[] { item.HolyRes, item.FireRes, item.NatureRes, item.FrostRes, item.ShadowRes, item.ArcaneRes };
            return values.Any(v => v != 0) ? values : [];
        }

        private static IReadOnlyList<ArmorySocketDto> MapSockets(IDbcProvider? dbc, ItemTemplateRecord item, IReadOnlyList<int>? gemEnchantIds)
        {
            if (item.Sockets.Count == 0) return [];
            var list = new List<ArmorySocketDto>(item.Sockets.Count);
            for (var i = 0; i < item.Sockets.Count; i++)
            {
                // Gem enchant ids are matched to sockets by position. A null or shorter list
                // leaves the remaining sockets at 0 with an empty GemName, and extra ids past the
                // socket count are ignored.
                var gem = gemEnchantIds is not null && i < gemEnchantIds.Count ? gemEnchantIds[i] : 0;
                list.Add(new ArmorySocketDto
                {
                    Index = i,
                    Color = item.Sockets[i].Color,
                    ColorName = SocketColorName(item.Sockets[i].Color),
                    GemEnchantId = gem,
                    GemName = EnchantName(dbc, gem)
                });
            }
            return list;
        }

        private static string SocketColorName(int mask)
        {
            if (mask <= 0) return "";
            // Each SocketColors key whose bits overlap the mask contributes its name. A mask
            // covering several colors yields all of them joined with " / ", in the dictionary's
            // enumeration order.
            var names = WowStaticReference.SocketColors.Where(kv => (mask & kv.Key) != 0).Select(kv => kv.Value).ToArray();
            return names.Length == 0 ? "" : string.Join(" / ", names);
        }

        private static IReadOnlyList<string> MapSpells(IDbcProvider? dbc, ItemTemplateRecord item)
        {
            if (item.Spells.Count == 0) return [];
            var lines = new List<string>(item.Spells.Count);
            foreach (var s in item.Spells)
            {
                // Each line reads as trigger name, spell name and an optional rank in parentheses.
                // The name falls back to "Spell #<id>" when the provider is null or has no name
                // for the spell.
                if (s.SpellId <= 0) continue; // a blank slot
                var spell = dbc?.GetSpell(s.SpellId);
                var name = string.IsNullOrWhiteSpace(spell?.Name) ? $"Spell #{s.SpellId}" : spell!.Name;
                var rank = string.IsNullOrWhiteSpace(spell?.Rank) ? "" : $" ({spell!.Rank})";
                var line = $"{WowGameTables.SpellTriggerName(s.Trigger)} {name}{rank}";
                // The sign of Charges is dropped, so -3 and 3 both produce "(3 charges)".
                if (s.Charges != 0) line += $" ({Math.Abs(s.Charges)} charges)";
                if (s.Cooldown > 0) line += $" ({FormatCooldown(s.Cooldown)} cooldown)";
                lines.Add(line);
            }
            return lines;
        }

        private static string FormatCooldown(int milliseconds)
        {
            // Integer division truncates at each step: 90000 ms is 90 seconds and reads "1 min",
            // and 5400000 ms is 5400 seconds and reads "1 hr".
            var seconds = milliseconds / 1000;
            if (seconds >= 3600) return $"{seconds / 3600} hr";
            if (seconds >= 60) return $"{seconds / 60} min";
            return $"{seconds} sec";
        }

        private static IReadOnlyList<string> MapSetBonuses(IDbcProvider? dbc, int itemSetId)
        {
            if (itemSetId <= 0 || dbc is null) return [];
            var set = dbc.GetItemSet(itemSetId);
            if (set is null || set.SetSpellIds.Count == 0) return [];

            var lines = new List<string>(set.SetSpellIds.Count);
            for (var i = 0; i < set.SetSpellIds.Count; i++)
            {
                var spellId = set.SetSpellIds[i];
                if (spellId <= 0) continue;
                // Thresholds are paired with SetSpellIds by index. A spell with no matching
                // threshold, or a non-positive one, is skipped. A threshold of 2 with a spell
                // named X yields "(2) Set: X".
                var threshold = i < set.SetThresholds.Count ? set.SetThresholds[i] : 0;
                if (threshold <= 0) continue;
                var spell = dbc.GetSpell(spellId);
                var spellName = string.IsNullOrWhiteSpace(spell?.Name) ? $"Spell #{spellId}" : spell!.Name;
                lines.Add($"({threshold}) Set: {spellName}");
            }
            return lines;
        }

        private static IReadOnlyList<string> ExpandClassMask(int mask)
        {
            // -1 and 0 mean unrestricted.
            if (mask == -1 || mask == 0) return [];
            var names = new List<string>();
            // Class key k is tested against bit k-1, so key 1 checks value 1 and key 4 checks
            // value 8. A mask of 9 therefore lists classes 1 and 4 when both are keys.
            foreach (var bit in WowStaticReference.Classes.Keys.OrderBy(k => k))
                if ((mask & (1 << (bit - 1))) != 0) names.Add(WowStaticReference.ClassName(bit));
            // A mask that matches every known class returns an empty list, the same result as an
            // unrestricted mask.
            return names.Count == WowStaticReference.Classes.Count ? [] : names;
        }

        private static IReadOnlyList<string> ExpandRaceMask(int mask)
        {
            if (mask == -1 || mask == 0) return [];
            var names = new List<string>();
            foreach (var bit in WowStaticReference.Races.Keys.OrderBy(k => k))
                if (bit >= 1 && bit <= 32 && (mask & (1 << (bit - 1))) != 0) names.Add(WowStaticReference.RaceName(bit));
            // The comparison uses >= so a mask covering every listed race is reported as
            // unrestricted, like -1 and 0.
            return names.Count >= WowStaticReference.Races.Count ? [] : names;
        }
    }
}
