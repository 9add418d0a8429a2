namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>
/// Dapper-shaped projection of one row of <c>shop_history</c> for the
/// repository layer.
/// </summary>
public sealed record ShopHistoryRecord(
    long Id,
    int RealmId,
    int ProductId,
    string ProductName,
    int ItemEntry,
    int Count,
    int Token,
    ulong CharacterGuid,
    int Status,
    DateTimeOffset? PurchasedAt);

/// <summary>
/// Dapper-shaped projection of one row of <c>boost_service_item</c>.
/// </summary>
public sealed record BoostPackItem(int ItemEntry, int Quantity, int Slot, int Kind);
