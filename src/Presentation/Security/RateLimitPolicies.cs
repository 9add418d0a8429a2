/*
 * Policy names, matched as exact strings wherever endpoints refer to them.
 */
namespace EvdaNix.Api.Presentation.Security;

public static class RateLimitPolicies
{
    public const string PublicRead = "public-read";
    public const string Write = "write";
}
