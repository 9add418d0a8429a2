/*
 * Returns the health snapshot directly, not inside a Result. includeCounts defaults to true.
 */
using EvdaNix.Api.Application.Dto.Diagnostics;

namespace EvdaNix.Api.Application.Abstractions.Services;

public interface ISystemHealthService
{
    Task<SystemHealthDto> GetAsync(bool includeCounts = true, CancellationToken ct = default);
}
