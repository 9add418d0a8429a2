/*
 * Points wallet per account: reads the balance and paged transactions, and moves points through
 * DebitAsync and CreditAsync. Each takes an int amount, a reason, and an optional reference and
 * note.
 */
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Dto.Shop;

namespace EvdaNix.Api.Application.Abstractions.Services;

public interface IWalletService
{
    Task<Result<WalletDto>> GetAsync(int accountId, CancellationToken ct = default);

    Task<Result<PagedResult<WalletTransactionDto>>> GetTransactionsAsync(
        int accountId, PageRequest page, CancellationToken ct = default);

    Task<Result<WalletMovement>> DebitAsync(
        int accountId, int amount, string reason, string? reference, string? note,
        CancellationToken ct = default);

    /// <summary>
    /// countAsDonation has no default, so every credit caller must choose it.
    /// </summary>
    Task<Result<WalletMovement>> CreditAsync(
        int accountId, int amount, string reason, string? reference, string? note,
        bool countAsDonation,
        CancellationToken ct = default);
}
