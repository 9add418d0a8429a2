/*
 * Checks within one expansion that an account owns a character, given by its ulong GUID, or leads
 * a guild, and returns the ownership details in a Result.
 */
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Application.Abstractions.Services;

public interface ICharacterOwnershipValidator
{
    Task<Result<CharacterOwnership>> ValidateCharacterAsync(
        ExpansionKind expansion, ulong characterGuid, int accountId, CancellationToken ct = default);

    Task<Result<GuildOwnership>> ValidateGuildLeaderAsync(
        ExpansionKind expansion, int guildId, int accountId, CancellationToken ct = default);
}
