/*
 * Lets talent-reading code choose how a stored talent value is resolved: looked up in Talent.dbc,
 * or used directly as a spell id.
 */
namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>
/// Describes what a <c>talents_1[i].talent</c> value from the AzerothCore characters.talent
/// blob actually refers to. Native AzerothCore (and the EvdaNix WotLK patchset) stores
/// TalentID — resolved against <c>Talent.dbc[Id]</c>. Classic CMaNGOS / MaNGOS-era blobs
/// store a SpellID directly without a TalentID indirection.
/// </summary>
public enum TalentIdKind
{
    TalentDbcId,
    SpellId
}
