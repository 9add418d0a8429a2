/*
 * Mail delivery keyed by the receiver's character GUID: CanDeliver gates an expansion, then
 * SendItemsAsync or SendMoneyAsync writes one mail carrying attachments or copper and returns an
 * int in its Result.
 */
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Application.Abstractions.Services;

/// <summary>
/// Offline delivery by mail. The receiver may be offline or the server may be
/// down; either way the mail is stored in the characters database and it is
/// delivered on next login.
/// </summary>
public interface IShopMailDelivery
{
    bool CanDeliver(ExpansionKind expansion);

    Task<Result<int>> SendItemsAsync(
        ExpansionKind expansion, ulong receiverGuid, string subject, string body,
        IReadOnlyList<MailAttachment> items, CancellationToken ct = default);

    /// <summary>
    /// Money is a long count of copper, not a larger unit.
    /// </summary>
    Task<Result<int>> SendMoneyAsync(
        ExpansionKind expansion, ulong receiverGuid, string subject, string body,
        long copper, CancellationToken ct = default);
}
