/*
 * Groups settings for game data file loading, the in-game store and its mail delivery, wallet
 * top-up payments through ZarinPal, and per-expansion server settings. ShopOptions owns a
 * PaymentOptions, which owns ZarinPalOptions, so payment settings sit under the store settings.
 * Every nested object starts from its defaults even when configuration leaves it out.
 */
namespace EvdaNix.Api.Application.Configuration;

public sealed class DbcOptions
{
    public string RootPath { get; set; } = "DBC";
    public bool FailFastOnMissing { get; set; } = true;
    public bool ReloadOnChange { get; set; }
}

public sealed class ShopOptions
{
    public string Currency { get; set; } = "Pars Coin";
    public string DefaultLocale { get; set; } = "fa";
    public int MaxQuantityPerPurchase { get; set; } = 99;
    public uint DirectMailSenderGuid { get; set; }
    /// <summary>
    /// With the default RialPerToman of 10, one token at 1000 toman equals 10,000 rial.
    /// </summary>
    public int TomanPerToken { get; set; } = 1000;
    public string MailSubject { get; set; } = "EvdaNix Store";
    public string MailBody { get; set; } = "Thank you for your purchase. Enjoy!";
    public bool RefundOnDeliveryFailure { get; set; } = true;
    public bool RequireOfflineForDirectWrites { get; set; } = true;
    /// <summary>
    /// Counts in days and guid steps, not seconds or bytes.
    /// </summary>
    public int DirectMailItemGuidGap { get; set; } = 100000;
    public int DirectMailExpireDays { get; set; } = 30;
    public PaymentOptions Payment { get; set; } = new();
}

public sealed class PaymentOptions
{
    public bool Enabled { get; set; }
    public string Provider { get; set; } = "zarinpal";
    public int RialPerToman { get; set; } = 10;
    public ZarinPalOptions ZarinPal { get; set; } = new();
}

public sealed class ZarinPalOptions
{
    public string MerchantId { get; set; } = string.Empty;
    public bool Sandbox { get; set; } = true;
    public string CallbackUrl { get; set; } = string.Empty;
    /// <summary>
    /// Bounds are in toman: by default a top-up must be between 1,000 and 100,000,000.
    /// </summary>
    public long MinAmountToman { get; set; } = 1000;
    public long MaxAmountToman { get; set; } = 100_000_000;
    public string Description { get; set; } = "EvdaNix wallet top-up";
    public int TimeoutSeconds { get; set; } = 20;
    /// <summary>
    /// The gateway's API and pay-page addresses; left empty, ZarinPal's own (sandbox or live).
    /// </summary>
    public string ApiUrl { get; set; } = string.Empty;
    public string StartPayUrl { get; set; } = string.Empty;
}

public sealed class ExpansionOptions
{
    public bool Enabled { get; set; }
    public bool Default { get; set; }
    public string RealmlistName { get; set; } = string.Empty;
    public string Core { get; set; } = string.Empty;
    public int MaxCharacterLevel { get; set; }
    public SoapOptions Soap { get; set; } = new();
}
