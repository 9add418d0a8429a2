/*
 * Holds one client item row as init-only integers, keyed by the item entry. Fields a build's file
 * lacks stay zero.
 */
namespace EvdaNix.Api.Application.Abstractions.Dbc.Records;

/// <summary>Typed projection of Item.dbc.</summary>
public sealed class ItemRecord
{
    public int Entry { get; init; }
    public int ClassId { get; init; }
    public int SubclassId { get; init; }
    public int SoundOverrideSubclass { get; init; }
    public int Material { get; init; }
    public int DisplayId { get; init; }
    public int InventoryType { get; init; }
    public int SheatheType { get; init; }
    public int IconFileDataId { get; init; }   // Legion: the icon is a file data id, not a display row
}
