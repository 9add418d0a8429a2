/*
 * Error codes for armory results, compared as plain strings. Several equal RankingCodes values, so
 * the code alone does not tell a client which service produced it.
 */
namespace EvdaNix.Api.Application.Constants;

public static class ArmoryCodes
{
    public const string ExpansionInvalid = "EXPANSION_INVALID";
    public const string ExpansionDisabled = "EXPANSION_DISABLED";
    public const string NameInvalid = "NAME_INVALID";
    public const string CharacterNotFound = "CHARACTER_NOT_FOUND";
    public const string GuildNotFound = "GUILD_NOT_FOUND";
    public const string ArenaTeamNotFound = "ARENA_TEAM_NOT_FOUND";
    public const string ArenaBracketInvalid = "ARENA_BRACKET_INVALID";
    public const string NotSupported = "NOT_SUPPORTED";
}
