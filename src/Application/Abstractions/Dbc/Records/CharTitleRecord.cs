/*
 * Holds one title row as init-only values. It keeps separate male and female names plus a mask id,
 * and both names default to empty strings.
 */
namespace EvdaNix.Api.Application.Abstractions.Dbc.Records;

/// <summary>
/// Typed projection of CharTitles.dbc (engine columns: namemale, namefemale, maskid).
/// </summary>
public sealed class CharTitleRecord
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;          // male / primary name
    public string NameFemale { get; init; } = string.Empty;    // female variant
    public int MaskId { get; init; }
}
