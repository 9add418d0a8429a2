/*
 * Holds one item display row as immutable init-only values. The model, texture and icon strings
 * start empty rather than null, and GeosetGroup is kept as a plain integer.
 */
namespace EvdaNix.Api.Application.Abstractions.Dbc.Records;

/// <summary>
/// Typed projection of ItemDisplayInfo.dbc (engine columns: model0, model1, inv, geoset0, inv1..inv8).
/// </summary>
public sealed class ItemDisplayInfoRecord
{
    public int Id { get; init; }
    public string Model1 { get; init; } = string.Empty;
    public string Model2 { get; init; } = string.Empty;
    public string Texture { get; init; } = string.Empty;
    public string InventoryIcon { get; init; } = string.Empty;
    public int GeosetGroup { get; init; }
}
