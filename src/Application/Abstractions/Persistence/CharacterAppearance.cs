namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>
/// Visual appearance bytes of a character. Skin, Face, HairStyle and
/// HairColor come from <c>player_bytes</c>, FacialStyle from
/// <c>player_bytes2</c>.
/// </summary>
public sealed record CharacterAppearance(
    int Skin,
    int Face,
    int HairStyle,
    int HairColor,
    int FacialStyle,
    int Tattoo,
    int Horn,
    int Blindfold)
{
    /// <summary>All-zero appearance.</summary>
    public static readonly CharacterAppearance Empty = new(0, 0, 0, 0, 0, 0, 0, 0);

    /// <summary>
    /// Unpacks the packed <c>player_bytes</c> / <c>player_bytes2</c>
    /// columns. Tattoo, Horn and Blindfold are always 0.
    /// </summary>
    public static CharacterAppearance FromPlayerBytes(long playerBytes, long playerBytes2) =>
        new(
            (int)(playerBytes & 0xFF),
            (int)((playerBytes >> 8) & 0xFF),
            (int)((playerBytes >> 16) & 0xFF),
            (int)((playerBytes >> 24) & 0xFF),
            (int)(playerBytes2 & 0xFF),
            0,
            0,
            0);
}
