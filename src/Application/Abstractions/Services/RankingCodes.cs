/*
 * Error code strings for ranking results. ExpansionInvalid, ExpansionDisabled and NotSupported
 * share values with ArmoryCodes, and BracketInvalid equals ArmoryCodes.ArenaBracketInvalid.
 */
namespace EvdaNix.Api.Application.Abstractions.Services;

public static class RankingCodes
{
    public const string ExpansionInvalid = "EXPANSION_INVALID";
    public const string ExpansionDisabled = "EXPANSION_DISABLED";
    public const string MetricUnknown = "RANKING_METRIC_UNKNOWN";
    public const string NotSupported = "NOT_SUPPORTED";
    public const string BracketInvalid = "ARENA_BRACKET_INVALID";
    public const string Unreachable = "RANKING_UNREACHABLE";
}
