/*
 * Mail is zero, so an unset route defaults to Mail.
 */
namespace EvdaNix.Api.Application.Constants;

/// <summary>
/// How goods reach the game.
/// </summary>
public enum ShopDeliveryRoute
{
    Mail = 0,

    DirectDatabase = 1,

    Queue = 2
}
