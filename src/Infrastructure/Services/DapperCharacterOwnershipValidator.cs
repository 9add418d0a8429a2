/*
 * Checks, for one game-server edition at a time, whether an account owns a character or leads a
 * guild, with one repository doing every lookup. Each method runs its checks in a fixed order and
 * returns the first failure code it meets. If every check passes, it returns a success carrying
 * fields copied from the loaded record. Guild leadership is settled by finding which account owns
 * the guild's leader character.
 */
using EvdaNix.Api.Application.Abstractions.Persistence;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Infrastructure.Services;

/// <summary>
/// <see cref="ICharacterOwnershipValidator"/> backed by Dapper repositories.
/// Every check is scoped by <see cref="ExpansionKind"/>.
/// </summary>
public sealed class DapperCharacterOwnershipValidator : ICharacterOwnershipValidator
{
    private readonly ICharacterRepository _characters;

    public DapperCharacterOwnershipValidator(ICharacterRepository characters)
    {
        _characters = characters;
    }

    public async Task<Result<CharacterOwnership>> ValidateCharacterAsync(
        ExpansionKind expansion, ulong characterGuid, int accountId,
        CancellationToken ct = default)
    {
        // A guid of zero fails here before any repository call.
        if (characterGuid == 0)
            return Result.Fail<CharacterOwnership>("CHARACTER_INVALID", "Character guid is required.");

        var character = await _characters.GetByGuidAsync(expansion, characterGuid, ct).ConfigureAwait(false);
        if (character is null)
            return Result.Fail<CharacterOwnership>(
                "CHARACTER_NOT_FOUND",
                $"No character {characterGuid} on {expansion.ToUrlSlug()}.");

        // Ownership is checked before deletion, so another account's deleted character reports
        // NOT_OWNER, not CHARACTER_DELETED.
        if (character.AccountId != accountId)
            return Result.Fail<CharacterOwnership>("NOT_OWNER", "Account does not own this character.");

        if (character.IsDeleted)
            return Result.Fail<CharacterOwnership>(
                "CHARACTER_DELETED", "That character is deleted and cannot be modified.");

        return Result.Ok(new CharacterOwnership(
            expansion, character.Guid, character.Name, character.AccountId,
            character.RaceId, character.ClassId, character.Level, character.Online));
    }

    public async Task<Result<GuildOwnership>> ValidateGuildLeaderAsync(
        ExpansionKind expansion, int guildId, int accountId,
        CancellationToken ct = default)
    {
        // Zero and negative ids both fail as GUILD_INVALID without a lookup.
        if (guildId <= 0)
            return Result.Fail<GuildOwnership>("GUILD_INVALID", "Guild id is required.");

        var guild = await _characters.GetGuildAsync(expansion, guildId, ct).ConfigureAwait(false);
        if (guild is null)
            return Result.Fail<GuildOwnership>("GUILD_NOT_FOUND", "Guild not found.");

        // The guild row only names a leader character, so the owning account is looked up through
        // that character's guid; null means no owner account came back.
        var leaderAccount = await _characters
            .GetOwnerAccountIdAsync(expansion, guild.LeaderGuid, ct).ConfigureAwait(false);
        if (leaderAccount is null)
            return Result.Fail<GuildOwnership>(
                "GUILD_LEADER_MISSING", "The guild leader character no longer exists.");

        // For example, a leader character on account 7 checked against caller 9 fails as
        // NOT_LEADER.
        if (leaderAccount.Value != accountId)
            return Result.Fail<GuildOwnership>("NOT_LEADER", "You do not lead that guild.");

        return Result.Ok(new GuildOwnership(
            expansion, guild.Id, guild.Name, guild.LeaderGuid, leaderAccount.Value));
    }
}
