/*
 * The locales the shop's text columns exist for. Normalize turns a requested locale into one of
 * them, so it can be spliced into a column name; anything else falls back to us.
 */
namespace EvdaNix.Api.Application.Constants;

public static class ShopLocales
{
    private static readonly string[] All =
        ["us", "gb", "kr", "fr", "de", "cn", "tw", "es", "mx", "ru", "pt", "br", "it", "ua", "fa"];

    public static string Normalize(string? locale)
    {
        var l = locale?.Trim().ToLowerInvariant();
        return l is not null && All.Contains(l) ? l : "us";
    }
}
