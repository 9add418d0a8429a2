/*
 * Opens and verifies payments against a remote gateway's JSON API and turns its replies into
 * Result values. RequestAsync and VerifyAsync each check the configuration first and build a
 * dictionary body holding the merchant id and amount. They pass that body to PostAsync, which
 * chooses the base URL and timeout and returns either the parsed JsonDocument or a failure. The
 * callers then read the gateway's numeric code with ReadCode, take fields with ReadString, and
 * build an operator message with Describe. Amounts are in Rial, and the configured limits in Toman
 * are multiplied by a conversion rate.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Options;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Configuration;

namespace EvdaNix.Api.Infrastructure.Payments;

/// <summary>
/// <see cref="IPaymentGateway"/> backed by ZarinPal's v4 REST API
/// (<c>payment.request</c> / <c>payment.verify</c>).
/// </summary>
public sealed class ZarinPalGateway : IPaymentGateway
{
    /// <summary>
    /// These are default bases, used only when the matching configured URL is empty, with the
    /// Sandbox flag choosing between them. Paths and authority tokens are appended with no
    /// separator, so each base ends in a slash.
    /// </summary>
    private const string LiveApi = "https://api.zarinpal.com/pg/v4/payment/";
    private const string SandboxApi = "https://sandbox.zarinpal.com/pg/v4/payment/";
    private const string LiveStartPay = "https://www.zarinpal.com/pg/StartPay/";
    private const string SandboxStartPay = "https://sandbox.zarinpal.com/pg/StartPay/";

    // 100 = successful, 101 = already verified.
    private const int CodeVerified = 100;
    /// <summary>
    /// VerifyAsync accepts both codes, while RequestAsync accepts only 100.
    /// </summary>
    private const int CodeAlreadyVerified = 101;

    private readonly IHttpClientFactory _http;
    private readonly EvdaNixOptions _options;
    private readonly ILogger<ZarinPalGateway> _log;

    public ZarinPalGateway(
        IHttpClientFactory http,
        IOptions<EvdaNixOptions> options,
        ILogger<ZarinPalGateway> log)
    {
        _http = http;
        // The options value is read once here and every setting below comes from this instance.
        _options = options.Value;
        _log = log;
    }

    private PaymentOptions Payment => _options.Shop.Payment;
    private ZarinPalOptions Merchant => _options.Shop.Payment.ZarinPal;

    /// <summary>
    /// A zero or negative configured rate falls back to 10. For example, a 1,000 Toman limit with
    /// rate 0 becomes 10,000 Rial instead of collapsing to zero.
    /// </summary>
    private int RialPerToman => Payment.RialPerToman > 0 ? Payment.RialPerToman : 10;

    public string Name => "zarinpal";

    /// <summary>
    /// Both public operations return SHOP_GATEWAY_DISABLED when this is false, before any request
    /// is built.
    /// </summary>
    public bool IsConfigured =>
        Payment.Enabled
        && !string.IsNullOrWhiteSpace(Merchant.MerchantId)
        && !string.IsNullOrWhiteSpace(Merchant.CallbackUrl);

    /// <summary>
    /// With MinAmountToman 1,000 at the default rate, this gives 10,000 Rial.
    /// </summary>
    public long MinAmountRial => Merchant.MinAmountToman * RialPerToman;
    public long MaxAmountRial => Merchant.MaxAmountToman * RialPerToman;

    public async Task<Result<PaymentTicket>> RequestAsync(
        long amountRial,
        string description,
        string? mobile,
        string? email,
        CancellationToken ct = default)
    {
        if (!IsConfigured)
            return Result.Fail<PaymentTicket>("SHOP_GATEWAY_DISABLED", "The payment gateway is not configured on this server.");

        // Both bounds are inclusive, so an amount equal to MinAmountRial or MaxAmountRial passes.
        if (amountRial < MinAmountRial || amountRial > MaxAmountRial)
            return Result.Fail<PaymentTicket>(
                "SHOP_AMOUNT_INVALID",
                $"Amount must be between {MinAmountRial} and {MaxAmountRial} Rial.");

        // A blank caller description is replaced by the configured one.
        var body = new Dictionary<string, object?>
        {
            ["merchant_id"] = Merchant.MerchantId,
            ["amount"] = amountRial,
            ["callback_url"] = Merchant.CallbackUrl,
            ["description"] = string.IsNullOrWhiteSpace(description) ? Merchant.Description : description,
        };

        // The metadata object is added only when at least one trimmed contact value is present, so
        // a request without contacts carries no metadata key.
        var metadata = new Dictionary<string, string>();
        if (!string.IsNullOrWhiteSpace(mobile)) metadata["mobile"] = mobile.Trim();
        if (!string.IsNullOrWhiteSpace(email)) metadata["email"] = email.Trim();
        if (metadata.Count > 0) body["metadata"] = metadata;

        var response = await PostAsync("request.json", body, ct);
        if (!response.IsSuccess)
            return Result.Fail<PaymentTicket>(response.Code, response.Error);

        // Disposing the document at the end of the method invalidates root, which is why every
        // needed string is extracted before returning.
        using var json = response.Value!;
        var root = json.RootElement;
        var code = ReadCode(root);

        // A non-success code still arrives as a parsed body, so this branch is where a gateway
        // refusal becomes a failed Result.
        if (code != CodeVerified)
        {
            return Result.Fail<PaymentTicket>(
                "SHOP_GATEWAY_ERROR",
                Describe(root, code, "The gateway refused to open the payment."));
        }

        // Even with code 100, a missing or empty authority is treated as a failure, because the
        // start-pay link cannot be built without it.
        var authority = ReadString(root, "data", "authority");
        if (string.IsNullOrWhiteSpace(authority))
            return Result.Fail<PaymentTicket>("SHOP_GATEWAY_ERROR", "The gateway accepted the request but returned no authority token.");

        // The authority becomes the last path segment of the redirect URL. A non-empty configured
        // StartPayUrl overrides both defaults.
        var startPay = Merchant.StartPayUrl is { Length: > 0 } url ? url : Merchant.Sandbox ? SandboxStartPay : LiveStartPay;
        return Result.Ok(new PaymentTicket(authority, startPay + authority));
    }

    public async Task<Result<PaymentVerification>> VerifyAsync(
        string authority,
        long amountRial,
        CancellationToken ct = default)
    {
        if (!IsConfigured)
            return Result.Fail<PaymentVerification>("SHOP_GATEWAY_DISABLED", "The payment gateway is not configured on this server.");

        // Unlike RequestAsync, no range check is applied to the amount here; only the authority
        // must be non-blank.
        if (string.IsNullOrWhiteSpace(authority))
            return Result.Fail<PaymentVerification>("SHOP_PAYMENT_NOT_VERIFIED", "No authority token was supplied.");

        var body = new Dictionary<string, object?>
        {
            ["merchant_id"] = Merchant.MerchantId,
            ["amount"] = amountRial,
            ["authority"] = authority.Trim(),
        };

        var response = await PostAsync("verify.json", body, ct);
        if (!response.IsSuccess)
            return Result.Fail<PaymentVerification>(response.Code, response.Error);

        using var json = response.Value!;
        var root = json.RootElement;
        var code = ReadCode(root);

        // Codes 100 and 101 count as accepted. Any other code, including the 0 returned for an
        // unreadable body, yields a declined result.
        var accepted = code is CodeVerified or CodeAlreadyVerified;
        if (!accepted)
        {
            // Not an error from the caller's point of view: return a declined
            // verification, not a failure.
            return Result.Ok(new PaymentVerification(
                false, false,
                string.Empty, string.Empty,
                code,
                Describe(root, code, "The payment was not completed.")));
        }

        // RefId and CardPan become empty strings when the data object lacks them, not nulls.
        return Result.Ok(new PaymentVerification(
            true,
            AlreadyVerified: code == CodeAlreadyVerified,
            RefId: ReadString(root, "data", "ref_id"),
            CardPan: ReadString(root, "data", "card_pan"),
            Code: code,
            Message: Describe(root, code, "Verified.")));
    }

    /// <summary>
    /// POSTs to the v4 API and returns the parsed JSON body.
    ///
    /// The HTTP status code is deliberately not treated as a transport error: the
    /// caller reads the gateway's own code out of the body.
    ///
    /// Only an unreachable gateway, a timeout, or a body this class cannot read
    /// fails outright.
    /// </summary>
    private async Task<Result<JsonDocument>> PostAsync(string path, Dictionary<string, object?> body, CancellationToken ct)
    {
        // A non-empty ApiUrl wins; otherwise the Sandbox flag picks the base.
        var baseUrl = Merchant.ApiUrl is { Length: > 0 } url ? url : Merchant.Sandbox ? SandboxApi : LiveApi;
        // A zero or negative configured timeout becomes 20 seconds.
        var timeout = Merchant.TimeoutSeconds <= 0 ? 20 : Merchant.TimeoutSeconds;

        try
        {
            var http = _http.CreateClient("zarinpal");
            // The timeout is applied to this client before its only request.
            http.Timeout = TimeSpan.FromSeconds(timeout);

            using var response = await http.PostAsJsonAsync(baseUrl + path, body, ct);
            // The status code is never checked; the body is read and parsed whatever the status.
            var raw = await response.Content.ReadAsStringAsync(ct);

            // An empty body fails here, and the numeric HTTP status goes into the message, for
            // example "(502)".
            if (string.IsNullOrWhiteSpace(raw))
                return Result.Fail<JsonDocument>("SHOP_GATEWAY_ERROR", $"The gateway returned an empty body ({(int)response.StatusCode}).");

            return Result.Ok(JsonDocument.Parse(raw));
        }
        catch (JsonException ex)
        {
            _log.LogError(ex, "ZarinPal {Path} returned a body that is not JSON.", path);
            return Result.Fail<JsonDocument>("SHOP_GATEWAY_ERROR", "The gateway returned a response this server could not read.");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            _log.LogWarning("ZarinPal {Path} timed out after {Timeout}s.", path, timeout);
            return Result.Fail<JsonDocument>("SHOP_GATEWAY_ERROR", "The gateway did not answer in time.");
        }
        catch (HttpRequestException ex)
        {
            _log.LogError(ex, "ZarinPal {Path} could not be reached.", path);
            return Result.Fail<JsonDocument>("SHOP_GATEWAY_ERROR", "The gateway could not be reached.");
        }
    }

    /// <summary>
    /// ZarinPal v4 reports its own code in two places: <c>data.code</c> on success
    /// and <c>errors.code</c> on failure. The body is authoritative.
    /// </summary>
    private static int ReadCode(JsonElement root)
    {
        // An array or scalar root yields 0, which neither caller treats as success.
        if (root.ValueKind != JsonValueKind.Object) return 0;

        // data.code takes precedence, so a body with both data and errors reports the data code.
        if (root.TryGetProperty("data", out var data)
            && data.ValueKind == JsonValueKind.Object
            && data.TryGetProperty("code", out var dataCode)
            && TryReadInt(dataCode, out var parsedDataCode))
        {
            return parsedDataCode;
        }

        if (root.TryGetProperty("errors", out var errors))
        {
            if (errors.ValueKind == JsonValueKind.Object
                && errors.TryGetProperty("code", out var errorCode)
                && TryReadInt(errorCode, out var parsed))
            {
                return parsed;
            }

            // When errors is an array, the first item with a readable code wins and later items
            // are ignored.
            if (errors.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in errors.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.Object
                        && item.TryGetProperty("code", out var code)
                        && TryReadInt(code, out var value))
                    {
                        return value;
                    }
                }
            }
        }

        // No readable code anywhere also gives 0.
        return 0;
    }

    /// <summary>
    /// Reads a string field out of a container object. Any other shape at that
    /// position yields an empty string rather than throwing.
    /// </summary>
    private static string ReadString(JsonElement root, string container, string field)
    {
        // Each step returns an empty string instead of throwing when the expected shape is absent.
        if (root.ValueKind != JsonValueKind.Object) return string.Empty;
        if (!root.TryGetProperty(container, out var where)) return string.Empty;
        if (where.ValueKind != JsonValueKind.Object) return string.Empty;
        if (!where.TryGetProperty(field, out var value)) return string.Empty;

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.TryGetInt64(out var n) ? n.ToString(CultureInfo.InvariantCulture) : value.GetRawText(),
            _ => string.Empty,
        };
    }

    /// <summary>
    /// A human-readable line for an operator. Prefers the gateway's own message and
    /// always carries its numeric code.
    /// </summary>
    private static string Describe(JsonElement root, int code, string fallback)
    {
        // The data message is preferred. errors is consulted only when it is blank.
        var message = ReadString(root, "data", "message");

        if (string.IsNullOrWhiteSpace(message)
            && root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("errors", out var errors))
        {
            if (errors.ValueKind == JsonValueKind.Object
                && errors.TryGetProperty("message", out var errorMessage)
                && errorMessage.ValueKind == JsonValueKind.String)
            {
                message = errorMessage.GetString() ?? string.Empty;
            }
            else if (errors.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in errors.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.Object
                        && item.TryGetProperty("message", out var text)
                        && text.ValueKind == JsonValueKind.String)
                    {
                        message = text.GetString() ?? string.Empty;
                        // Only the first string message in an errors array is used.
                        break;
                    }
                }
            }
        }

        // The code is always appended. For example, a data message "Paid" with code 100 gives
        // "Paid (gateway code 100)", and a blank message gives "Verified. (gateway code 100)".
        return string.IsNullOrWhiteSpace(message) ? $"{fallback} (gateway code {code})" : $"{message} (gateway code {code})";
    }

    private static bool TryReadInt(JsonElement element, out int value)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Number:
                // Fractional or out-of-range numbers fail here, which makes ReadCode move on to
                // the next location.
                return element.TryGetInt32(out value);
            case JsonValueKind.String:
                // Codes sent as strings, such as "-9", are parsed with invariant culture.
                // Surrounding whitespace and a leading sign are allowed.
                return int.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            default:
                value = 0;
                return false;
        }
    }
}
