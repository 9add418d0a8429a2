/*
 * The reasons the shop writes on its wallet ledger rows.
 */
namespace EvdaNix.Api.Application.Constants;

public static class LedgerEntryType
{
    public const string Purchase = "purchase";
    public const string Refund = "refund";
}
