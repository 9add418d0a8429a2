/*
 * The error codes one service reads from another under one name: the ownership check's codes, the
 * game command codes, and the shop's own codes of ShopCodes under a Shop prefix.
 */
using EvdaNix.Api.Application.Abstractions.Services;

namespace EvdaNix.Api.Application.Constants;

/// <summary>
/// Every value here is a compile-time constant, and each code below SoapDisabled takes its string
/// from ShopCodes, so a result code compared against either name matches the same text.
/// </summary>
public static class ErrorCodes
{
    /// <summary>
    /// These four ownership codes are literal strings of their own, while SoapDisabled and the Shop
    /// names copy another class's constant.
    /// </summary>
    public const string CharacterInvalid = "CHARACTER_INVALID";
    public const string CharacterNotFound = "CHARACTER_NOT_FOUND";
    public const string CharacterDeleted = "CHARACTER_DELETED";
    public const string NotOwner = "NOT_OWNER";
    /// <summary>
    /// Holds whatever GameCommandCodes.Disabled holds, so a change there carries over here when
    /// this is rebuilt.
    /// </summary>
    public const string SoapDisabled = GameCommandCodes.Disabled;

    /// <summary>
    /// Each Shop-prefixed name copies the ShopCodes constant with the same suffix, e.g.
    /// ShopWalletMissing holds ShopCodes.WalletMissing. A new shop code needs its own line here
    /// before other services can read it under this name.
    /// </summary>
    public const string ShopExpansionDisabled = ShopCodes.ExpansionDisabled;
    public const string ShopRealmUnmapped = ShopCodes.RealmUnmapped;
    public const string ShopProductNotFound = ShopCodes.ProductNotFound;
    public const string ShopProductUnavailable = ShopCodes.ProductUnavailable;
    public const string ShopProductMisconfigured = ShopCodes.ProductMisconfigured;
    public const string ShopQuantityInvalid = ShopCodes.QuantityInvalid;
    public const string ShopFactionMismatch = ShopCodes.FactionMismatch;
    public const string ShopCharacterRequired = ShopCodes.CharacterRequired;
    public const string ShopCharacterNotFound = ShopCodes.CharacterNotFound;
    public const string ShopCharacterNotOwned = ShopCodes.CharacterNotOwned;
    public const string ShopCharacterOnline = ShopCodes.CharacterOnline;
    public const string ShopWalletMissing = ShopCodes.WalletMissing;
    public const string ShopInsufficientFunds = ShopCodes.InsufficientFunds;
    public const string ShopAmountInvalid = ShopCodes.AmountInvalid;
    public const string ShopDeliveryFailed = ShopCodes.DeliveryFailed;
    public const string ShopDeliveryUnsupported = ShopCodes.DeliveryUnsupported;
    public const string ShopNameRequired = ShopCodes.NameRequired;
}
