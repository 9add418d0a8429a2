/*
 * The character and guild services the shop sells: rename, race, faction and appearance change,
 * unstuck, profession grant, level boost and guild rename, each on a character or guild the
 * account owns.
 */
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Dto.Account;

namespace EvdaNix.Api.Application.Abstractions.Services;

public interface IAccountService
{
    Task<Result<AccountOperationResultDto>> RenameCharacterAsync(CharacterRenameRequest request, CancellationToken ct = default);
    Task<Result<AccountOperationResultDto>> RaceChangeAsync(RaceChangeRequest request, CancellationToken ct = default);
    Task<Result<AccountOperationResultDto>> FactionChangeAsync(FactionChangeRequest request, CancellationToken ct = default);
    Task<Result<AccountOperationResultDto>> UnlockCustomizeAsync(CharacterCustomizeRequest request, CancellationToken ct = default);
    Task<Result<AccountOperationResultDto>> UnstuckAsync(CharacterUnstuckRequest request, CancellationToken ct = default);
    Task<Result<AccountOperationResultDto>> GrantProfessionAsync(ProfessionGrantRequest request, CancellationToken ct = default);
    Task<Result<AccountOperationResultDto>> BoostAsync(CharacterBoostRequest request, CancellationToken ct = default);
    Task<Result<AccountOperationResultDto>> RenameGuildAsync(GuildRenameRequest request, CancellationToken ct = default);
}
