/*
 * Top-up in two steps: StartAsync begins a payment and VerifyAsync completes it. IsEnabled reports
 * whether the flow is offered.
 */
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Dto.Shop;

namespace EvdaNix.Api.Application.Abstractions.Services;

public interface ITopUpService
{
    bool IsEnabled { get; }

    Task<Result<TopUpStartedDto>> StartAsync(TopUpRequest request, CancellationToken ct = default);
    Task<Result<TopUpResultDto>> VerifyAsync(TopUpVerifyRequest request, CancellationToken ct = default);
}
