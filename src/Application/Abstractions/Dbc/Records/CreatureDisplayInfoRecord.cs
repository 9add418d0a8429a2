/*
 * Holds one creature display row as init-only values that are fixed once the object is built. The
 * texture and portrait strings default to empty rather than null, so readers test for emptiness
 * instead of null.
 */
namespace EvdaNix.Api.Application.Abstractions.Dbc.Records;

/// <summary>
/// Typed projection of CreatureDisplayInfo.dbc (engine columns: fileName, data0, scale, file0..file3).
/// </summary>
public sealed class CreatureDisplayInfoRecord
{
    public int Id { get; init; }
    public int ModelId { get; init; }  // CreatureModelData id — not projected from DBC by schema; set by service
    public float Scale { get; init; }
    public string Texture1 { get; init; } = string.Empty;
    public string Texture2 { get; init; } = string.Empty;
    public string Texture3 { get; init; } = string.Empty;
    public string PortraitTexture { get; init; } = string.Empty;
}
