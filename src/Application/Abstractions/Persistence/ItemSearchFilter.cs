namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>
/// Optional filters for an item search. Every property is independent of the others.
/// </summary>
public sealed class ItemSearchFilter
{
    public string? Name { get; init; }
    public int? ClassId { get; init; }
    public int? SubclassId { get; init; }
    public int? Quality { get; init; }
    public int? InventoryType { get; init; }
    public int? MinItemLevel { get; init; }
    public int? MaxItemLevel { get; init; }
    public int? MinRequiredLevel { get; init; }
    public int? MaxRequiredLevel { get; init; }
}
