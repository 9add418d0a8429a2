/*
 * Shop error codes, each prefixed SHOP_ so they never equal the armory, ranking or realm codes.
 * They are grouped by stage: expansion, product, character, wallet, payment and delivery.
 */
namespace EvdaNix.Api.Application.Constants;

/// <summary>Stable error codes for the shop, so the website can branch without parsing messages.</summary>
public static class ShopCodes
{
    public const string ExpansionInvalid = "SHOP_EXPANSION_INVALID";
    public const string ExpansionDisabled = "SHOP_EXPANSION_DISABLED";
    public const string RealmUnmapped = "SHOP_REALM_UNMAPPED";

    /// <summary>
    /// Product-stage codes, including quantity and faction checks on the chosen product.
    /// </summary>
    public const string ProductNotFound = "SHOP_PRODUCT_NOT_FOUND";
    public const string ProductUnavailable = "SHOP_PRODUCT_UNAVAILABLE";
    public const string ProductMisconfigured = "SHOP_PRODUCT_MISCONFIGURED";
    public const string QuantityInvalid = "SHOP_QUANTITY_INVALID";
    public const string FactionMismatch = "SHOP_FACTION_MISMATCH";

    /// <summary>
    /// Target-character codes: none given, not found, owned by another account, or online.
    /// </summary>
    public const string CharacterRequired = "SHOP_CHARACTER_REQUIRED";
    public const string CharacterNotFound = "SHOP_CHARACTER_NOT_FOUND";
    public const string CharacterNotOwned = "SHOP_CHARACTER_NOT_OWNED";
    public const string CharacterOnline = "SHOP_CHARACTER_ONLINE";

    /// <summary>
    /// Wallet codes, ranging from a missing wallet to a balance that would overflow.
    /// </summary>
    public const string WalletMissing = "SHOP_WALLET_MISSING";
    public const string InsufficientFunds = "SHOP_INSUFFICIENT_FUNDS";
    public const string AmountInvalid = "SHOP_AMOUNT_INVALID";
    public const string BalanceOverflow = "SHOP_BALANCE_OVERFLOW";

    /// <summary>
    /// Gateway and order codes. OrderAlreadySettled is kept separate from OrderNotFound, so a
    /// repeated verification is distinguishable from an unknown order.
    /// </summary>
    public const string GatewayDisabled = "SHOP_GATEWAY_DISABLED";
    public const string GatewayError = "SHOP_GATEWAY_ERROR";
    public const string OrderNotFound = "SHOP_ORDER_NOT_FOUND";
    public const string OrderAlreadySettled = "SHOP_ORDER_ALREADY_SETTLED";
    public const string PaymentNotVerified = "SHOP_PAYMENT_NOT_VERIFIED";

    /// <summary>
    /// Delivery codes separate a pending delivery from a failed or unsupported one.
    /// </summary>
    public const string DeliveryPending = "SHOP_DELIVERY_PENDING";
    public const string DeliveryFailed = "SHOP_DELIVERY_FAILED";
    public const string DeliveryUnsupported = "SHOP_DELIVERY_UNSUPPORTED";

    /// <summary>
    /// Stands apart from the stage groups and is the only name-related code.
    /// </summary>
    public const string NameRequired = "SHOP_NAME_REQUIRED";
}
