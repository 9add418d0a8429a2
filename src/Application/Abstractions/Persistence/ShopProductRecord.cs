/*
 * Holds one shop catalogue row as an immutable record. Every property is init-only, so a row is
 * fixed once built. Being a record, two rows with equal property values compare equal. The string
 * fields default to empty rather than null, so a row built without them still gives non-null
 * strings.
 */
namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>
/// A row of the shop catalogue, as the API needs it.
/// </summary>
public sealed record ShopProductRecord
{
    public int     Id              { get; init; }
    public int     CategoryId      { get; init; }
    public string  CategoryName    { get; init; } = string.Empty;
    public string  Name            { get; init; } = string.Empty;
    public string  Description     { get; init; } = string.Empty;
    public int     Type            { get; init; }
    public int     ItemEntry       { get; init; }
    public string  Bonus           { get; init; } = string.Empty;
    public string  Payload         { get; init; } = string.Empty;
    public string  Icon            { get; init; } = string.Empty;
    public int     Quality         { get; init; }
    public int     DisplayId       { get; init; }
    public int     Slot            { get; init; }
    public int     Faction         { get; init; }
    public int     ListPrice       { get; init; }
    public int     Price           { get; init; }
    public int     DiscountPercent { get; init; }
    public int     KarmaPrice      { get; init; }
    public int     Purchases       { get; init; }
    public int     RatingCount     { get; init; }
    public int     RatingValue     { get; init; }
    /// <summary>
    /// AddedAt is the only nullable field, so a row may carry no added time at all.
    /// </summary>
    public DateTimeOffset? AddedAt { get; init; }
}
