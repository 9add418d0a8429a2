/*
 * Item is zero, so an unset type reads as Item. Values run without gaps up to Toy at 10.
 */
namespace EvdaNix.Api.Application.Constants;

/// <summary>What a shop row actually sells.</summary>
public enum ShopProductType
{
    Item = 0,

    Gold = 1,

    LevelBoost = 2,

    Service = 3,

    Mount = 4,

    Pet = 5,

    Title = 6,

    Transmog = 7,

    Profession = 8,

    Bundle = 9,

    Toy = 10
}
