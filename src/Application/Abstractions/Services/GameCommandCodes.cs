/*
 * Fixed failure codes for game commands. The addon matches these exact strings, so changing a
 * value breaks its translation of that failure.
 */
namespace EvdaNix.Api.Application.Abstractions.Services;

/// <summary>
/// Structured error codes surfaced by <see cref="IGameCommandService"/> so the
/// in-game addon can translate each failure into a localizable WoW message. Never carries
/// server internals (host/port/user) — unlike the generic <c>BAD_GATEWAY</c> it replaces.
/// </summary>
public static class GameCommandCodes
{
    public const string Disabled = "SOAP_DISABLED";
    public const string Failed = "SOAP_FAILED";
    public const string CommandInvalid = "SOAP_COMMAND_INVALID";
}
