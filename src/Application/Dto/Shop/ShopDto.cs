/*
 * Defines the shop's wire shapes: a purchase request and its result with per-delivery outcomes,
 * purchase history, the token wallet and its transactions, a two-step payment top-up, and a paged
 * catalogue with a nested category tree. Request classes use settable properties for binding,
 * while replies are init-only and mark their key members required. Balances, prices and charges
 * are ints, while money amounts in the top-up and delivered gold use long. The Authority string
 * appears both in the reply that starts a top-up and in the request that verifies one.
 */
using System.ComponentModel.DataAnnotations;
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Application.Dto.Shop;

/// <summary>Request payload for buying a product.</summary>
public sealed class ShopPurchaseRequest
{
    public int AccountId { get; set; }
    public int ProductId { get; set; }
    /// <summary>
    /// Defaults to CATA, so a body that omits the expansion binds as CATA.
    /// </summary>
    public ExpansionKind Expansion { get; set; } = ExpansionKind.CATA;

    /// <summary>
    /// The target fields are all optional: CharacterGuid and GuildId stay 0, and the names stay
    /// null, when they are not sent.
    /// </summary>
    public ulong CharacterGuid { get; set; }
    public string? CharacterName { get; set; }
    public int GuildId { get; set; }
    public string? NewName { get; set; }
    /// <summary>
    /// Defaults to 1, so a body without Quantity binds as a single unit. Nothing in this class
    /// rejects 0 or negative values.
    /// </summary>
    public int Quantity { get; set; } = 1;
}

public sealed class ShopDeliveryDto
{
    public required string Kind { get; init; }
    public required string Route { get; init; }
    public required string Status { get; init; }
    public int ItemEntry { get; init; }
    public int Quantity { get; init; }
    public long GoldCopper { get; init; }
    public bool AppliesAtNextLogin { get; init; }
    public string Target { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

public sealed class ShopPurchaseResultDto
{
    public required long ReceiptId { get; init; }
    public required int AccountId { get; init; }
    public required ExpansionKind Expansion { get; init; }
    public required int RealmId { get; init; }
    public required int ProductId { get; init; }
    public required string ProductName { get; init; }
    public required int Quantity { get; init; }
    /// <summary>
    /// Charged and both balances are ints. The class does not check that BalanceAfter equals
    /// BalanceBefore minus Charged.
    /// </summary>
    public required int Charged { get; init; }
    public required int BalanceBefore { get; init; }
    public required int BalanceAfter { get; init; }
    public required string Status { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a result with no deliveries serializes an empty list rather
    /// than null.
    /// </summary>
    public IReadOnlyList<ShopDeliveryDto> Deliveries { get; init; } = Array.Empty<ShopDeliveryDto>();
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// UtcNow is read when the object is constructed, so an initializer that omits CreatedAt stamps
    /// the moment the DTO is built.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}

public sealed class ShopHistoryEntryDto
{
    public required long Id { get; init; }
    public int RealmId { get; init; }
    /// <summary>
    /// Nullable here, unlike in the purchase result, so a history entry can carry no expansion.
    /// </summary>
    public ExpansionKind? Expansion { get; init; }
    public int ProductId { get; init; }
    public required string ProductName { get; init; }
    public int ItemEntry { get; init; }
    public int Quantity { get; init; }
    public int Charged { get; init; }
    public long CharacterGuid { get; init; }
    public required string Status { get; init; }
    public DateTimeOffset? PurchasedAt { get; init; }
}

public sealed class WalletDto
{
    public required int AccountId { get; init; }
    public required int BattlenetAccountId { get; init; }
    public string Email { get; init; } = string.Empty;
    public required int Balance { get; init; }
    public int Karma { get; init; }
    public int Donated { get; init; }
    public required string Currency { get; init; }
    /// <summary>
    /// Rate between toman and one wallet token; 0 when not set.
    /// </summary>
    public int TomanPerToken { get; init; }
}

public sealed class WalletTransactionDto
{
    public required long Id { get; init; }
    public required string Direction { get; init; }
    public required int Amount { get; init; }
    public int BalanceBefore { get; init; }
    public int BalanceAfter { get; init; }
    public required string Reason { get; init; }
    public string Reference { get; init; } = string.Empty;
    public string Note { get; init; } = string.Empty;
    public DateTimeOffset? CreatedAt { get; init; }
}

public sealed class TopUpStartedDto
{
    public required Guid OrderId { get; init; }
    public required string Gateway { get; init; }
    public required string Authority { get; init; }
    public required string PaymentUrl { get; init; }
    /// <summary>
    /// Coins, AmountToman and AmountRial are each set independently; this class does not compute
    /// one from another.
    /// </summary>
    public required int Coins { get; init; }
    public required long AmountToman { get; init; }
    public required long AmountRial { get; init; }
}

/// <summary>A top-up asked for either in tokens (Coins) or as an Amount of money in Currency.</summary>
public sealed class TopUpRequest
{
    public int AccountId { get; set; }
    /// <summary>
    /// Coins and Amount both default to 0 and Currency to empty. Nothing in this class enforces
    /// that exactly one of the two forms is given.
    /// </summary>
    public int Coins { get; set; }
    public long Amount { get; set; }
    public string Currency { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Mobile { get; set; }
    public string? Email { get; set; }
}

public sealed class TopUpVerifyRequest
{
    public int AccountId { get; set; }
    public string Authority { get; set; } = string.Empty;
    /// <summary>
    /// Optional, and null when the caller sends no status.
    /// </summary>
    public string? Status { get; set; }
}

public sealed class TopUpResultDto
{
    public required Guid OrderId { get; init; }
    public required string Status { get; init; }
    public string RefId { get; init; } = string.Empty;
    public string CardPan { get; init; } = string.Empty;
    public required int Coins { get; init; }
    public required long AmountToman { get; init; }
    public required int Balance { get; init; }
    public string Message { get; init; } = string.Empty;
}

/// <summary>One page of a realm's catalogue, with its category tree when asked for.</summary>
public sealed class ShopCatalogDto
{
    public required ExpansionKind Expansion { get; init; }
    public required int RealmId { get; init; }
    public required string RealmName { get; init; }
    public required string Locale { get; init; }
    public required string Currency { get; init; }
    /// <summary>
    /// Categories stays empty unless the tree was asked for, while Products holds only this page's
    /// slice.
    /// </summary>
    public IReadOnlyList<ShopCategoryDto> Categories { get; init; } = Array.Empty<ShopCategoryDto>();
    public IReadOnlyList<ShopProductDto> Products { get; init; } = Array.Empty<ShopProductDto>();
    /// <summary>
    /// TotalProducts counts across all pages, while Page and PageSize describe the slice in
    /// Products. None of these values are derived here.
    /// </summary>
    public long TotalProducts { get; init; }
    public int Page { get; init; }
    public int PageSize { get; init; }
}

public sealed class ShopCategoryDto
{
    public required int Id { get; init; }
    public int ParentId { get; init; }
    public required string Name { get; init; }
    public string Description { get; init; } = string.Empty;
    public int Sort { get; init; }
    public int Faction { get; init; }
    public int ProductCount { get; init; }
    /// <summary>
    /// Children nests ShopCategoryDto recursively to form the tree. ParentId points upward while
    /// Children points down, and the class does not keep the two in step.
    /// </summary>
    public IReadOnlyList<ShopCategoryDto> Children { get; init; } = Array.Empty<ShopCategoryDto>();
}

public sealed class ShopProductDto
{
    public required int Id { get; init; }
    public int CategoryId { get; init; }
    public string CategoryName { get; init; } = string.Empty;
    public required string Name { get; init; }
    public string Description { get; init; } = string.Empty;
    public ShopProductType Type { get; init; }
    public required string Kind { get; init; }
    public required string Delivery { get; init; }
    public int ItemEntry { get; init; }
    public string Bonus { get; init; } = string.Empty;
    public string Payload { get; init; } = string.Empty;
    /// <summary>
    /// Price, ListPrice, DiscountPercent and KarmaPrice are stored separately. Nothing here derives
    /// the discount from the two prices.
    /// </summary>
    public int Price { get; init; }
    public int ListPrice { get; init; }
    public int DiscountPercent { get; init; }
    public int KarmaPrice { get; init; }
    public string Icon { get; init; } = string.Empty;
    public int Quality { get; init; }
    public int DisplayId { get; init; }
    public int Slot { get; init; }
    public int Faction { get; init; }
    public bool RequiresCharacter { get; init; }
    public int Purchases { get; init; }
    /// <summary>
    /// Null when the product has no rating, which is different from a rating of 0.
    /// </summary>
    public double? Rating { get; init; }
    public DateTimeOffset? AddedAt { get; init; }
}
