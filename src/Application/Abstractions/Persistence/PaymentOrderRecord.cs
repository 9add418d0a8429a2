namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>
/// Snapshot of a <c>payment_orders</c> row.
/// </summary>
public sealed record PaymentOrderRecord
{
    public Guid Id { get; init; }
    public int AccountId { get; init; }
    public int BattlenetAccountId { get; init; }
    /// <summary>Payment gateway/provider, e.g. <c>"zarinpal"</c>.</summary>
    public string Gateway { get; init; } = string.Empty;
    /// <summary>Gateway ticket (Zarinpal <c>Authority</c>).</summary>
    public string Authority { get; init; } = string.Empty;
    public long AmountRial { get; init; }
    public long AmountToman { get; init; }
    /// <summary>Coin balance the purchase grants on settlement.</summary>
    public int Coins { get; init; }
    /// <summary>Order status; starts as <c>pending</c>.</summary>
    public string Status { get; init; } = "pending";
    public string RefId { get; init; } = string.Empty;
    public string CardPan { get; init; } = string.Empty;
    public DateTimeOffset? CreatedAt { get; init; }
    public DateTimeOffset? SettledAt { get; init; }
}

/// <summary>Input for a single insert into <c>payment_orders</c>.</summary>
public sealed class PaymentOrderInsert
{
    public Guid Id { get; init; }
    public int AccountId { get; init; }
    public int BattlenetAccountId { get; init; }
    public string Gateway { get; init; } = "zarinpal";
    public string Authority { get; init; } = string.Empty;
    public long AmountRial { get; init; }
    public long AmountToman { get; init; }
    public int Coins { get; init; }
    public string Description { get; init; } = string.Empty;
}
