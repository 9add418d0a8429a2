/*
 * Turns mail and status requests into console command text, wraps each command in a SOAP envelope
 * and posts it to the worldserver configured for the given expansion. Every public method first
 * resolves the expansion's endpoint through Endpoint, then validates and cleans its inputs, and
 * only then hands a finished command string to PostAsync. PostAsync builds the envelope, adds the
 * SOAPAction header and optional Basic auth, and passes the raw reply to Interpret. Interpret uses
 * the small tag scanner in ExtractTag and FindTag to decide pass or fail. Timeouts and unreachable
 * servers come back as Result failures, while cancellation by the caller's token is not caught.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Configuration;
using EvdaNix.Api.Application.Constants;
using Microsoft.Extensions.Options;

namespace EvdaNix.Api.Infrastructure.Game;

/// <summary>
/// Runs GM commands on a worldserver's remote console (SOAP).
///
/// Each command is posted as a SOAP envelope over HTTP, with Basic
/// authentication when a console account is configured.
///
/// Commands are the server's own: <c>.send items NAME "SUBJECT" "BODY" ID:COUNT…</c>,
/// <c>.send money NAME "SUBJECT" "BODY" COPPER</c>, <c>server info</c>.
///
/// HTTP 200 is sent even when a command fails — the outcome is in the body —
/// which is why the reply is read for a fault element instead of trusting the
/// status code.
/// </summary>
public sealed class SoapGameCommandService : IGameCommandService
{
    /// <summary>One mail carries at most twelve attachments.</summary>
    private const int MaxMailAttachments = 12;

    /// <summary>
    /// Limits for the quoted subject and body slots; Clean applies them after quotes and control
    /// characters are removed, so they count the text as sent.
    /// </summary>
    private const int MaxSubjectLength = 63;
    private const int MaxBodyLength = 480;

    private readonly IHttpClientFactory _http;
    /// <summary>
    /// Read once from IOptions.Value at construction, so the endpoints are fixed for this
    /// instance's lifetime.
    /// </summary>
    private readonly EvdaNixOptions _options;
    private readonly ILogger<SoapGameCommandService> _log;

    public SoapGameCommandService(
        IHttpClientFactory http,
        IOptions<EvdaNixOptions> options,
        ILogger<SoapGameCommandService> log)
    {
        _http = http;
        _options = options.Value;
        _log = log;
    }

    /// <summary>
    /// True only when Endpoint finds an enabled expansion entry with a non-blank Url; the same
    /// check guards every command method.
    /// </summary>
    public bool IsEnabled(ExpansionKind expansion) => Endpoint(expansion) is not null;

    // ── Endpoint resolution ───────────────────────────────────────

    /// <summary>
    /// The expansion's console endpoint, or null when it is off or incomplete.
    /// A half-configured endpoint is treated as absent.
    /// </summary>
    private SoapOptions? Endpoint(ExpansionKind expansion)
    {
        // An expansion missing from the dictionary counts as not configured rather than as an
        // error.
        if (!_options.Expansions.TryGetValue(expansion, out var exp)) return null;

        var soap = exp.Soap;
        if (soap is null || !soap.Enabled) return null;
        // Username is not required here: without one, the request is sent with no Authorization
        // header.
        if (string.IsNullOrWhiteSpace(soap.Url)) return null;

        return soap;
    }

    // ── IGameCommandService ───────────────────────────────────────

    public Task<Result<string>> ExecuteAsync(ExpansionKind expansion, string command, CancellationToken ct = default)
    {
        var soap = Endpoint(expansion);
        if (soap is null) return Task.FromResult(Disabled(expansion));

        // Only blankness is checked; the command is trimmed and otherwise sent as given, with XML
        // escaping applied later by BuildEnvelope.
        if (string.IsNullOrWhiteSpace(command))
            return Task.FromResult(Result.Fail<string>("SOAP_COMMAND_INVALID", "The command was empty."));

        return PostAsync(expansion, soap, command.Trim(), ct);
    }

    public Task<Result<string>> ServerInfoAsync(ExpansionKind expansion, CancellationToken ct = default)
        => ExecuteAsync(expansion, "server info", ct);

    public Task<Result<string>> SendItemsAsync(
        ExpansionKind expansion, string characterName, string subject, string body,
        IReadOnlyList<MailAttachment> items, CancellationToken ct = default)
    {
        var soap = Endpoint(expansion);
        if (soap is null) return Task.FromResult(Disabled(expansion));

        // The recipient is checked before the attachments, so a bad name is reported even when the
        // item list is also invalid.
        if (!TryNormalizeCharacterName(characterName, out var name))
        {
            return Task.FromResult(Result.Fail<string>(
                "SOAP_COMMAND_INVALID", "The recipient is not a usable character name."));
        }

        if (items is null || items.Count == 0)
        {
            return Task.FromResult(Result.Fail<string>(
                "SOAP_COMMAND_INVALID", "The mail had no attachments."));
        }

        if (items.Count > MaxMailAttachments)
        {
            return Task.FromResult(Result.Fail<string>(
                "SOAP_COMMAND_INVALID",
                $"One mail carries at most {MaxMailAttachments} attachments; {items.Count} were given."));
        }

        // Example: name Thrall, a blank subject, body Hi and items 100×1 and 200×5 build .send
        // items Thrall "EvdaNix" "Hi" 100:1 200:5.
        var sb = new StringBuilder(".send items ")
            .Append(name).Append(" \"")
            .Append(Clean(subject, MaxSubjectLength, "EvdaNix")).Append("\" \"")
            .Append(Clean(body, MaxBodyLength, "Enjoy!")).Append('"');

        foreach (var attachment in items)
        {
            // Attachments are checked while the command is built; one bad entry discards the
            // builder and nothing is posted, so a partial item list is never sent.
            if (attachment.ItemEntry <= 0 || attachment.Count <= 0)
            {
                return Task.FromResult(Result.Fail<string>(
                    "SOAP_COMMAND_INVALID", $"Attachment {attachment.ItemEntry}:{attachment.Count} is not a valid item and count."));
            }

            // Invariant formatting keeps the numbers in plain digits whatever the host culture.
            sb.Append(' ').Append(attachment.ItemEntry.ToString(CultureInfo.InvariantCulture))
              .Append(':').Append(attachment.Count.ToString(CultureInfo.InvariantCulture));
        }

        return PostAsync(expansion, soap, sb.ToString(), ct);
    }

    public Task<Result<string>> SendMoneyAsync(
        ExpansionKind expansion, string characterName, string subject, string body,
        long copper, CancellationToken ct = default)
    {
        var soap = Endpoint(expansion);
        if (soap is null) return Task.FromResult(Disabled(expansion));

        if (!TryNormalizeCharacterName(characterName, out var name))
        {
            return Task.FromResult(Result.Fail<string>(
                "SOAP_COMMAND_INVALID", "The recipient is not a usable character name."));
        }

        // Accepts 1 through 99,999,999,999 inclusive; zero, negatives and larger values are
        // refused before any request is made.
        if (copper <= 0 || copper > 99_999_999_999L)
        {
            return Task.FromResult(Result.Fail<string>(
                "SOAP_COMMAND_INVALID", $"{copper} copper is not an amount that can be mailed."));
        }

        // For copper 12345 with a blank subject and body, this yields .send money NAME "EvdaNix"
        // "Enjoy!" 12345.
        var command = new StringBuilder(".send money ")
            .Append(name).Append(" \"")
            .Append(Clean(subject, MaxSubjectLength, "EvdaNix")).Append("\" \"")
            .Append(Clean(body, MaxBodyLength, "Enjoy!")).Append("\" ")
            .Append(copper.ToString(CultureInfo.InvariantCulture))
            .ToString();

        return PostAsync(expansion, soap, command, ct);
    }

    // ── Transport ─────────────────────────────────────────────────

    private static Result<string> Disabled(ExpansionKind expansion)
        => Result.Fail<string>(
            "SOAP_DISABLED", $"No remote command endpoint is configured for {expansion}.");

    private async Task<Result<string>> PostAsync(
        ExpansionKind expansion, SoapOptions soap, string command, CancellationToken ct)
    {
        // Zero or negative timeouts fall back to 15 seconds and a blank namespace to urn:TC; the
        // namespace feeds both the envelope's ns1 prefix and the SOAPAction header, so the two
        // always agree.
        var timeoutSeconds = soap.TimeoutSeconds <= 0 ? 15 : soap.TimeoutSeconds;
        var ns = string.IsNullOrWhiteSpace(soap.Namespace) ? "urn:TC" : soap.Namespace.Trim();

        try
        {
            var client = _http.CreateClient("worldserver");
            // IHttpClientFactory returns a new HttpClient instance on each call, so setting
            // Timeout here affects only this request.
            client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);

            using var request = new HttpRequestMessage(HttpMethod.Post, soap.Url.Trim())
            {
                Content = new StringContent(BuildEnvelope(ns, command), Encoding.UTF8, "text/xml"),
            };

            // TryAddWithoutValidation keeps the quoted value exactly as written instead of passing
            // it through header parsing.
            request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{ns}#executeCommand\"");

            if (!string.IsNullOrWhiteSpace(soap.Username))
            {
                // The credentials are username:password in UTF-8, then Base64; a null Password
                // concatenates as empty.
                var token = Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(soap.Username + ":" + soap.Password));
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", token);
            }

            using var response = await client.SendAsync(request, ct);
            // The body is read whatever the status code, because Interpret looks for fault and
            // result elements before it looks at the status.
            var body = await response.Content.ReadAsStringAsync(ct);

            return Interpret(expansion, command, response.StatusCode, body);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // HttpClient reports its own Timeout as a TaskCanceledException; the filter separates
            // that case from cancellation by the caller's token, which is not caught and reaches
            // the caller.
            _log.LogWarning("{Expansion} worldserver did not answer within {Timeout}s.", expansion, timeoutSeconds);
            return Result.Fail<string>("SOAP_FAILED", $"The {expansion} worldserver did not answer in time.");
        }
        catch (HttpRequestException ex)
        {
            _log.LogError(ex, "{Expansion} worldserver could not be reached.", expansion);
            return Result.Fail<string>("SOAP_FAILED", $"The {expansion} worldserver could not be reached.");
        }
    }

    /// <summary>
    /// Reads a SOAP reply into pass or fail. The console cannot be trusted to say
    /// either plainly — it answers 200 whether the command worked or not — so the
    /// body is read for a fault first and a result element second.
    /// </summary>
    private Result<string> Interpret(ExpansionKind expansion, string command, System.Net.HttpStatusCode status, string body)
    {
        // The Text lookup depends on this loose check because a Text element could appear in an
        // ordinary reply; faultstring is searched for unconditionally.
        var looksLikeFault = body.Contains("Fault", StringComparison.OrdinalIgnoreCase);

        // SOAP 1.1 names it faultstring; SOAP 1.2 names it Text inside Reason.
        var fault = ExtractTag(body, "faultstring") ?? (looksLikeFault ? ExtractTag(body, "Text") : null);
        // A fault outranks a result, so a reply carrying both is a failure. A whitespace-only
        // fault is ignored, and the result lookup follows.
        if (!string.IsNullOrWhiteSpace(fault))
        {
            _log.LogWarning("{Expansion} worldserver refused a command: {Fault}", expansion, fault.Trim());
            return Result.Fail<string>("SOAP_FAILED", fault.Trim());
        }

        var result = ExtractTag(body, "result");
        // A result element, even an empty one, means success, and its trimmed text is returned.
        if (result is not null)
        {
            _log.LogInformation("{Expansion} worldserver ran a command successfully.", expansion);
            return Result.Ok(result.Trim());
        }

        // Status codes are consulted only when the body held neither element, such as a 401 whose
        // body lacks both.
        if (status is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            _log.LogError(
                "{Expansion} worldserver rejected the console credentials ({Status}).",
                expansion, (int)status);
            return Result.Fail<string>("SOAP_FAILED", $"The {expansion} worldserver rejected the console account.");
        }

        if (status != System.Net.HttpStatusCode.OK)
        {
            _log.LogError(
                "{Expansion} worldserver answered {Status} to a command with a body this server could not read.",
                expansion, (int)status);
            return Result.Fail<string>("SOAP_FAILED", $"The {expansion} worldserver answered {(int)status}.");
        }

        // A 200 with no recognisable element still counts as success, and the whole trimmed body
        // becomes the result text.
        _log.LogDebug("{Expansion} worldserver returned no result element for '{Command}'.", expansion, command);
        return Result.Ok(body.Trim());
    }

    /// <summary>
    /// Both the namespace and the command pass through Escape, so a command containing &lt; or
    /// &amp; cannot break the envelope's XML.
    /// </summary>
    private static string BuildEnvelope(string ns, string command)
        => "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
           "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
           "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
           $"xmlns:ns1=\"{Escape(ns)}\"><SOAP-ENV:Body>" +
           $"<ns1:executeCommand><command>{Escape(command)}</command></ns1:executeCommand>" +
           "</SOAP-ENV:Body></SOAP-ENV:Envelope>";

    // ── Value hygiene ─────────────────────────────────────────────

    /// <summary>
    /// Validates a character name before it is pasted into a command. A quote or
    /// a newline in a recipient would reshape the command, so the name has to be
    /// letters only.
    /// </summary>
    private static bool TryNormalizeCharacterName(string? value, out string name)
    {
        name = string.Empty;
        // Null, empty or whitespace names fail here, leaving name as the empty string set above.
        if (string.IsNullOrWhiteSpace(value)) return false;

        var trimmed = value.Trim();
        // Length is measured after trimming: " Thrall " passes as Thrall, while a single letter or
        // 25 letters fail.
        if (trimmed.Length < 2 || trimmed.Length > 24) return false;
        // char.IsLetter accepts letters from any script, but spaces, digits, apostrophes and
        // quotes all fail, so the name can be pasted unquoted.
        if (!trimmed.All(char.IsLetter)) return false;

        name = trimmed;
        return true;
    }

    /// <summary>
    /// Makes a subject or body safe for the quoted slots of a <c>.send</c> command
    /// and short enough for the mail's field. Quotes and backslashes are dropped
    /// rather than escaped.
    /// </summary>
    private static string Clean(string? value, int maxLength, string fallback)
    {
        // Blank input takes the fallback before cleaning; the fallbacks passed in are already
        // short and free of quotes.
        var text = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            // Say "hi" followed by a newline becomes Say hi: the quotes are dropped, the newline
            // turns into a space and the final Trim removes it.
            if (c is '"' or '\\') continue;
            sb.Append(char.IsControl(c) ? ' ' : c);
        }

        var cleaned = sb.ToString().Trim();
        // Truncation happens after cleaning, and TrimEnd then drops a space left at the cut; 70
        // letters become the first 63.
        if (cleaned.Length > maxLength) cleaned = cleaned[..maxLength].TrimEnd();

        // Input made only of quotes or backslashes cleans to nothing and takes the fallback.
        return cleaned.Length == 0 ? fallback : cleaned;
    }

    // ── Envelope reading ──────────────────────────────────────────

    /// <summary>
    /// Pulls the text of the first element with the given local name, ignoring
    /// whatever namespace prefix it carries. Not a general XML reader.
    /// </summary>
    private static string? ExtractTag(string xml, string localName)
    {
        var open = FindTag(xml, localName, closing: false, from: 0);
        if (open < 0) return null;

        // Content starts after the first > past the opening tag, which skips any attributes; with
        // no >, IndexOf gives -1, the sum is 0 and null is returned.
        var contentStart = xml.IndexOf('>', open) + 1;
        if (contentStart <= 0) return null;

        // The closing search starts at the content, so the first matching closing tag ends the
        // text; nested elements of the same name are not balanced.
        var close = FindTag(xml, localName, closing: true, contentStart);
        if (close < 0) return null;

        // Everything between the tags is returned after entity decoding, including any child
        // markup.
        return Unescape(xml[contentStart..close]);
    }

    /// <summary>
    /// Index of the next opening or closing tag whose local name matches, with
    /// its namespace prefix — if any — stripped.
    /// </summary>
    private static int FindTag(string xml, string localName, bool closing, int from)
    {
        // The opening marker < also matches the start of </, which the skip below handles.
        var marker = closing ? "</" : "<";
        var index = xml.IndexOf(marker, from, StringComparison.Ordinal);

        while (index >= 0)
        {
            var nameStart = index + marker.Length;
            // A marker at the very end of the string has no name after it, so the search stops.
            if (nameStart >= xml.Length) return -1;

            // An opening marker can lead a comment, CDATA, closing tag or
            // processing instruction; skip those.
            if (!closing && xml[nameStart] is '!' or '/' or '?')
            {
                index = xml.IndexOf(marker, index + marker.Length, StringComparison.Ordinal);
                continue;
            }

            // The name runs up to whitespace, / or >, so attributes and self-closing slashes are
            // left out of the comparison.
            var nameEnd = nameStart;
            while (nameEnd < xml.Length && !IsNameStop(xml[nameEnd])) nameEnd++;

            var name = xml[nameStart..nameEnd];
            var colon = name.LastIndexOf(':');
            // Only the part after the last colon is compared, case-insensitively:
            // SOAP-ENV:faultstring and faultstring both match faultstring.
            if (colon >= 0) name = name[(colon + 1)..];

            if (name.Equals(localName, StringComparison.OrdinalIgnoreCase)) return index;

            // Searching resumes just past this marker, so overlapping candidates are not missed.
            index = xml.IndexOf(marker, index + marker.Length, StringComparison.Ordinal);
        }

        return -1;
    }

    private static bool IsNameStop(char character)
        => character is '\t' or '\n' or '\r' or ' ' or '/' or '>';

    /// <summary>
    /// &amp; is replaced first; if it were replaced later, the ampersands of the entities just
    /// inserted would be escaped again.
    /// </summary>
    private static string Escape(string value)
        => value.Replace("&", "&amp;", StringComparison.Ordinal)
                .Replace("<", "&lt;", StringComparison.Ordinal)
                .Replace(">", "&gt;", StringComparison.Ordinal)
                .Replace("\"", "&quot;", StringComparison.Ordinal)
                .Replace("'", "&apos;", StringComparison.Ordinal);

    /// <summary>
    /// &amp;amp; is decoded last, so &amp;amp;lt; becomes the literal text &amp;lt; rather than
    /// &lt;. Numeric entities other than &amp;#39; are left as written.
    /// </summary>
    private static string Unescape(string value)
        => value.Replace("&lt;", "<", StringComparison.Ordinal)
                .Replace("&gt;", ">", StringComparison.Ordinal)
                .Replace("&quot;", "\"", StringComparison.Ordinal)
                .Replace("&apos;", "'", StringComparison.Ordinal)
                .Replace("&#39;", "'", StringComparison.Ordinal)
                .Replace("&amp;", "&", StringComparison.Ordinal);
}
