/*
 * Sells shop products for a game expansion: it reads the catalogue from the realm mapped to the
 * expansion, and turns a purchase request into a charged, recorded and delivered order.
 * PurchaseAsync drives the order. ResolveRealmAsync picks the realm, and BuildPlanAsync checks the
 * request and fixes quantity, charge, target and payload into a PurchasePlan. The wallet is
 * debited after a receipt row is written, and DeliverAsync sends the plan by queue, by mail or by
 * a direct account operation. Mail goes through the game command service when it is enabled for
 * the expansion, and otherwise through the mail delivery service. Receipt status, balance audit
 * and sales counter writes are wrapped so that their failures are logged instead of failing the
 * purchase.
 */
namespace EvdaNix.Api.Infrastructure.Services;

using System.Globalization;
using EvdaNix.Api.Application.Abstractions.Persistence;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Configuration;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Application.Dto.Account;
using EvdaNix.Api.Application.Dto.Shop;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

/// <summary>بوتیک.</summary>
public sealed class ShopService : IShopService
{
    /// <summary>
    /// یک نامه حداکثر ۱۲ پیوست می‌برد.
    /// </summary>
    private const int MaxMailAttachments = 12;

    /// <summary>
    /// Collaborators are injected once and only read afterwards; every purchase carries its own
    /// data in local variables and in a PurchasePlan, not in fields.
    /// </summary>
    private readonly IShopRepository _shop;
    private readonly IWalletService _wallets;
    private readonly IRealmRepository _realms;
    private readonly ICharacterRepository _characters;
    private readonly ICharacterOwnershipValidator _ownership;
    private readonly IItemTemplateRepository _items;
    private readonly IAccountService _accounts;
    private readonly IGameCommandService _commands;
    private readonly IShopMailDelivery _mail;
    private readonly EvdaNixOptions _options;
    private readonly ILogger<ShopService> _log;

    public ShopService(
        IShopRepository shop,
        IWalletService wallets,
        IRealmRepository realms,
        ICharacterRepository characters,
        ICharacterOwnershipValidator ownership,
        IItemTemplateRepository items,
        IAccountService accounts,
        IGameCommandService commands,
        IShopMailDelivery mail,
        IOptions<EvdaNixOptions> options,
        ILogger<ShopService> log)
    {
        _shop = shop; _wallets = wallets; _realms = realms;
        _characters = characters; _ownership = ownership; _items = items;
        _accounts = accounts; _commands = commands; _mail = mail;
        // The options value is captured once here, and every method reads shop settings through
        // this one instance.
        _options = options.Value; _log = log;
    }

    /// <summary>
    /// Shortcut to the shop section of the captured options. Currency name, default locale,
    /// quantity limit, mail text and the refund and offline switches all come from here.
    /// </summary>
    private ShopOptions Shop => _options.Shop;

    /// <summary>
    /// Mail is possible when either path exists: the game command link for the expansion, or the
    /// mail delivery service. MailItemsAsync and MailMoneyAsync try them in the same order, so this
    /// test and the actual send agree.
    /// </summary>
    private bool CanMail(ExpansionKind expansion)
        => _commands.IsEnabled(expansion) || _mail.CanDeliver(expansion);

    // ------------------------------------------------------------ catalogue ---

    private async Task<Result<RealmRecord>> ResolveRealmAsync(ExpansionKind expansion, CancellationToken ct)
    {
        // An expansion missing from the options dictionary is not blocked here; only one that is
        // listed with Enabled false fails, and it fails before any realm row is read.
        if (_options.Expansions.TryGetValue(expansion, out var options) && !options.Enabled)
            return Result.Fail<RealmRecord>(ErrorCodes.ShopExpansionDisabled, $"{expansion} is not enabled on this server.");

        // Prefer an enabled realm of the expansion; fall back to any of its rows.
        var realms = await _realms.GetByExpansionAsync(expansion, ct);
        var realm = realms.FirstOrDefault(r => r.Enabled) ?? realms.FirstOrDefault();
        // Without a realm row there is no realm id, and every product and category query is keyed
        // by realm id, so the shop cannot be read for this expansion.
        return realm is null
            ? Result.Fail<RealmRecord>(ErrorCodes.ShopRealmUnmapped, $"{expansion} has no row in realmlist, so its shop prices cannot be read.")
            : Result.Ok(realm);
    }

    public async Task<Result<ShopCatalogDto>> GetCatalogAsync(ShopCatalogQuery query, CancellationToken ct = default)
    {
        // Realm errors are passed on with their own code and message, retyped to the catalogue
        // result.
        var realmResult = await ResolveRealmAsync(query.Expansion, ct);
        if (!realmResult.IsSuccess) return Result.Fail<ShopCatalogDto>(realmResult.Code, realmResult.Error);
        var realm = realmResult.Value;
        // A null requested locale falls back to the configured default, and the normalized value
        // is both used for the queries and echoed in the result, so the caller sees which locale
        // was actually served.
        var locale = ShopLocales.Normalize(query.Locale ?? Shop.DefaultLocale);

        // Filtering, sorting and paging are left to the repository. Page and size in the result
        // come from its answer, not from the query, so any clamping it does is what the caller
        // sees.
        var products = await _shop.GetProductsAsync(new ShopProductQuery
        {
            RealmId = realm.Id, Locale = locale, CategoryId = query.CategoryId, Type = query.Type,
            Faction = query.Faction, Search = query.Search, Sort = query.Sort,
            Page = query.Page, PageSize = query.PageSize,
        }, ct);

        // Skipping categories avoids a second read; the result then carries an empty list rather
        // than null.
        IReadOnlyList<ShopCategoryDto> categories = Array.Empty<ShopCategoryDto>();
        if (query.IncludeCategories)
        {
            var rows = await _shop.GetCategoriesAsync(realm.Id, locale, ct);
            categories = BuildTree(rows);
        }

        return Result.Ok(new ShopCatalogDto
        {
            Expansion = query.Expansion, RealmId = realm.Id, RealmName = realm.Name, Locale = locale,
            Currency = Shop.Currency, Categories = categories,
            Products = products.Items.Select(MapProduct).ToList(),
            TotalProducts = products.Total, Page = products.Page, PageSize = products.PageSize,
        });
    }

    public async Task<Result<IReadOnlyList<ShopCategoryDto>>> GetCategoriesAsync(
        ExpansionKind expansion, string locale, CancellationToken ct = default)
    {
        // Same realm and locale resolution as GetCatalogAsync, returning only the pruned category
        // tree.
        var realmResult = await ResolveRealmAsync(expansion, ct);
        if (!realmResult.IsSuccess) return Result.Fail<IReadOnlyList<ShopCategoryDto>>(realmResult.Code, realmResult.Error);
        var rows = await _shop.GetCategoriesAsync(realmResult.Value.Id, ShopLocales.Normalize(locale ?? Shop.DefaultLocale), ct);
        return Result.Ok(BuildTree(rows));
    }

    public async Task<Result<ShopProductDto>> GetProductAsync(
        ExpansionKind expansion, int productId, string locale, CancellationToken ct = default)
    {
        var realmResult = await ResolveRealmAsync(expansion, ct);
        if (!realmResult.IsSuccess) return Result.Fail<ShopProductDto>(realmResult.Code, realmResult.Error);
        // The lookup is scoped to the realm, so an id that belongs to another expansion's store is
        // reported as not found.
        var product = await _shop.GetProductAsync(productId, realmResult.Value.Id, ShopLocales.Normalize(locale ?? Shop.DefaultLocale), ct);
        return product is null
            ? Result.Fail<ShopProductDto>(ErrorCodes.ShopProductNotFound, $"There is no product {productId} in the {expansion} store.")
            : Result.Ok(MapProduct(product));
    }

    /// <summary>
    /// Builds the category tree from flat rows: children are grouped by parent id and sorted by
    /// Sort, then by Name ignoring case, and the walk starts from parent id 0. Rows whose parent
    /// chain never reaches 0 do not appear. A category is dropped when it has no products and no
    /// surviving children, so a root with 0 products whose only child has 3 is kept, but if that
    /// child also had 0 and no children, both are dropped.
    /// </summary>
    private static IReadOnlyList<ShopCategoryDto> BuildTree(IReadOnlyList<ShopCategoryRecord> rows)
    {
        var byParent = rows.GroupBy(r => r.ParentId)
            .ToDictionary(g => g.Key, g => g.OrderBy(r => r.Sort).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList());

        List<ShopCategoryDto> Build(int parentId, HashSet<int> seen)
        {
            if (!byParent.TryGetValue(parentId, out var children)) return new List<ShopCategoryDto>();
            var result = new List<ShopCategoryDto>(children.Count);
            foreach (var row in children)
            {
                // The shared seen set stops cycles and repeats: a row whose id was already visited
                // anywhere in the walk is skipped, so a category that names itself as its parent
                // cannot recurse forever.
                if (!seen.Add(row.Id)) continue;
                var childTree = Build(row.Id, seen);
                // Children are built before this test so that an empty parent with non-empty
                // descendants is kept.
                if (row.ProductCount == 0 && childTree.Count == 0) continue;
                result.Add(new ShopCategoryDto
                {
                    Id = row.Id, ParentId = row.ParentId, Name = row.Name, Description = row.Description,
                    Sort = row.Sort, Faction = row.Faction, ProductCount = row.ProductCount, Children = childTree
                });
            }
            return result;
        }
        return Build(0, new HashSet<int>());
    }

    /// <summary>
    /// Maps a stored row to the public shape. The numeric Type column is cast straight to
    /// ShopProductType, and kind, delivery name and the character requirement are derived from it
    /// through ShopProductTypes. Rating is the stored sum divided by the count and rounded to two
    /// places (14 over 3 gives 4.67), and it is null when nobody has rated.
    /// </summary>
    private static ShopProductDto MapProduct(ShopProductRecord row)
    {
        var type = (ShopProductType)row.Type;
        return new ShopProductDto
        {
            Id = row.Id, CategoryId = row.CategoryId, CategoryName = row.CategoryName,
            Name = row.Name, Description = row.Description,
            Type = type, Kind = ShopProductTypes.KindName(type), Delivery = RouteName(ShopProductTypes.RouteFor(type)),
            ItemEntry = row.ItemEntry, Bonus = row.Bonus, Payload = row.Payload,
            Price = row.Price, ListPrice = row.ListPrice, DiscountPercent = row.DiscountPercent, KarmaPrice = row.KarmaPrice,
            Icon = row.Icon, Quality = row.Quality, DisplayId = row.DisplayId, Slot = row.Slot, Faction = row.Faction,
            RequiresCharacter = ShopProductTypes.RequiresCharacter(type, row.Payload),
            Purchases = row.Purchases,
            Rating = row.RatingCount > 0 ? Math.Round((double)row.RatingValue / row.RatingCount, 2) : null,
            AddedAt = row.AddedAt,
        };
    }

    /// <summary>
    /// Public names of the delivery routes; any route other than Mail or DirectDatabase is reported
    /// as queue.
    /// </summary>
    private static string RouteName(ShopDeliveryRoute route) => route switch
    {
        ShopDeliveryRoute.Mail => "mail",
        ShopDeliveryRoute.DirectDatabase => "direct",
        _ => "queue",
    };

    /// <summary>
    /// Receipt status codes: 1 is delivered and 2 is returned. The 0 that PurchaseAsync inserts,
    /// and any other value, read as pending.
    /// </summary>
    private static string StatusName(int status) => status switch { 1 => "delivered", 2 => "returned", _ => "pending" };

    // ------------------------------------------------------------- purchase ---

    /// <summary>محصول تا پایان خرید کجا باید برود، و چقدر می\u200Cشود.</summary>
    private sealed class PurchasePlan
    {
        public required ShopProductRecord Product { get; init; }
        public required ShopProductType Type { get; init; }
        public required ShopDeliveryRoute Route { get; init; }
        /// <summary>
        /// Total price in shop currency for the whole quantity, already checked to fit in an int.
        /// </summary>
        public required int Charge { get; init; }
        /// <summary>
        /// Final quantity, after the applied-once rule and the default of 1.
        /// </summary>
        public required int Quantity { get; init; }
        /// <summary>
        /// Set only when the product needs a character. The mail and direct delivery paths
        /// dereference it, so any plan routed to them must carry one.
        /// </summary>
        public CharacterOwnership? Character { get; init; }
        /// <summary>
        /// Set only for the guild rename service.
        /// </summary>
        public GuildOwnership? Guild { get; init; }
        /// <summary>
        /// Items to mail. It stays empty for gold, professions, services and boosts without gear.
        /// </summary>
        public IReadOnlyList<MailAttachment> Attachments { get; init; } = Array.Empty<MailAttachment>();
        /// <summary>
        /// Total copper for gold products (the per-unit payload times the quantity); 0 otherwise.
        /// </summary>
        public long Copper { get; init; }
        /// <summary>
        /// Level to set; 0 means no level change.
        /// </summary>
        public int TargetLevel { get; init; }
        /// <summary>
        /// Trimmed, lower-case service payload, matched by the switch in ApplyDirectAsync.
        /// </summary>
        public string ServiceKey { get; init; } = string.Empty;
        public string TargetName { get; init; } = string.Empty;
        public ProfessionSkill? Profession { get; init; }
        public int ProfessionRank { get; init; }
    }

    /// <summary>
    /// Checks a purchase against its product and settles everything delivery needs, in this order:
    /// quantity and charge, then the target character or guild, then the type-specific payload, and
    /// finally whether the route must fall back to the queue. It neither inserts the receipt nor
    /// debits the wallet, so any failure here leaves both untouched.
    /// </summary>
    private async Task<Result<PurchasePlan>> BuildPlanAsync(ShopPurchaseRequest request, ShopProductRecord product, CancellationToken ct)
    {
        // A non-positive configured limit means the built-in limit of 99 units per purchase.
        var maxQuantity = Shop.MaxQuantityPerPurchase <= 0 ? 99 : Shop.MaxQuantityPerPurchase;
        // A service, a profession or a boost whose gear does not scale with the quantity is applied once, so it is sold once.
        var appliedOnce = (ShopProductType)product.Type is ShopProductType.Service or ShopProductType.Profession
            || (ShopProductType)product.Type is ShopProductType.LevelBoost or ShopProductType.Bundle && (product.ItemEntry <= 0 || BoostTierFromBonus(product.Bonus) > 0);
        // A missing or non-positive requested quantity becomes 1, and so does every applied-once
        // product, whatever was asked. In the test above, && binds tighter than ||: a level boost
        // or bundle counts as applied once when it has no item entry or its bonus names a tier. So
        // a boost with bonus g2c1 and quantity 5 is sold as 1, while one whose gear is only an
        // item entry with no tier keeps quantity 5.
        var quantity = request.Quantity <= 0 || appliedOnce ? 1 : request.Quantity;
        // The limit is checked after the coercion, so applied-once products never fail it.
        if (quantity > maxQuantity)
            return Result.Fail<PurchasePlan>(ErrorCodes.ShopQuantityInvalid, $"One purchase may not exceed {maxQuantity} units; {quantity} were asked for.");

        // Multiplying in long before narrowing catches overflow. A price of 500 for 10 units is
        // 5000, while a product priced near int.MaxValue bought twice is refused instead of
        // wrapping to a negative charge.
        var rawCost = (long)product.Price * quantity;
        if (rawCost > int.MaxValue)
            return Result.Fail<PurchasePlan>(ErrorCodes.ShopAmountInvalid, "That quantity costs more than the wallet can represent.");
        var charge = (int)rawCost;

        // This is the type's default route; a mail route falls back to the queue at the end when
        // the expansion has no mail path.
        var type = (ShopProductType)product.Type;
        var route = ShopProductTypes.RouteFor(type);
        var payload = product.Payload;

        CharacterOwnership? character = null;
        GuildOwnership? guild = null;

        // Character resolution comes before the type switch because the level boost and bundle
        // cases read the character's level and class.
        if (ShopProductTypes.RequiresCharacter(type, payload))
        {
            var resolved = await ResolveCharacterAsync(request, ct);
            if (!resolved.IsSuccess) return Result.Fail<PurchasePlan>(resolved.Code, resolved.Error);
            character = resolved.Value;

            // Faction is compared against the character's race only for products marked for one
            // side.
            var factionError = CheckFaction(product.Faction, character.RaceId);
            if (factionError is not null)
                return Result.Fail<PurchasePlan>(ErrorCodes.ShopFactionMismatch, factionError);

            // The offline rule applies only to direct writes, and only when the option is on; mail
            // and queue routes accept an online character.
            if (route == ShopDeliveryRoute.DirectDatabase && Shop.RequireOfflineForDirectWrites && character.Online)
                return Result.Fail<PurchasePlan>(ErrorCodes.ShopCharacterOnline, $"{character.Name} has to be logged out before this can be applied.");
        }
        else if (type == ShopProductType.Service && payload.Trim().ToLowerInvariant() == "guildrename")
        {
            // This path is reached only for products that need no character. The guild id must be
            // positive and the account must lead that guild, and the resolved guild's name is what
            // the receipt and the delivery message show.
            if (request.GuildId <= 0)
                return Result.Fail<PurchasePlan>(ErrorCodes.ShopCharacterRequired, "A guild rename needs the guild it applies to.");
            var guildResult = await _ownership.ValidateGuildLeaderAsync(request.Expansion, request.GuildId, request.AccountId, ct);
            if (!guildResult.IsSuccess) return Result.Fail<PurchasePlan>(guildResult.Code, guildResult.Error);
            guild = guildResult.Value;
        }

        // ---- payload per product type ------------------------------------------------------------
        var copper = 0L;
        // These defaults mean nothing to do: no copper, no level, no service, no name, no
        // profession and no attachments. Each case below fills only its own fields.
        var targetLevel = 0;
        var serviceKey = string.Empty;
        var targetName = string.Empty;
        ProfessionSkill? profession = null;
        var professionRank = 0;
        IReadOnlyList<MailAttachment> attachments = Array.Empty<MailAttachment>();

        switch (type)
        {
            case ShopProductType.Gold:
            {
                // The payload holds copper per unit in invariant culture, so a payload of 100000
                // bought 3 times yields 300000 copper.
                if (!long.TryParse(payload.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var copperEach) || copperEach <= 0)
                    return Result.Fail<PurchasePlan>(ErrorCodes.ShopProductMisconfigured, $"Product {product.Id} sells gold but its payload is not an amount of copper.");
                copper = copperEach * quantity;
                // A total above this fixed ceiling is refused before any charge.
                if (copper > 99999999999L)
                    return Result.Fail<PurchasePlan>(ErrorCodes.ShopQuantityInvalid, "That much gold cannot be sent in one mail.");
                break;
            }
            case ShopProductType.LevelBoost:
            {
                // The expansion cap is 0 when the expansion is not configured, which turns off
                // both the fallback and the clamp.
                var expansionLevel = _options.Expansions.TryGetValue(request.Expansion, out var exp) ? exp.MaxCharacterLevel : 0;
                // A positive level in the payload wins; otherwise the expansion cap is the target.
                // With a cap of 80, an empty payload boosts to 80, and a payload of 90 is clamped
                // to 80 below.
                if (int.TryParse(payload.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var level) && level > 0)
                    targetLevel = level;
                else if (expansionLevel > 0)
                    targetLevel = expansionLevel;
                else
                    return Result.Fail<PurchasePlan>(ErrorCodes.ShopProductMisconfigured, $"Product {product.Id} is a level boost but names no level.");
                if (expansionLevel > 0 && targetLevel > expansionLevel) targetLevel = expansionLevel;

                // A tier in the bonus adds its gear pack on top of the level set; otherwise the
                // product's own item, if any, rides along.
                var boostTier = BoostTierFromBonus(product.Bonus);
                // ResolveBoostPackAsync returns an empty list when the pack has no rows or no
                // class is known, so a tier product can still end up with no attachments.
                if (boostTier > 0)
                    attachments = await ResolveBoostPackAsync(request.Expansion, boostTier, character, ct);
                else if (product.ItemEntry > 0)
                {
                    var gear = await BuildAttachmentsAsync(request.Expansion, product.ItemEntry, quantity, ct);
                    if (!gear.IsSuccess) return Result.Fail<PurchasePlan>(gear.Code, gear.Error);
                    attachments = gear.Value;
                }

                // A boost that would give neither gear nor levels is refused before any charge: a
                // level 80 character buying a boost to 80 without gear fails here. The test is
                // skipped when no character was resolved.
                if (attachments.Count == 0 && character is not null && targetLevel <= character.Level)
                    return Result.Fail<PurchasePlan>(ErrorCodes.ShopProductUnavailable, $"{character.Name} is already level {character.Level}.");
                break;
            }
            case ShopProductType.Profession:
            {
                // The payload is an id, optionally followed by a colon and a rank. With a cap of
                // 450, x:300 gives rank 300, x:600 is clamped to 450, and a bare x or a
                // non-numeric rank gives the full cap.
                var spec = payload.Trim();
                var colon = spec.IndexOf(':');
                var id = colon >= 0 ? spec[..colon] : spec;
                var rank = colon >= 0 ? spec[(colon + 1)..] : string.Empty;
                var skill = ProfessionSkills.Resolve(id);
                // An id the server does not know is treated as a product setup error, not a buyer
                // error.
                if (skill is null)
                    return Result.Fail<PurchasePlan>(ErrorCodes.ShopProductMisconfigured, $"Product {product.Id} grants a profession but '{id}' is not one this server knows.");
                var cap = ProfessionSkills.SkillCap(request.Expansion);
                var skillRank = cap;
                if (int.TryParse(rank.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var requested) && requested > 0)
                    skillRank = Math.Min(requested, cap);
                profession = skill;
                professionRank = skillRank;
                break;
            }
            case ShopProductType.Service:
            {
                // Lower-casing here makes the service switch in ApplyDirectAsync case-insensitive;
                // an empty key is a setup error.
                serviceKey = payload.Trim().ToLowerInvariant();
                if (serviceKey.Length == 0)
                    return Result.Fail<PurchasePlan>(ErrorCodes.ShopProductMisconfigured, $"Product {product.Id} is a service but names none.");
                // Only the two rename services take the buyer's new name, which is trimmed and
                // passed on to the account service.
                var needsName = serviceKey is "rename" or "guildrename";
                if (needsName)
                {
                    if (string.IsNullOrWhiteSpace(request.NewName))
                        return Result.Fail<PurchasePlan>(ErrorCodes.ShopNameRequired, "This service needs the new name.");
                    targetName = request.NewName.Trim();
                }
                break;
            }
            case ShopProductType.Bundle:
            {
                // Geared boost: an optional level from the payload plus a tier pack from the bonus,
                // or the product's own item when the bonus names no tier.
                var expansionLevel = _options.Expansions.TryGetValue(request.Expansion, out var exp) ? exp.MaxCharacterLevel : 0;
                // Unlike a level boost, a bundle's level is optional: with no valid payload,
                // TargetLevel stays 0 and only gear is sent. A given level is clamped to the
                // expansion cap when one is configured.
                if (int.TryParse(payload.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var level) && level > 0)
                {
                    targetLevel = level;
                    if (expansionLevel > 0 && targetLevel > expansionLevel) targetLevel = expansionLevel;
                }
                var bundleTier = BoostTierFromBonus(product.Bonus);
                if (bundleTier > 0)
                {
                    // A bonus such as g1c4 keys the pack to class 4. A character of another class
                    // is refused with ShopProductUnavailable, and the pack is then resolved for
                    // the bonus class rather than the character's own, which leaves out the
                    // top-tier extras.
                    var packClass = BoostPackClassFromBonus(product.Bonus);
                    if (packClass > 0 && character is not null && character.ClassId != packClass)
                        return Result.Fail<PurchasePlan>(ErrorCodes.ShopProductUnavailable,
                            "این پک برای کلاسِ دیگری ساخته شده؛ کاراکترِ «" + character.Name + "» با کلاسِ این پک هم\u200Cخوان نیست.");
                    attachments = await ResolveBoostPackAsync(request.Expansion, bundleTier, character, packClass, ct);
                }
                else if (product.ItemEntry > 0)
                {
                    var gear = await BuildAttachmentsAsync(request.Expansion, product.ItemEntry, quantity, ct);
                    if (!gear.IsSuccess) return Result.Fail<PurchasePlan>(gear.Code, gear.Error);
                    attachments = gear.Value;
                }
                // A bundle must give something. With no level and no gear, including a tier pack
                // that resolved to no rows, the product is reported as misconfigured.
                if (targetLevel <= 0 && attachments.Count == 0)
                    return Result.Fail<PurchasePlan>(ErrorCodes.ShopProductMisconfigured, $"Product {product.Id} is a geared boost but carries neither a level nor an item.");
                break;
            }
            default:
            {
                // Every other type is treated as a plain item and needs an item entry;
                // BuildAttachmentsAsync splits the quantity into stacks.
                if (product.ItemEntry <= 0)
                    return Result.Fail<PurchasePlan>(ErrorCodes.ShopProductMisconfigured, $"Product {product.Id} is delivered as an item but names no item entry.");
                var gear = await BuildAttachmentsAsync(request.Expansion, product.ItemEntry, quantity, ct);
                if (!gear.IsSuccess) return Result.Fail<PurchasePlan>(gear.Code, gear.Error);
                attachments = gear.Value;
                break;
            }
        }

        // ---- downgrade routes for expansions that cannot mail -------------------------------------
        if (route == ShopDeliveryRoute.Mail && !CanMail(request.Expansion))
            route = ShopDeliveryRoute.Queue;
        else if (route == ShopDeliveryRoute.DirectDatabase)
        {
            // A direct boost or bundle that carries gear also falls back to the queue when mail is
            // impossible, because its gear goes out by mail before the level is set. Without gear,
            // the level set alone still runs directly.
            if (type is ShopProductType.Bundle or ShopProductType.LevelBoost && attachments.Count > 0 && !CanMail(request.Expansion))
                route = ShopDeliveryRoute.Queue;
        }

        // The plan carries the route as it may have been downgraded, and DeliverAsync and
        // PurchaseAsync both act on this value rather than on the type's default.
        return Result.Ok(new PurchasePlan
        {
            Product = product, Type = type, Route = route,
            Charge = charge, Quantity = quantity, Character = character, Guild = guild,
            Attachments = attachments, Copper = copper, TargetLevel = targetLevel,
            ServiceKey = serviceKey, TargetName = targetName, Profession = profession, ProfessionRank = professionRank,
        });
    }

    /// <summary>
    /// Finds the target character by guid, or by trimmed name when the guid is 0, then checks that
    /// it belongs to the account. Ownership error codes are translated to shop codes: not found and
    /// deleted both become ShopCharacterNotFound, an invalid character becomes
    /// ShopCharacterRequired, a foreign one becomes ShopCharacterNotOwned, and any other code
    /// passes through unchanged.
    /// </summary>
    private async Task<Result<CharacterOwnership>> ResolveCharacterAsync(
        ShopPurchaseRequest request, CancellationToken ct)
    {
        var guid = request.CharacterGuid;
        if (guid == 0)
        {
            if (string.IsNullOrWhiteSpace(request.CharacterName))
                return Result.Fail<CharacterOwnership>(ErrorCodes.ShopCharacterRequired, "This product is delivered to a character, so one has to be named.");
            // The name lookup is per expansion, and the guid it finds still goes through the
            // ownership check below.
            var character = await _characters.FindByNameAsync(request.Expansion, request.CharacterName.Trim(), ct);
            if (character is null)
                return Result.Fail<CharacterOwnership>(ErrorCodes.ShopCharacterNotFound, $"There is no character called {request.CharacterName.Trim()} on {request.Expansion}.");
            guid = character.Guid;
        }

        var owned = await _ownership.ValidateCharacterAsync(request.Expansion, guid, request.AccountId, ct);
        if (owned.IsSuccess) return owned;

        var code = owned.Code switch
        {
            ErrorCodes.CharacterNotFound => ErrorCodes.ShopCharacterNotFound,
            ErrorCodes.CharacterDeleted => ErrorCodes.ShopCharacterNotFound,
            ErrorCodes.CharacterInvalid => ErrorCodes.ShopCharacterRequired,
            ErrorCodes.NotOwner => ErrorCodes.ShopCharacterNotOwned,
            _ => owned.Code,
        };
        return Result.Fail<CharacterOwnership>(code, owned.Error);
    }

    /// <summary>
    /// Returns an error message, or null when the product is open to both sides (a faction other
    /// than 1 or 2), when the race maps to no team, or when the teams match. Team 0 is compared as
    /// faction 2 and team 1 as faction 1, so a product with faction 1 bought for a team-0 race gets
    /// the Alliance message.
    /// </summary>
    private static string? CheckFaction(int productFaction, int raceId)
    {
        if (productFaction is not (1 or 2)) return null;
        var team = WowStaticReference.TeamId(raceId);
        var characterFaction = team switch { 0 => 2, 1 => 1, _ => 0 };
        if (characterFaction == 0 || characterFaction == productFaction) return null;
        return productFaction == 1 ? "This product is for Alliance characters." : "This product is for Horde characters.";
    }

    /// <summary>
    /// Splits the quantity into stacks of the item's own stack size; one mail carries at most
    /// MaxMailAttachments stacks.
    /// </summary>
    private async Task<Result<IReadOnlyList<MailAttachment>>> BuildAttachmentsAsync(
        ExpansionKind expansion, int itemEntry, int quantity, CancellationToken ct)
    {
        // The item must exist in the expansion's templates; a missing entry is reported as a
        // product setup error.
        var item = await _items.GetAsync(expansion, itemEntry, ct);
        if (item is null)
            return Result.Fail<IReadOnlyList<MailAttachment>>(ErrorCodes.ShopProductMisconfigured, $"Item {itemEntry} does not exist in the {expansion} item_template.");

        // A non-positive stack size counts as 1, and the stack count rounds up: a stack size of 20
        // and a quantity of 45 give 3 stacks, of 20, 20 and 5.
        var stackSize = Math.Max(1, item.Stackable);
        var stacks = (quantity + stackSize - 1) / stackSize;
        // With a stack size of 20, the most one purchase can mail is 240; a larger quantity fails
        // before any charge.
        if (stacks > MaxMailAttachments)
            return Result.Fail<IReadOnlyList<MailAttachment>>(ErrorCodes.ShopQuantityInvalid,
                $"One mail carries at most {MaxMailAttachments} stacks of {stackSize}, " +
                $"so {stackSize * MaxMailAttachments} is the most that can be sent at once.");

        var attachments = new List<MailAttachment>(stacks);
        var remaining = quantity;
        // Every stack is full except possibly the last one.
        while (remaining > 0)
        {
            var count = Math.Min(stackSize, remaining);
            attachments.Add(new MailAttachment(itemEntry, count));
            remaining -= count;
        }

        return Result.Ok<IReadOnlyList<MailAttachment>>(attachments);
    }

    /// <summary>The boost tier named by the bonus: <c>pack1</c>–<c>pack3</c>, or the <c>gN</c> of a <c>gNcM</c> token; 0 when none.</summary>
    private static int BoostTierFromBonus(string? bonus)
    {
        // For example, pack2 gives 2, g3c4 gives 3, g5c1 gives 0 because only tiers 1 to 3 count,
        // and null or empty gives 0.
        var token = bonus?.Trim().ToLowerInvariant();
        switch (token)
        {
            case "pack1": return 1;
            case "pack2": return 2;
            case "pack3": return 3;
        }
        // bonuses like "g1c1" / "g3c4": the class is extracted via BoostPackClassFromBonus
        if (!string.IsNullOrEmpty(token) && token.Length >= 4 && token[0] == 'g' && char.IsDigit(token[1]) && token.IndexOf('c') > 1)
        {
            // Reached only when the second character is a digit and a c appears after it; that
            // digit is the tier.
            var tier = token[1] - '0';
            if (tier is >= 1 and <= 3) return tier;
        }
        return 0;
    }

    /// <summary>
    /// The character class a tier boost product is keyed to, taken from the <c>cN</c> bonus token
    /// (e.g. <c>g1c4</c> → 4). 0 when the bonus carries no class (then any character may use it).
    /// </summary>
    private static int BoostPackClassFromBonus(string? bonus)
    {
        var token = bonus?.Trim().ToLowerInvariant();
        // Only tokens that start with g and have at least four characters carry a class, so pack
        // tokens always give 0.
        if (string.IsNullOrEmpty(token) || token.Length < 4 || token[0] != 'g') return 0;
        var c = token.IndexOf('c');
        // The class is everything after the first c. So g1c11 gives 11, while g2c with nothing
        // after the c, or text that is not a positive number, gives 0.
        if (c <= 1 || c == token.Length - 1) return 0;
        return int.TryParse(token.AsSpan(c + 1), out var cls) && cls > 0 ? cls : 0;
    }

    /// <summary>
    /// This overload resolves the pack for the character's own class, which is the form that can
    /// add the top-tier extras.
    /// </summary>
    private Task<IReadOnlyList<MailAttachment>> ResolveBoostPackAsync(
        ExpansionKind expansion, int tier, CharacterOwnership? character, CancellationToken ct)
        => ResolveBoostPackAsync(expansion, tier, character, 0, ct);

    /// <summary>
    /// Resolves a tier-boost product's pack to mail attachments: the class gear set for the character's
    /// class, plus (for the top tier) one random bag and one random reagent.
    /// </summary>
    /// <param name="explicitClass">
    /// When non-zero the pack is resolved for this class instead of the character's own, and the
    /// top-tier extras are left out.
    /// </param>
    private async Task<IReadOnlyList<MailAttachment>> ResolveBoostPackAsync(
        ExpansionKind expansion, int tier, CharacterOwnership? character, int explicitClass, CancellationToken ct)
    {
        // Returns an empty list instead of failing for tier 0, for no class, or for a pack with no
        // rows; callers decide whether an empty result is an error.
        if (tier <= 0) return Array.Empty<MailAttachment>();
        // An explicit class wins, then the character's class. With neither, the pack cannot be
        // resolved.
        var classId = explicitClass > 0 ? explicitClass : character?.ClassId ?? 0;
        if (classId <= 0) return Array.Empty<MailAttachment>();

        var gearItems = await _shop.GetBoostPackAsync((int)expansion, tier, classId, ct);
        if (gearItems.Count == 0) return Array.Empty<MailAttachment>();

        var attachments = new List<MailAttachment>(gearItems.Count + 2);
        // A stored quantity of 0 or less is sent as 1.
        foreach (var item in gearItems)
            attachments.Add(new MailAttachment(item.ItemEntry, item.Quantity <= 0 ? 1 : item.Quantity));

        if (tier >= 3 && explicitClass == 0)
        {
            // The random bag and reagent only ride with a top-tier pack resolved for the character's own class.
            var expansionId = (int)expansion;
            // Selectors 1 and 2 pick the bag and the reagent named above. A null draw simply
            // leaves that extra out.
            var bag = await _shop.GetRandomBoostExtraAsync(expansionId, 1, ct);
            if (bag is not null) attachments.Add(new MailAttachment(bag.ItemEntry, 1));
            var reagent = await _shop.GetRandomBoostExtraAsync(expansionId, 2, ct);
            if (reagent is not null) attachments.Add(new MailAttachment(reagent.ItemEntry, 1));
        }

        return attachments;
    }

    // ------------------------------------------------------------ purchase ----

    public async Task<Result<ShopPurchaseResultDto>> PurchaseAsync(
        ShopPurchaseRequest request, CancellationToken ct = default)
    {
        // An account id of 0 or less is refused before anything is read.
        if (request.AccountId <= 0)
            return Result.Fail<ShopPurchaseResultDto>(ErrorCodes.ShopWalletMissing, "The purchase carried no account.");

        var realmResult = await ResolveRealmAsync(request.Expansion, ct);
        if (!realmResult.IsSuccess) return Result.Fail<ShopPurchaseResultDto>(realmResult.Code, realmResult.Error);
        var realm = realmResult.Value;
        // Purchases always read the product in the default locale, so the receipt note and the
        // messages use that name whatever the buyer's language.
        var locale = ShopLocales.Normalize(Shop.DefaultLocale);

        // A product missing for this realm is reported here as ShopProductUnavailable, unlike
        // ShopProductNotFound in GetProductAsync.
        var product = await _shop.GetProductAsync(request.ProductId, realm.Id, locale, ct);
        if (product is null)
            return Result.Fail<ShopPurchaseResultDto>(ErrorCodes.ShopProductUnavailable, $"Product {request.ProductId} is not on sale on {realm.Name}.");

        // All validation happens in the plan, before the wallet is read, so a rejected request
        // costs nothing.
        var planResult = await BuildPlanAsync(request, product, ct);
        if (!planResult.IsSuccess) return Result.Fail<ShopPurchaseResultDto>(planResult.Code, planResult.Error);
        var plan = planResult.Value;

        var walletResult = await _wallets.GetAsync(request.AccountId, ct);
        if (!walletResult.IsSuccess) return Result.Fail<ShopPurchaseResultDto>(walletResult.Code, walletResult.Error);
        var wallet = walletResult.Value;
        // This is only a pre-check. DebitAsync can still fail on its own, and that path marks the
        // receipt returned.
        if (wallet.Balance < plan.Charge)
            return Result.Fail<ShopPurchaseResultDto>(ErrorCodes.ShopInsufficientFunds,
                $"This costs {plan.Charge} {Shop.Currency} and the balance is {wallet.Balance}.");

        // Receipt row first: its id is the ledger reference, and a failed send leaves an audit
        // trail instead of vanishing.
        var receiptId = await _shop.InsertHistoryAsync(new ShopHistoryInsert
        {
            RealmId = realm.Id, AccountId = request.AccountId, BattlenetAccountId = wallet.BattlenetAccountId,
            CharacterGuid = plan.Character?.Guid ?? 0, CharacterLevel = plan.Character?.Level ?? 0,
            GuildName = plan.Guild?.Name ?? string.Empty,
            ItemEntry = plan.Product.ItemEntry, Bonus = plan.Product.Bonus, ProductId = plan.Product.Id,
            Count = plan.Quantity, Token = plan.Charge, Karma = 0, Status = 0,
        }, ct);

        // The receipt id is the ledger reference for both the debit and any refund, which ties
        // them to this receipt.
        var reference = receiptId.ToString(CultureInfo.InvariantCulture);
        var note = $"{plan.Product.Name} x{plan.Quantity}";

        // Free products are recorded but not ledgered.
        WalletMovement movement;
        // A zero charge never calls the wallet; the movement shows the balance unchanged and 0
        // moved.
        if (plan.Charge == 0)
            movement = new WalletMovement(request.AccountId, wallet.BattlenetAccountId, 0,
                wallet.Balance, wallet.Balance, 0);
        else
        {
            // If the debit fails, the receipt is marked returned and nothing is delivered.
            var debit = await _wallets.DebitAsync(request.AccountId, plan.Charge, LedgerEntryType.Purchase, reference, note, ct);
            if (!debit.IsSuccess)
            {
                await SafeReturnAsync(receiptId, ct);
                return Result.Fail<ShopPurchaseResultDto>(debit.Code, debit.Error);
            }
            movement = debit.Value;
        }

        // The audit row is written after the money moves and before delivery, so it records the
        // balance change even when delivery later fails. With no character, the faction column is
        // written as 2; otherwise it holds the race's team id.
        await SafeAuditAsync(new ShopPurchaseAudit
        {
            AccountId = request.AccountId, BattlenetAccountId = wallet.BattlenetAccountId,
            CharacterGuid = plan.Character?.Guid ?? 0, CharacterLevel = plan.Character?.Level ?? 0,
            ProductId = plan.Product.Id, BalanceInitial = movement.BalanceBefore, BalanceEnd = movement.BalanceAfter,
            CharacterRace = plan.Character?.RaceId ?? 0, CharacterFaction = plan.Character is null ? 2 : WowStaticReference.TeamId(plan.Character.RaceId),
        }, ct);

        // From here on the buyer has paid, and a failed delivery is reversed only as far as the
        // settings allow.
        var deliveryResult = await DeliverAsync(request, plan, ct);
        if (!deliveryResult.IsSuccess)
        {
            var refunded = false;
            // A refund is attempted only for a paid purchase and only when RefundOnDeliveryFailure
            // is on. A failed refund is logged with its code, and the buyer's message then makes
            // no claim that the currency was returned.
            if (plan.Charge > 0 && Shop.RefundOnDeliveryFailure)
            {
                var refund = await _wallets.CreditAsync(request.AccountId, plan.Charge, LedgerEntryType.Refund,
                    reference, $"Delivery failed: {note}", countAsDonation: false, ct);
                refunded = refund.IsSuccess;
                if (!refunded)
                    _log.LogError("Receipt {Receipt}: delivery failed and the refund of {Amount} to account {Account} also failed ({Code}).",
                        receiptId, plan.Charge, request.AccountId, refund.Code);
            }
            // The receipt is marked returned whether or not a refund happened.
            await SafeReturnAsync(receiptId, ct);
            _log.LogWarning("Receipt {Receipt}: product {Product} could not be delivered on {Expansion} ({Code}).",
                receiptId, plan.Product.Id, request.Expansion, deliveryResult.Code);
            return Result.Fail<ShopPurchaseResultDto>(deliveryResult.Code,
                refunded ? deliveryResult.Error + " Your " + Shop.Currency + " has been returned." : deliveryResult.Error);
        }

        var descriptor = deliveryResult.Value;
        // Queued deliveries stay pending on the receipt, while mail and direct ones are marked
        // delivered; the sales counter is raised in both cases.
        var pending = plan.Route == ShopDeliveryRoute.Queue;
        if (!pending) await SafeDeliveredAsync(receiptId, ct);
        await SafeStatisticAsync(plan.Product.Id, realm.Id, plan.Quantity, ct);

        // CreatedAt is the time of the response, not a value read from the receipt row.
        return Result.Ok(new ShopPurchaseResultDto
        {
            ReceiptId = receiptId, AccountId = request.AccountId, Expansion = request.Expansion, RealmId = realm.Id,
            ProductId = plan.Product.Id, ProductName = plan.Product.Name, Quantity = plan.Quantity,
            Charged = plan.Charge, BalanceBefore = movement.BalanceBefore, BalanceAfter = movement.BalanceAfter,
            Status = pending ? "pending" : "delivered",
            Deliveries = new List<ShopDeliveryDto> { descriptor },
            Message = descriptor.Message,
            CreatedAt = DateTimeOffset.UtcNow,
        });
    }

    /// <summary>
    /// Dispatches on the plan's route. Queue writes nothing here beyond the receipt already
    /// inserted and reports the item for the next login. Mail sends the gold, or the item stacks,
    /// in one mail. Every other route goes to ApplyDirectAsync. Mail failures are mapped through
    /// TranslateCommandFailure.
    /// </summary>
    private async Task<Result<ShopDeliveryDto>> DeliverAsync(
        ShopPurchaseRequest request, PurchasePlan plan, CancellationToken ct)
    {
        var kind = ShopProductTypes.KindName(plan.Type);
        // The target shown to the buyer is the character, else the guild, else empty.
        var target = plan.Character?.Name ?? plan.Guild?.Name ?? string.Empty;

        switch (plan.Route)
        {
            case ShopDeliveryRoute.Queue:
                return Result.Ok(new ShopDeliveryDto
                {
                    Kind = kind, Route = "queue", Status = "queued",
                    ItemEntry = plan.Product.ItemEntry, Quantity = plan.Quantity, GoldCopper = plan.Copper, Target = target,
                    AppliesAtNextLogin = true,
                    Message = "Recorded. It will be handed over on your next login.",
                });

            case ShopDeliveryRoute.Mail:
                // Gold always goes out as one money mail carrying the plan's total copper.
                if (plan.Type == ShopProductType.Gold)
                {
                    var money = await MailMoneyAsync(request.Expansion, plan.Character!, Shop.MailSubject, Shop.MailBody, plan.Copper, ct);
                    if (!money.IsSuccess) return Result.Fail<ShopDeliveryDto>(TranslateCommandFailure(money.Code), money.Error);
                    // The message shows whole gold by integer division, so 255000 copper reads as
                    // 25.
                    return Result.Ok(new ShopDeliveryDto
                    {
                        Kind = kind, Route = "mail", Status = "delivered",
                        GoldCopper = plan.Copper, Target = target,
                        Message = $"{plan.Copper / 10000} gold is in {target}'s mailbox.",
                    });
                }

                // Item mail is sent in a single call, not batched the way MailItemsChunkedAsync
                // does it.
                var mailed = await MailItemsAsync(request.Expansion, plan.Character!, Shop.MailSubject, Shop.MailBody, plan.Attachments, ct);
                if (!mailed.IsSuccess) return Result.Fail<ShopDeliveryDto>(TranslateCommandFailure(mailed.Code), mailed.Error);
                return Result.Ok(new ShopDeliveryDto
                {
                    Kind = kind, Route = "mail", Status = "delivered",
                    ItemEntry = plan.Product.ItemEntry, Quantity = plan.Quantity, Target = target,
                    Message = $"{plan.Quantity} x {plan.Product.Name} is in {target}'s mailbox.",
                });
        }

        return await ApplyDirectAsync(request, plan, kind, target, ct);
    }

    /// <summary>A disabled SOAP link makes the route unsupported; any other failure is a failed delivery.</summary>
    private static string TranslateCommandFailure(string code) => code == ErrorCodes.SoapDisabled ? ErrorCodes.ShopDeliveryUnsupported : ErrorCodes.ShopDeliveryFailed;

    /// <summary>
    /// Prefers the game command link, which addresses the character by name, and otherwise falls
    /// back to the mail delivery service, which addresses it by guid. A success through the command
    /// link reports the number of attachments sent.
    /// </summary>
    private async Task<Result<int>> MailItemsAsync(
        ExpansionKind expansion, CharacterOwnership character, string subject, string body,
        IReadOnlyList<MailAttachment> items, CancellationToken ct)
    {
        if (_commands.IsEnabled(expansion))
        {
            var sent = await _commands.SendItemsAsync(expansion, character.Name, subject, body, items, ct);
            return sent.IsSuccess ? Result.Ok(items.Count) : Result.Fail<int>(sent.Code, sent.Error);
        }
        return await _mail.SendItemsAsync(expansion, character.Guid, subject, body, items, ct);
    }

    /// <summary>
    /// Same choice of path as MailItemsAsync, for a money mail; a success through the command link
    /// reports 1.
    /// </summary>
    private async Task<Result<int>> MailMoneyAsync(
        ExpansionKind expansion, CharacterOwnership character, string subject, string body, long copper, CancellationToken ct)
    {
        if (_commands.IsEnabled(expansion))
        {
            var money = await _commands.SendMoneyAsync(expansion, character.Name, subject, body, copper, ct);
            return money.IsSuccess ? Result.Ok(1) : Result.Fail<int>(money.Code, money.Error);
        }
        return await _mail.SendMoneyAsync(expansion, character.Guid, subject, body, copper, ct);
    }

    /// <summary>
    /// Mails items in batches of <see cref="MaxMailAttachments"/> — a full boost pack's gear set
    /// plausibly exceeds the per-mail cap. Returns the total attachments mailed; if a later batch fails
    /// the earlier batches are already delivered and cannot be recalled automatically.
    /// </summary>
    private async Task<Result<int>> MailItemsChunkedAsync(
        ExpansionKind expansion, CharacterOwnership character, string subject, string body,
        IReadOnlyList<MailAttachment> items, CancellationToken ct)
    {
        // Up to MaxMailAttachments items go out as a single mail.
        if (items.Count <= MaxMailAttachments)
        {
            return await MailItemsAsync(expansion, character, subject, body, items, ct);
        }

        // For example, 30 attachments make 3 batches, of 12, 12 and 6, sent in order.
        var batches = (items.Count + MaxMailAttachments - 1) / MaxMailAttachments;
        var sentTotal = 0;
        for (var batchIndex = 0; batchIndex * MaxMailAttachments < items.Count; batchIndex++)
        {
            var start = batchIndex * MaxMailAttachments;
            var count = Math.Min(MaxMailAttachments, items.Count - start);
            var batch = new List<MailAttachment>(count);
            for (var i = 0; i < count; i++) batch.Add(items[start + i]);
            var result = await MailItemsAsync(expansion, character, subject, body, batch, ct);
            if (!result.IsSuccess)
            {
                // When the first batch fails, nothing was mailed, so only failures in later
                // batches are logged as partial deliveries.
                if (batchIndex > 0)
                {
                    _log.LogError(
                        "Boost pack to {Target}: batch {Batch} of {Total} failed ({Code}); {Delivered} attachment(s) were already mailed and cannot be recalled.",
                        character.Name, batchIndex + 1, batches, result.Code, sentTotal);
                }
                return Result.Fail<int>(result.Code, result.Error);
            }
            sentTotal += count;
        }
        return Result.Ok(sentTotal);
    }

    /// <summary>
    /// Direct routes. A level boost or bundle mails its gear first and then sets the level through
    /// the account service.
    /// </summary>
    private async Task<Result<ShopDeliveryDto>> ApplyDirectAsync(
        ShopPurchaseRequest request, PurchasePlan plan, string kind, string target, CancellationToken ct)
    {
        // The gear is mailed before the level is set, so a failed level set leaves the gear in the
        // mailbox. That case is logged and reported as ShopDeliveryFailed, and PurchaseAsync may
        // then refund the whole price.
        if (plan.Type is ShopProductType.LevelBoost or ShopProductType.Bundle)
        {
            if (plan.Attachments.Count > 0)
            {
                var mailed = await MailItemsChunkedAsync(request.Expansion, plan.Character!, Shop.MailSubject, Shop.MailBody, plan.Attachments, ct);
                if (!mailed.IsSuccess) return Result.Fail<ShopDeliveryDto>(TranslateCommandFailure(mailed.Code), mailed.Error);
            }

            var finalLevel = plan.Character!.Level;
            // The level is only ever raised. A target at or below the current level leaves the
            // character as it is, and the message reports the current level.
            if (plan.TargetLevel > plan.Character.Level)
            {
                var boost = await _accounts.BoostAsync(new CharacterBoostRequest
                {
                    AccountId = request.AccountId, Expansion = request.Expansion,
                    CharacterGuid = plan.Character.Guid, TargetLevel = plan.TargetLevel,
                }, ct);
                if (!boost.IsSuccess)
                {
                    _log.LogError("Geared boost {Product}: gear mailed to {Target} but the level set failed ({Code}).", plan.Product.Id, target, boost.Code);
                    return Result.Fail<ShopDeliveryDto>(ErrorCodes.ShopDeliveryFailed, boost.Error);
                }
                finalLevel = plan.TargetLevel;
            }

            // The reported route is mail when gear was sent, and direct when only the level
            // changed.
            var message = plan.Attachments.Count > 0
                ? $"{plan.Product.Name} is in {target}'s mailbox and {target} is now level {finalLevel}."
                : $"{target} is now level {finalLevel}.";
            return Result.Ok(new ShopDeliveryDto
            {
                Kind = kind, Route = plan.Attachments.Count > 0 ? "mail" : "direct", Status = "delivered",
                ItemEntry = plan.Product.ItemEntry, Quantity = plan.Quantity, Target = target, Message = message,
            });
        }

        if (plan.Type == ShopProductType.Profession)
        {
            // Missing profession fields would be sent as an empty name and id 0, but a plan built
            // for a profession product always sets them.
            var grant = await _accounts.GrantProfessionAsync(new ProfessionGrantRequest
            {
                AccountId = request.AccountId, Expansion = request.Expansion,
                CharacterGuid = plan.Character!.Guid, ProfessionName = plan.Profession?.Name ?? string.Empty,
                SkillId = plan.Profession?.SkillId ?? 0, LearnSpellId = plan.Profession?.LearnSpellId ?? 0,
                SkillRank = plan.ProfessionRank,
            }, ct);
            return Describe(grant, kind, target, plan,
                $"{target} has learned {plan.Profession?.Name} at skill {plan.ProfessionRank}.");
        }

        // Service keys are matched exactly against the lower-case payload. A key not listed here
        // fails with ShopDeliveryUnsupported after the charge, and PurchaseAsync handles that as a
        // failed delivery.
        switch (plan.ServiceKey)
        {
            case "rename":
            {
                var rename = await _accounts.RenameCharacterAsync(new CharacterRenameRequest
                {
                    AccountId = request.AccountId, Expansion = request.Expansion,
                    CharacterGuid = plan.Character!.Guid, NewName = plan.TargetName,
                }, ct);
                return Describe(rename, kind, target, plan, $"{target} will be renamed to {plan.TargetName} on the next login.");
            }
            case "racechange":
            {
                var race = await _accounts.RaceChangeAsync(new RaceChangeRequest
                {
                    AccountId = request.AccountId, Expansion = request.Expansion, CharacterGuid = plan.Character!.Guid,
                }, ct);
                return Describe(race, kind, target, plan, $"{target} may choose a new race on the next login.");
            }
            case "factionchange":
            {
                var faction = await _accounts.FactionChangeAsync(new FactionChangeRequest
                {
                    AccountId = request.AccountId, Expansion = request.Expansion, CharacterGuid = plan.Character!.Guid,
                }, ct);
                return Describe(faction, kind, target, plan, $"{target} may change faction on the next login.");
            }
            case "unstuck":
            {
                var unstuck = await _accounts.UnstuckAsync(new CharacterUnstuckRequest
                {
                    AccountId = request.AccountId, Expansion = request.Expansion, CharacterGuid = plan.Character!.Guid,
                }, ct);
                return Describe(unstuck, kind, target, plan, $"{target} has been moved to a safe place.");
            }
            case "guildrename":
            {
                // A guild rename acts on the guild from the plan rather than on a character.
                var rename = await _accounts.RenameGuildAsync(new GuildRenameRequest
                {
                    AccountId = request.AccountId, Expansion = request.Expansion,
                    GuildId = plan.Guild!.GuildId, NewName = plan.TargetName,
                }, ct);
                return Describe(rename, kind, target, plan, $"The guild is now called {plan.TargetName}.");
            }
            case "customize":
            {
                var customize = await _accounts.UnlockCustomizeAsync(new CharacterCustomizeRequest
                {
                    AccountId = request.AccountId, Expansion = request.Expansion, CharacterGuid = plan.Character!.Guid,
                }, ct);
                return Describe(customize, kind, target, plan, $"{target} may change appearance on the next login.");
            }
        }

        return Result.Fail<ShopDeliveryDto>(ErrorCodes.ShopDeliveryUnsupported,
            $"There is no way to deliver '{plan.ServiceKey}' on {request.Expansion}.");
    }

    /// <summary>
    /// Wraps an account-service outcome as a direct delivery. A failure becomes ShopDeliveryFailed
    /// with the service's own message; on success, the service's message is used unless it is
    /// blank, and then the fallback text is used.
    /// </summary>
    private static Result<ShopDeliveryDto> Describe(
        Result<AccountOperationResultDto> outcome, string kind, string target, PurchasePlan plan, string message)
    {
        if (!outcome.IsSuccess)
            return Result.Fail<ShopDeliveryDto>(ErrorCodes.ShopDeliveryFailed, outcome.Error);

        var value = outcome.Value;
        return Result.Ok(new ShopDeliveryDto
        {
            Kind = kind, Route = "direct", Status = "delivered", Quantity = plan.Quantity,
            Target = target, AppliesAtNextLogin = value.AppliesAtNextLogin,
            Message = string.IsNullOrWhiteSpace(value.Message) ? message : value.Message,
        });
    }

    // ------------------------------------------------------------- history ----

    public async Task<Result<PagedResult<ShopHistoryEntryDto>>> GetHistoryAsync(
        int accountId, string locale, PageRequest page, CancellationToken ct = default)
    {
        // Same account guard as PurchaseAsync.
        if (accountId <= 0)
            return Result.Fail<PagedResult<ShopHistoryEntryDto>>(ErrorCodes.ShopWalletMissing, "The request carried no account.");

        // Paging is done by the repository; the page, size and total are copied through unchanged.
        var history = await _shop.GetAccountHistoryAsync(accountId, ShopLocales.Normalize(locale ?? Shop.DefaultLocale), page, ct);

        // realm_id → expansion, from one realmlist read for the whole page
        var realms = await _realms.GetAllAsync(ct);
        // Realms with no expansion are left out, so history rows on those realms, or on realm ids
        // not in the list, get a null expansion.
        var expansions = new Dictionary<int, ExpansionKind>();
        foreach (var realm in realms)
            if (realm.Expansion is { } kind) expansions[realm.Id] = kind;

        // The Token and Count columns become Charged and Quantity, and StatusName turns the stored
        // status code into a name.
        var items = history.Items.Select(row => new ShopHistoryEntryDto
        {
            Id = row.Id, RealmId = row.RealmId,
            Expansion = expansions.TryGetValue(row.RealmId, out var kind) ? kind : null,
            ProductId = row.ProductId, ProductName = row.ProductName, ItemEntry = row.ItemEntry,
            Quantity = row.Count, Charged = row.Token, CharacterGuid = (long)row.CharacterGuid,
            Status = StatusName(row.Status), PurchasedAt = row.PurchasedAt,
        }).ToList();

        return Result.Ok(new PagedResult<ShopHistoryEntryDto>
        { Items = items, Page = history.Page, PageSize = history.PageSize, Total = history.Total });
    }

    // ------------------------------------------------ fire and forget writes ---

    // The purchase already happened by the time these run; a metrics row is not allowed to turn a
    // delivered item into a failed response.
    private async Task SafeDeliveredAsync(long receiptId, CancellationToken ct)
    {
        try { await _shop.MarkHistoryDeliveredAsync(receiptId, ct); }
        catch (Exception ex) { _log.LogError(ex, "Receipt {Receipt} was delivered but could not be marked.", receiptId); }
    }

    private async Task SafeReturnAsync(long receiptId, CancellationToken ct)
    {
        // Used both when the debit fails and when delivery fails, so a reversed receipt is marked
        // returned unless this write itself throws, which is only logged.
        try { await _shop.MarkHistoryReturnedAsync(receiptId, ct); }
        catch (Exception ex) { _log.LogError(ex, "Receipt {Receipt} was reversed but could not be marked.", receiptId); }
    }

    /// <summary>
    /// The balance audit row: the balance before and after each purchase. A failure is logged rather
    /// than thrown, since the debit has already happened.
    /// </summary>
    private async Task SafeAuditAsync(ShopPurchaseAudit audit, CancellationToken ct)
    {
        try { await _shop.InsertPurchaseHistoryAsync(audit, ct); }
        catch (Exception ex)
        {
            _log.LogError(ex, "The balance audit row for account {Account} product {Product} could not be written.",
                audit.AccountId, audit.ProductId);
        }
    }

    private async Task SafeStatisticAsync(int productId, int realmId, int quantity, CancellationToken ct)
    {
        // A counter failure is only logged as a warning, the mildest level among these helpers.
        try { await _shop.RecordPurchaseStatisticAsync(productId, realmId, quantity, ct); }
        catch (Exception ex) { _log.LogWarning(ex, "The purchase counter for product {Product} on realm {Realm} could not be raised.", productId, realmId); }
    }
}
