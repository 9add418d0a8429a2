namespace EvdaNix.Api.Application.Constants;

// Central registry of shop product types and the payload keys that carry the
// per type parameters, so fulfilment can branch without stringly typed literals
// scattered across the codebase.
public static class ShopProductTypes
{
    // Service payload keys.
    public const string ServiceRename = "rename";
    public const string ServiceCustomize = "customize";
    public const string ServiceRaceChange = "racechange";
    public const string ServiceFactionChange = "factionchange";
    public const string ServiceUnstuck = "unstuck";
    public const string ServiceGuildRename = "guildrename";

    // How a product type is delivered. Keeping this as an explicit function
    // makes the routing decision easy to audit in one place rather than being
    // implied by whichever helper happens to be called downstream.
    public static ShopDeliveryRoute RouteFor(ShopProductType type)
    {
        return type switch
        {
            // In game objects that a character keeps are delivered by game mail.
            ShopProductType.Item
                or ShopProductType.Mount
                or ShopProductType.Pet
                or ShopProductType.Toy
                or ShopProductType.Transmog
                or ShopProductType.Gold => ShopDeliveryRoute.Mail,

            // Rows that are pure state on an existing account and character
            // become direct database writes.
            ShopProductType.LevelBoost
                or ShopProductType.Service
                or ShopProductType.Profession
                or ShopProductType.Bundle => ShopDeliveryRoute.DirectDatabase,

            // Everything else goes through the queue.
            _ => ShopDeliveryRoute.Queue
        };
    }

    // Whether a product targets a character. Every product does except a
    // guild rename service.
    public static bool RequiresCharacter(ShopProductType type, string payload)
    {
        if (type == ShopProductType.Service &&
            payload.Trim().Equals(ServiceGuildRename, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    // The lowercase kind string for a product type. Kept here so the enum and
    // its string form stay together.
    public static string KindName(ShopProductType type) => type switch
    {
        ShopProductType.Item => "item",
        ShopProductType.Gold => "gold",
        ShopProductType.LevelBoost => "levelboost",
        ShopProductType.Service => "service",
        ShopProductType.Mount => "mount",
        ShopProductType.Pet => "pet",
        ShopProductType.Title => "title",
        ShopProductType.Transmog => "transmog",
        ShopProductType.Profession => "profession",
        ShopProductType.Bundle => "bundle",
        ShopProductType.Toy => "toy",
        _ => "unknown"
    };
}
