/*
 * Builds one account's dashboard, keyed by account id, inside a Result.
 */
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Dto.Account;

namespace EvdaNix.Api.Application.Abstractions.Services;

public interface IDashboardService
{
    Task<Result<DashboardDto>> GetAsync(int accountId, CancellationToken ct = default);
}
