/*
 * In-game mail and raw commands sent per expansion. IsEnabled lets callers check an expansion
 * before calling, and every other member yields a string inside a Result.
 */
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Application.Abstractions.Services;

/// <summary>Remote-console GM commands. Gated by per-expansion config.</summary>
public interface IGameCommandService
{
    bool IsEnabled(ExpansionKind expansion);

    Task<Result<string>> ExecuteAsync(ExpansionKind expansion, string command, CancellationToken ct = default);

    /// <summary>
    /// Addressed by character name, whereas IShopMailDelivery takes the receiver's GUID.
    /// </summary>
    Task<Result<string>> SendItemsAsync(ExpansionKind expansion, string characterName,
        string subject, string body, IReadOnlyList<MailAttachment> items, CancellationToken ct = default);

    /// <summary>
    /// The amount is a long count of copper.
    /// </summary>
    Task<Result<string>> SendMoneyAsync(ExpansionKind expansion, string characterName,
        string subject, string body, long copper, CancellationToken ct = default);

    Task<Result<string>> ServerInfoAsync(ExpansionKind expansion, CancellationToken ct = default);
}
