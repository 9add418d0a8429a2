/*
 * The character and guild services the shop sells. Where the expansion's world server console
 * (SOAP) is enabled, each runs as a console command naming the character or guild; otherwise it is
 * written straight into the expansion's characters database, which needs the character logged out
 * when RequireOfflineForDirectWrites is set. A profession is always written directly, since the
 * console has no command that sets another character's skill. Ownership is checked first.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Configuration;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Application.Dto.Account;
using EvdaNix.Api.Infrastructure.Persistence;

namespace EvdaNix.Api.Infrastructure.Services;

public sealed class AccountService(
    IGameCommandService commands,
    IExpansionConnectionFactory factory,
    ICharacterOwnershipValidator ownership,
    IOptions<EvdaNixOptions> options,
    ILogger<AccountService> log) : IAccountService
{
    // characters.at_login flags the game server acts on at the next login.
    private const int AtLoginCustomize = 8, AtLoginChangeFaction = 64, AtLoginChangeRace = 128;

    private readonly EvdaNixOptions _options = options.Value;

    /// <summary>
    /// Character names must be 2 to 12 letters with no spaces. The direct write joins characters to
    /// itself on the new name, so when another row already holds that name no row is updated, and
    /// ApplyAsync reports that nothing was changed.
    /// </summary>
    public Task<Result<AccountOperationResultDto>> RenameCharacterAsync(CharacterRenameRequest request, CancellationToken ct = default)
        => IsName(request.NewName, 12, spaces: false)
            ? OnCharacterAsync(request, "rename", name => $".character rename {name} {request.NewName}",
                """
                UPDATE `characters` c LEFT JOIN `characters` taken ON taken.`name` = @NewName
                   SET c.`name` = @NewName WHERE c.`guid` = @Guid AND taken.`guid` IS NULL
                """, new { request.NewName }, true, ct)
            : Task.FromResult(Result.Fail<AccountOperationResultDto>("NAME_INVALID", $"'{request.NewName}' is not a usable character name."));

    /// <summary>
    /// Reported as applying at next login on both paths. The direct path sets AtLoginChangeRace
    /// (128) in at_login.
    /// </summary>
    public Task<Result<AccountOperationResultDto>> RaceChangeAsync(RaceChangeRequest request, CancellationToken ct = default)
        => OnCharacterAsync(request, "racechange", name => $".character changerace {name}", AtLoginSql, new { Flag = AtLoginChangeRace }, true, ct);

    public Task<Result<AccountOperationResultDto>> FactionChangeAsync(FactionChangeRequest request, CancellationToken ct = default)
        => OnCharacterAsync(request, "factionchange", name => $".character changefaction {name}", AtLoginSql, new { Flag = AtLoginChangeFaction }, true, ct);

    public Task<Result<AccountOperationResultDto>> UnlockCustomizeAsync(CharacterCustomizeRequest request, CancellationToken ct = default)
        => OnCharacterAsync(request, "customize", name => $".character customize {name}", AtLoginSql, new { Flag = AtLoginCustomize }, true, ct);

    /// <summary>Sends the character to its home inn.</summary>
    public Task<Result<AccountOperationResultDto>> UnstuckAsync(CharacterUnstuckRequest request, CancellationToken ct = default)
        => OnCharacterAsync(request, "unstuck", name => $".unstuck {name} inn", """
            UPDATE `characters` c JOIN `character_homebind` h ON h.`guid` = c.`guid`
               SET c.`map` = h.`mapId`, c.`zone` = h.`zoneId`,
                   c.`position_x` = h.`posX`, c.`position_y` = h.`posY`, c.`position_z` = h.`posZ`
             WHERE c.`guid` = @Guid
            """, null, false, ct);

    /// <summary>
    /// command is null, so this always writes directly and is subject to the logged-out check; both
    /// statements run in one ExecuteAsync. GREATEST keeps a higher existing skill: a stored value
    /// of 300 with SkillRank 150 stays 300. INSERT IGNORE leaves an already-known spell in place.
    /// </summary>
    public Task<Result<AccountOperationResultDto>> GrantProfessionAsync(ProfessionGrantRequest request, CancellationToken ct = default)
        => OnCharacterAsync(request, "profession", null, """
            INSERT INTO `character_skills` (`guid`, `skill`, `value`, `max`) VALUES (@Guid, @SkillId, @SkillRank, @SkillRank)
                ON DUPLICATE KEY UPDATE `value` = GREATEST(`value`, @SkillRank), `max` = GREATEST(`max`, @SkillRank);
            INSERT IGNORE INTO `character_spell` (`guid`, `spell`, `active`, `disabled`) VALUES (@Guid, @LearnSpellId, 1, 0);
            """, new { request.SkillId, request.SkillRank, request.LearnSpellId }, false, ct);

    /// <summary>
    /// With atNextLogin false, a console run is reported as immediate. xp is reset to 0 only on the
    /// direct path.
    /// </summary>
    public Task<Result<AccountOperationResultDto>> BoostAsync(CharacterBoostRequest request, CancellationToken ct = default)
        => OnCharacterAsync(request, "boost", name => $".character level {name} {request.TargetLevel}",
            "UPDATE `characters` SET `level` = @TargetLevel, `xp` = 0 WHERE `guid` = @Guid", new { request.TargetLevel }, false, ct);

    /// <summary>
    /// Guild names must be 2 to 24 letters or spaces, and the account must lead the guild. The
    /// current name returned by that check goes into the console command, with both names in double
    /// quotes so that names with spaces stay whole.
    /// </summary>
    public async Task<Result<AccountOperationResultDto>> RenameGuildAsync(GuildRenameRequest request, CancellationToken ct = default)
    {
        if (!IsName(request.NewName, 24, spaces: true))
            return Result.Fail<AccountOperationResultDto>("NAME_INVALID", $"'{request.NewName}' is not a usable guild name.");
        var led = await ownership.ValidateGuildLeaderAsync(request.Expansion, request.GuildId, request.AccountId, ct).ConfigureAwait(false);
        if (!led.IsSuccess) return Result.Fail<AccountOperationResultDto>(led.Code, led.Error);

        var done = await ApplyAsync(request.Expansion, $".guild rename \"{led.Value!.Name}\" \"{request.NewName}\"",
            "UPDATE `guild` SET `name` = @NewName WHERE `guildid` = @GuildId", new { request.NewName, request.GuildId }, ct).ConfigureAwait(false);
        return done ?? Result.Ok(new AccountOperationResultDto
        {
            Success = true, Operation = "guildrename", Expansion = request.Expansion,
            AffectedEntityId = (ulong)request.GuildId, AffectedEntityName = request.NewName,
        });
    }

    /// <summary>
    /// OR-ing the flag keeps any at_login bits already set; for example, at_login 8 with Flag 128
    /// becomes 136.
    /// </summary>
    private const string AtLoginSql = "UPDATE `characters` SET `at_login` = `at_login` | @Flag WHERE `guid` = @Guid";

    /// <summary>
    /// char.IsLetter accepts letters from any alphabet, not only ASCII, while digits and
    /// punctuation fail. For example, "Ab" passes for a character, but "A1" and a single letter do
    /// not.
    /// </summary>
    private static bool IsName(string name, int maxLength, bool spaces)
        => name.Length >= 2 && name.Length <= maxLength && name.All(c => char.IsLetter(c) || (spaces && c == ' '));

    /// <summary>
    /// Checks the account owns the character, then runs the console command (null: none) or the
    /// direct write, which takes @Guid.
    /// </summary>
    private async Task<Result<AccountOperationResultDto>> OnCharacterAsync(
        CharacterOperationRequest request, string operation, Func<string, string>? command,
        string sql, object? args, bool atNextLogin, CancellationToken ct)
    {
        // Ownership is checked before anything else, and its failure code and message are passed
        // on unchanged.
        var owned = await ownership.ValidateCharacterAsync(request.Expansion, request.CharacterGuid, request.AccountId, ct).ConfigureAwait(false);
        if (!owned.IsSuccess) return Result.Fail<AccountOperationResultDto>(owned.Code, owned.Error);
        var character = owned.Value!;

        // The console path needs both a command and an enabled console. Otherwise the write goes
        // straight to the characters database, and only on that path can an online character stop
        // the operation.
        var soap = command is not null && commands.IsEnabled(request.Expansion);
        if (!soap && _options.Shop.RequireOfflineForDirectWrites && character.Online)
            return Result.Fail<AccountOperationResultDto>(ErrorCodes.ShopCharacterOnline, $"{character.Name} has to be logged out before this can be applied.");

        // The properties of args are copied in, and Guid is added from the validated character, so
        // every direct statement can use @Guid.
        var parameters = new DynamicParameters(args);
        parameters.Add("Guid", character.Guid);
        var done = await ApplyAsync(request.Expansion, soap ? command!(character.Name) : null, sql, parameters, ct).ConfigureAwait(false);
        // Direct writes are always reported as applying at next login. Console runs are reported
        // that way only when atNextLogin is set.
        return done ?? Result.Ok(new AccountOperationResultDto
        {
            Success = true, Operation = operation, Expansion = request.Expansion,
            AffectedEntityId = character.Guid, AffectedEntityName = character.Name,
            AppliesAtNextLogin = atNextLogin || !soap,
        });
    }

    /// <summary>Runs the command when the console is enabled, else the write; null on success, else the failure.</summary>
    private async Task<Result<AccountOperationResultDto>?> ApplyAsync(
        ExpansionKind expansion, string? command, string sql, object args, CancellationToken ct)
    {
        // IsEnabled is checked here as well, so RenameGuildAsync, which doesn't go through
        // OnCharacterAsync, gets the same console-or-direct choice.
        if (command is not null && commands.IsEnabled(expansion))
        {
            var ran = await commands.ExecuteAsync(expansion, command, ct).ConfigureAwait(false);
            return ran.IsSuccess ? null : Result.Fail<AccountOperationResultDto>(ran.Code, ran.Error);
        }

        try
        {
            await using var db = await factory.OpenAsync(ExpansionDatabase.Characters, expansion, ct).ConfigureAwait(false);
            var changed = await db.ExecuteAsync(new CommandDefinition(sql, args, cancellationToken: ct)).ConfigureAwait(false);
            // Zero affected rows counts as failure. Examples are an unstuck for a character with
            // no character_homebind row, or a rename to a name that is already taken.
            return changed > 0 ? null : Result.Fail<AccountOperationResultDto>(GameCommandCodes.Failed, "Nothing was changed in the characters database.");
        }
        catch (Exception ex)
        {
            // Any exception from opening the connection or writing, cancellation included, is
            // logged with the expansion and returned as a generic failure rather than rethrown.
            log.LogError(ex, "A direct characters database write failed on {Expansion}.", expansion);
            return Result.Fail<AccountOperationResultDto>(GameCommandCodes.Failed, "The characters database could not be written.");
        }
    }
}
