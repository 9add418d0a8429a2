/*
 * Error codes for realm results. ExpansionUnknown is a distinct value from EXPANSION_INVALID.
 */
namespace EvdaNix.Api.Application.Abstractions.Services;

public static class RealmCodes
{
    public const string NotFound = "REALM_NOT_FOUND";
    public const string ExpansionUnknown = "EXPANSION_UNKNOWN";
    public const string AuthUnreachable = "REALM_AUTH_UNREACHABLE";
}
