/*
 * Describes one requested catalogue page. CategoryId, Type, Faction and Search may be left null,
 * unlike RealmId, which is a plain int.
 */
namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>One page of the shop catalogue, with its filters.</summary>
public sealed class ShopProductQuery
{
    public int    RealmId    { get; init; }
    public int?   CategoryId { get; init; }
    public int?   Type       { get; init; }
    public int?   Faction    { get; init; }
    public string? Search    { get; init; }
    /// <summary>
    /// Without initializers, a query asks for page 1 of size 25, sorted by "sort", in locale "us".
    /// </summary>
    public string  Sort      { get; init; } = "sort";
    public string  Locale    { get; init; } = "us";
    public int     Page      { get; init; } = 1;
    public int     PageSize  { get; init; } = 25;
}
