/*
 * One payment provider: RequestAsync opens a payment in rials and yields a ticket, and VerifyAsync
 * checks it by authority string and amount. IsConfigured and the min and max bounds describe the
 * provider itself.
 */
using EvdaNix.Api.Application.Common;

namespace EvdaNix.Api.Application.Abstractions.Services;

public interface IPaymentGateway
{
    string Name { get; }

    bool IsConfigured { get; }

    /// <summary>The gateway's own envelope, independent of policy.</summary>
    long MinAmountRial { get; }
    long MaxAmountRial { get; }

    Task<Result<PaymentTicket>> RequestAsync(long amountRial, string description,
        string? mobile, string? email, CancellationToken ct = default);

    Task<Result<PaymentVerification>> VerifyAsync(string authority, long amountRial,
        CancellationToken ct = default);
}
