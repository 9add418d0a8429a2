/*
 * Runs a two-step token purchase against the payment gateway. StartAsync checks the wallet, turns
 * the requested tokens or money into a Rial price, asks the gateway for a payment ticket and
 * records an order keyed by the gateway's authority, then hands back the payment URL. VerifyAsync
 * is called later with that authority. It finds the caller's order and asks the gateway to confirm
 * the stored amount. Only the call whose TrySettleOrderAsync succeeds credits tokens through
 * IWalletService. Repeated or losing calls are answered from the stored order by
 * AlreadyDecidedAsync.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using EvdaNix.Api.Application.Abstractions.Persistence;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Configuration;
using EvdaNix.Api.Application.Dto.Shop;

namespace EvdaNix.Api.Infrastructure.Services;

/// <summary>
/// Lets a player buy tokens with money through the configured payment gateway. Top-up stays
/// switched off until the gateway is configured, and nothing is credited until the gateway
/// confirms the payment.
/// </summary>
public sealed class TopUpService(
    IWalletRepository wallet,
    IWalletService wallets,
    IPaymentGateway gateway,
    IOptions<EvdaNixOptions> options,
    ILogger<TopUpService> log) : ITopUpService
{
    private readonly IWalletRepository _wallet = wallet;
    private readonly IWalletService _wallets = wallets;
    private readonly IPaymentGateway _gateway = gateway;
    private readonly EvdaNixOptions _options = options.Value;
    private readonly ILogger<TopUpService> _log = log;

    private ShopOptions Shop => _options.Shop;

    /// <summary>Toman charged per token bought.</summary>
    private int TomanPerToken => Shop.TomanPerToken > 0 ? Shop.TomanPerToken : 1000;

    /// <summary>Rial per Toman; the gateway works in Rial.</summary>
    private int RialPerToman => Shop.Payment.RialPerToman > 0 ? Shop.Payment.RialPerToman : 10;

    /// <summary>
    /// Comes straight from the gateway. StartAsync and VerifyAsync both check it again, so a
    /// disabled gateway refuses before any database or gateway call.
    /// </summary>
    public bool IsEnabled => _gateway.IsConfigured;

    public async Task<Result<TopUpStartedDto>> StartAsync(TopUpRequest request, CancellationToken ct = default)
    {
        if (!_gateway.IsConfigured)
        {
            return Result.Fail<TopUpStartedDto>("SHOP_GATEWAY_DISABLED", "Top-up is not available on this server yet.");
        }

        // The wallet is looked up by game account id; null means the account has no linked wallet,
        // and no gateway call is made.
        WalletRecord? wallet = await _wallet.GetWalletAsync(request.AccountId, ct);
        if (wallet is null)
        {
            return Result.Fail<TopUpStartedDto>("SHOP_WALLET_MISSING",
                "This game account is not linked to a Battle.net account, so it has no wallet.");
        }

        // ResolveCoins returns 0 when nothing usable was asked for or the money amount is below
        // one token's price, which lands in this failure.
        int coins = ResolveCoins(request);
        if (coins <= 0)
        {
            return Result.Fail<TopUpStartedDto>("SHOP_AMOUNT_INVALID",
                $"The smallest top-up is one token, which costs {TomanPerToken} Toman.");
        }

        // The count is widened to long before multiplying so large counts cannot overflow int: 25
        // tokens at 1000 Toman per token is 25000 Toman, and at 10 Rial per Toman that is 250000
        // Rial, the amount the gateway charges.
        long amountToman = (long)coins * TomanPerToken;
        long amountRial = amountToman * RialPerToman;

        // Both gateway limits are inclusive. The Toman figures in the message use integer
        // division, so a Rial limit that is not a multiple of RialPerToman is shown rounded down.
        if (amountRial < _gateway.MinAmountRial || amountRial > _gateway.MaxAmountRial)
        {
            long minToman = _gateway.MinAmountRial / RialPerToman;
            long maxToman = _gateway.MaxAmountRial / RialPerToman;
            return Result.Fail<TopUpStartedDto>("SHOP_AMOUNT_INVALID",
                $"Top-up must be between {minToman} and {maxToman} Toman.");
        }

        // With no description from the player, it defaults to the token count and the configured
        // currency name, such as "25" followed by that name.
        string description = string.IsNullOrWhiteSpace(request.Description)
            ? $"{coins} {Shop.Currency}"
            : request.Description.Trim();

        // The gateway payment is requested first and the order is recorded with its authority
        // straight away. If that write fails, the authority is orphaned and logged as such.
        Result<PaymentTicket> ticket = await _gateway.RequestAsync(amountRial, description,
            request.Mobile, request.Email, ct);
        // A gateway refusal passes its code and error through unchanged; no order row exists yet,
        // so nothing needs undoing.
        if (!ticket.IsSuccess)
        {
            return Result.Fail<TopUpStartedDto>(ticket.Code, ticket.Error);
        }

        // The order id is generated locally and is separate from the gateway's authority, which is
        // what VerifyAsync later searches by.
        Guid orderId = Guid.NewGuid();
        try
        {
            // The order stores the Rial and Toman amounts and the coin count priced here.
            // VerifyAsync credits these stored values and verifies the stored Rial amount, never
            // values from the later request.
            await _wallet.InsertOrderAsync(new PaymentOrderInsert
            {
                Id = orderId,
                AccountId = wallet.AccountId,
                BattlenetAccountId = wallet.BattlenetAccountId,
                Gateway = _gateway.Name,
                Authority = ticket.Value.Authority,
                AmountRial = amountRial,
                AmountToman = amountToman,
                Coins = coins,
                Description = description,
            }, ct);
        }
        catch (Exception ex)
        {
            // Any exception from the insert is caught, so the caller always gets a failed Result
            // rather than an exception.
            _log.LogError(ex,
                "Could not record payment order {Order} for account {Account}; authority {Authority} is orphaned.",
                orderId, wallet.AccountId, ticket.Value.Authority);
            return Result.Fail<TopUpStartedDto>("SHOP_GATEWAY_ERROR",
                "The payment could not be started. Nothing was charged; please try again.");
        }

        _log.LogInformation(
            "Top-up started: order {Order}, account {Account}, {Coins} tokens for {Toman} Toman.",
            orderId, wallet.AccountId, coins, amountToman);

        // The player pays at PaymentUrl; the Authority returned here is what must be sent back to
        // VerifyAsync.
        return Result.Ok(new TopUpStartedDto
        {
            OrderId = orderId,
            Gateway = _gateway.Name,
            Authority = ticket.Value.Authority,
            PaymentUrl = ticket.Value.PaymentUrl,
            Coins = coins,
            AmountToman = amountToman,
            AmountRial = amountRial,
        });
    }

    public async Task<Result<TopUpResultDto>> VerifyAsync(TopUpVerifyRequest request, CancellationToken ct = default)
    {
        if (!_gateway.IsConfigured)
        {
            return Result.Fail<TopUpResultDto>("SHOP_GATEWAY_DISABLED", "Top-up is not available on this server yet.");
        }

        // A blank authority is rejected before any database lookup.
        if (string.IsNullOrWhiteSpace(request.Authority))
        {
            return Result.Fail<TopUpResultDto>("SHOP_ORDER_NOT_FOUND", "No authority token was supplied.");
        }

        PaymentOrderRecord? order = await _wallet.GetOrderByAuthorityAsync(request.Authority, ct);
        // An order belonging to another account gets the same answer as a missing one, so one
        // player cannot settle or inspect another player's order.
        if (order is null || order.AccountId != request.AccountId)
        {
            return Result.Fail<TopUpResultDto>("SHOP_ORDER_NOT_FOUND", "No payment attempt matches that reference.");
        }

        // Settling twice is the one bug that would cost real money. Everything past this point
        // is conditional on winning the status transition.
        if (!string.Equals(order.Status, "pending", StringComparison.OrdinalIgnoreCase))
        {
            // Orders that are no longer pending are not sent to the gateway again; the stored
            // outcome is returned.
            return await AlreadyDecidedAsync(order, ct);
        }

        // Verification uses the authority and Rial amount stored on the order.
        Result<PaymentVerification> verification = await _gateway.VerifyAsync(order.Authority, order.AmountRial, ct);
        if (!verification.IsSuccess)
        {
            // A gateway error leaves the order pending, so a later call can still verify it.
            return Result.Fail<TopUpResultDto>(verification.Code, verification.Error);
        }

        PaymentVerification answer = verification.Value;
        if (!answer.Paid)
        {
            // A payment the gateway reports as NOK is cancelled; any other unpaid outcome failed.
            bool cancelled = string.Equals(request.Status, "NOK", StringComparison.OrdinalIgnoreCase);
            // The unpaid outcome is stored with empty ref and card values, and the reply carries
            // the gateway's own message.
            await _wallet.TrySettleOrderAsync(order.Id,
                cancelled ? "canceled" : "failed",
                string.Empty, string.Empty, ct);
            return Result.Fail<TopUpResultDto>("SHOP_PAYMENT_NOT_VERIFIED", answer.Message);
        }

        // The gateway's reference and card number are stored together with the paid status. Only a
        // true result lets this call go on to credit, so concurrent verifications of one order
        // credit at most once.
        bool settled = await _wallet.TrySettleOrderAsync(order.Id, "paid", answer.RefId, answer.CardPan, ct);
        if (!settled)
        {
            // Another caller settled it between our read and our write. Their answer, read afresh, stands.
            return await AlreadyDecidedAsync(await _wallet.GetOrderByAuthorityAsync(order.Authority, ct) ?? order, ct);
        }

        // When the gateway returns no RefId, the authority stands in, so the ledger row and the
        // support message always carry a reference.
        string reference = string.IsNullOrWhiteSpace(answer.RefId)
            ? order.Authority
            : answer.RefId;

        // The coin count comes from the stored order. countAsDonation is passed through to the
        // wallet credit.
        Result<WalletMovement> credited = await _wallets.CreditAsync(order.AccountId, order.Coins,
            "topup", reference, $"{order.AmountToman} Toman via {order.Gateway}",
            countAsDonation: true, ct);

        if (!credited.IsSuccess)
        {
            // Money taken, tokens not given. The order is already marked paid, so this needs a
            // human, and the message has to say so rather than invite a second click and a
            // second charge.
            _log.LogError(
                "Top-up {Order} verified (ref {Ref}) but crediting {Coins} tokens to account {Account} failed: {Code} {Error}.",
                order.Id, answer.RefId, order.Coins, order.AccountId, credited.Code, credited.Error);
            // The wallet's error code is kept, but the text is replaced with a support instruction
            // naming the reference.
            return Result.Fail<TopUpResultDto>(credited.Code,
                $"Your payment went through but the wallet could not be credited. Contact support with reference {reference}.");
        }

        _log.LogInformation(
            "Top-up {Order} settled: account {Account} credited {Coins} tokens, balance {Before} to {After}.",
            order.Id, order.AccountId, order.Coins, credited.Value.BalanceBefore, credited.Value.BalanceAfter);

        // The balance shown is the credit's after-value, not a fresh read.
        return Result.Ok(new TopUpResultDto
        {
            OrderId = order.Id,
            Status = "paid",
            RefId = answer.RefId,
            CardPan = answer.CardPan,
            Coins = order.Coins,
            AmountToman = order.AmountToman,
            Balance = credited.Value.BalanceAfter,
            Message = answer.AlreadyVerified
                ? "This payment had already been verified at the gateway; the tokens are now in your wallet."
                : "Payment verified.",
        });
    }

    /// <summary>
    /// Answer for a settlement attempt that found the order already decided: paid gives back
    /// the balance; anything else is refused as already settled.
    /// </summary>
    private async Task<Result<TopUpResultDto>> AlreadyDecidedAsync(PaymentOrderRecord order, CancellationToken ct)
    {
        // Any status other than paid, whether failed, canceled or pending, returns an
        // already-settled failure that names that status.
        if (!string.Equals(order.Status, "paid", StringComparison.OrdinalIgnoreCase))
        {
            return Result.Fail<TopUpResultDto>("SHOP_ORDER_ALREADY_SETTLED",
                $"That payment attempt is marked {order.Status}.");
        }

        // The balance is read fresh by BattlenetAccountId, so it reflects any spending since the
        // credit; a null read is shown as 0.
        int? balance = await _wallet.GetBalanceAsync(order.BattlenetAccountId, ct);
        return Result.Ok(new TopUpResultDto
        {
            OrderId = order.Id,
            Status = "paid",
            RefId = order.RefId,
            CardPan = order.CardPan,
            Coins = order.Coins,
            AmountToman = order.AmountToman,
            Balance = balance ?? 0,
            Message = "This top-up was already credited.",
        });
    }

    /// <summary>
    /// Tokens the player asked for: either Coins directly, or a money amount converted at
    /// TomanPerToken. Rial is accepted; anything that is not a recognisable currency is read
    /// as Toman.
    /// </summary>
    private int ResolveCoins(TopUpRequest request)
    {
        // A positive Amount takes priority over Coins. For example, 250000 in Rial becomes 250000
        // / 10 = 25000 Toman, which buys 25 tokens at 1000 Toman each.
        if (request.Amount > 0)
        {
            long amountToman = IsRial(request.Currency) ? request.Amount / RialPerToman : request.Amount;
            // Integer division drops the remainder: 1500 Toman buys 1 token, and 999 Toman buys 0,
            // which StartAsync rejects.
            long coins = amountToman / TomanPerToken;
            // The result is clamped so a very large amount cannot wrap when cast to int; the
            // gateway's maximum then rejects it.
            return coins > int.MaxValue ? int.MaxValue : (int)coins;
        }

        // A zero or negative Coins value becomes 0, the signal StartAsync treats as invalid.
        return request.Coins > 0 ? request.Coins : 0;
    }

    /// <summary>
    /// The currency is trimmed and matched without regard to case. Null or blank is treated as
    /// Toman.
    /// </summary>
    private static bool IsRial(string currency) =>
        !string.IsNullOrWhiteSpace(currency)
        && (currency.Trim().Equals("rial", StringComparison.OrdinalIgnoreCase)
            || currency.Trim().Equals("irr", StringComparison.OrdinalIgnoreCase)
            || currency.Trim().Equals("ir", StringComparison.OrdinalIgnoreCase));
}
