/*
 * Declares two immutable results: a ticket pairing an authority string with a payment URL, and a
 * verification outcome.
 */

namespace EvdaNix.Api.Application.Abstractions.Services;

public sealed record PaymentTicket(string Authority, string PaymentUrl);

/// <summary>
/// Paid and AlreadyVerified are separate flags, and RefId and CardPan may be null.
/// </summary>
public sealed record PaymentVerification(
    bool Paid,
    bool AlreadyVerified,
    string? RefId,
    string? CardPan,
    int Code,
    string Message);
