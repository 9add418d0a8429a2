/*
 * Numbering starts at 1, so default(ExpansionKind), which is zero, names no expansion.
 */
namespace EvdaNix.Api.Application.Constants;

/// <summary>
/// Expansion selector shared by the web app and the API.
/// </summary>
public enum ExpansionKind
{
    TBC = 1,
    WOTLK = 2,
    CATA = 3,
    MOP = 4,
    LEGION = 5,

    /// <summary>
    /// The names the static reference tables use for the expansion a class or race arrived in.
    /// </summary>
    Era = TBC,
    WotLK = WOTLK,
    Cataclysm = CATA,
    MoP = MOP,
    Legion = LEGION
}
