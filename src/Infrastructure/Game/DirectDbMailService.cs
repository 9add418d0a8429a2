// Delivers store items and money through the in-game mail system by writing rows straight into
// the expansion's character database (item_instance, mail, mail_items) inside one transaction.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MySqlConnector;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Configuration;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Infrastructure.Persistence;

namespace EvdaNix.Api.Infrastructure.Game;

// Addresses the recipient by character GUID, so it needs a configured character database for the
// expansion.
public sealed class DirectDbMailService : IShopMailDelivery
{
    /// <summary>
    /// Caps attachments per mail row: SendItemsAsync splits the request with Chunk at this size, so
    /// 25 items become mails of 12, 12 and 1.
    /// </summary>
    private const int MaxMailAttachments = 12;
    /// <summary>
    /// Clean cuts the subject to this many UTF-16 characters after cleanup.
    /// </summary>
    private const int MaxSubjectLength = 200;
    /// <summary>
    /// Clean cuts the body to this many characters; the same limit applies to item and money mails.
    /// </summary>
    private const int MaxBodyLength = 480;
    /// <summary>
    /// SendMoneyAsync rejects larger amounts for every line except Cataclysm.
    /// </summary>
    private const long MaxMoneyCopper = 2_000_000_000L;

    /// <summary>
    /// Ids are the tables' MAX plus one, so deliveries take turns from that read to the commit;
    /// two at once would pick the same ids and one insert would fail.
    /// </summary>
    private static readonly SemaphoreSlim IdTurn = new(1, 1);

    private readonly IExpansionConnectionFactory _factory;
    private readonly EvdaNixOptions _options;
    private readonly ILogger<DirectDbMailService> _log;

    public DirectDbMailService(IExpansionConnectionFactory factory, IOptions<EvdaNixOptions> options, ILogger<DirectDbMailService> log)
    {
        _factory = factory;
        // The options value is captured once here, and the Shop settings below are read from that
        // same object on every call.
        _options = options.Value;
        _log = log;
    }

    private ShopOptions Shop => _options.Shop;

    /// <summary>
    /// Delivery needs three things: a mapped expansion, a connection entry for that expansion, and
    /// a non-blank Characters database string. Both send methods refuse with SOAP_DISABLED when any
    /// of them is missing.
    /// </summary>
    public bool CanDeliver(ExpansionKind expansion) =>
        IsSupported(expansion) && _options.Connections.TryGetValue(expansion, out var conn) && !string.IsNullOrWhiteSpace(conn.Characters);

    // Only the lines whose mail and item_instance layouts are mapped below are accepted.
    private static bool IsSupported(ExpansionKind expansion) => expansion is ExpansionKind.TBC or ExpansionKind.WOTLK or ExpansionKind.CATA;

    public async Task<Result<int>> SendItemsAsync(ExpansionKind expansion, ulong receiverGuid, string subject, string body, IReadOnlyList<MailAttachment> items, CancellationToken ct = default)
    {
        if (!CanDeliver(expansion)) return Result.Fail<int>("SOAP_DISABLED", $"Direct mailbox delivery is not available for {expansion}.");
        if (receiverGuid == 0) return Result.Fail<int>("SOAP_COMMAND_INVALID", "Receiver guid is required.");
        if (items is null || items.Count == 0) return Result.Fail<int>("SOAP_COMMAND_INVALID", "No items to deliver.");
        // Every attachment is validated before the database is touched, so one bad entry rejects
        // the whole request and no mail is written.
        foreach (var item in items)
        {
            if (item.ItemEntry <= 0 || item.Count <= 0) return Result.Fail<int>("SOAP_COMMAND_INVALID", "Every attachment needs a positive item entry and count.");
        }

        // Chunk is a lazy iterator. The batches are built while the foreach below runs, inside the
        // try block.
        var batches = Chunk(items, MaxMailAttachments);
        // Subject and body are cleaned once and reused for every mail in the request.
        var subjectText = Clean(subject, MaxSubjectLength, DefaultSubject);
        var bodyText = Clean(body, MaxBodyLength, DefaultBody);

        try
        {
            using var turn = await TakeIdTurnAsync(ct).ConfigureAwait(false);
            await using var conn = await _factory.OpenAsync(ExpansionDatabase.Characters, expansion, ct).ConfigureAwait(false);
            await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
            var (now, expire) = MailTimes();
            // Both ids are read once inside the transaction and then advanced locally. Each
            // attachment takes the next item guid and each batch takes the next mail id, so a mail
            // maximum of 40 gives three batches ids 41, 42 and 43.
            var itemGuid = await NextItemGuidAsync(conn, tx, ct).ConfigureAwait(false);
            var mailId = await NextMailIdAsync(conn, tx, ct).ConfigureAwait(false);
            var written = 0;
            foreach (var batch in batches)
            {
                // The mail row goes in before its items, and its id is the one the mail_items rows
                // point to.
                await InsertMailAsync(conn, tx, expansion, mailId, receiverGuid, subjectText, bodyText, hasItems: true, money: 0, now, expire, ct).ConfigureAwait(false);
                foreach (var item in batch)
                {
                    // Every attachment gets its own item_instance row owned by the receiver, then
                    // a mail_items row linking it to the current mail.
                    await InsertItemInstanceAsync(conn, tx, expansion, itemGuid, receiverGuid, item.ItemEntry, item.Count, ct).ConfigureAwait(false);
                    await InsertMailItemAsync(conn, tx, expansion, mailId, itemGuid, item.ItemEntry, receiverGuid, ct).ConfigureAwait(false);
                    itemGuid++;
                }
                mailId++;
                // The count of mails written is what a successful call returns, not the number of
                // items.
                written++;
            }
            // Nothing is committed until every batch is written. If any insert throws, the
            // transaction is disposed uncommitted and the exception is turned into a failed
            // result.
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return Result.Ok(written);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Direct mailbox item delivery failed for {Expansion} guid {Guid}.", expansion, receiverGuid);
            return Result.Fail<int>("SOAP_FAILED", "Direct mailbox delivery failed.");
        }
    }

    public async Task<Result<int>> SendMoneyAsync(ExpansionKind expansion, ulong receiverGuid, string subject, string body, long copper, CancellationToken ct = default)
    {
        if (!CanDeliver(expansion)) return Result.Fail<int>("SOAP_DISABLED", $"Direct mailbox delivery is not available for {expansion}.");
        if (receiverGuid == 0) return Result.Fail<int>("SOAP_COMMAND_INVALID", "Receiver guid is required.");
        // Zero and negative amounts are refused before any cap check.
        if (copper <= 0) return Result.Fail<int>("SOAP_COMMAND_INVALID", "Money amount must be positive.");
        // Every line except Cataclysm is held to the copper cap.
        if (copper > MaxMoneyCopper && expansion != ExpansionKind.CATA) return Result.Fail<int>("SOAP_COMMAND_INVALID", $"Money amount exceeds the {expansion} mail limit.");

        var subjectText = Clean(subject, MaxSubjectLength, DefaultSubject);
        var bodyText = Clean(body, MaxBodyLength, DefaultBody);

        try
        {
            using var turn = await TakeIdTurnAsync(ct).ConfigureAwait(false);
            await using var conn = await _factory.OpenAsync(ExpansionDatabase.Characters, expansion, ct).ConfigureAwait(false);
            await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
            var (now, expire) = MailTimes();
            var mailId = await NextMailIdAsync(conn, tx, ct).ConfigureAwait(false);
            // A money mail has no attachments, so has_items is 0 and the amount goes in the money
            // column.
            await InsertMailAsync(conn, tx, expansion, mailId, receiverGuid, subjectText, bodyText, hasItems: false, money: copper, now, expire, ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
            // Returns the new mail id narrowed to int, clamped so that an id of 3,000,000,000
            // comes back as 2,147,483,647.
            return Result.Ok((int)Math.Min(mailId, int.MaxValue));
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Direct mailbox money delivery failed for {Expansion} guid {Guid}.", expansion, receiverGuid);
            return Result.Fail<int>("SOAP_FAILED", "Direct mailbox delivery failed.");
        }
    }

    // Waits for this delivery's turn; disposing the result (after the commit) ends it.
    private static async Task<IDisposable> TakeIdTurnAsync(CancellationToken ct)
    {
        await IdTurn.WaitAsync(ct).ConfigureAwait(false);
        return new IdTurnRelease();
    }

    private sealed class IdTurnRelease : IDisposable
    {
        public void Dispose() => IdTurn.Release();
    }

    // The next item guid is the current maximum plus the configured gap (at least 1).
    private async Task<long> NextItemGuidAsync(MySqlConnection conn, MySqlTransaction tx, CancellationToken ct)
    {
        // An empty item_instance table gives a null MAX, which counts as 0.
        var max = await conn.ExecuteScalarAsync<long?>(new CommandDefinition("SELECT MAX(`guid`) FROM `item_instance`", transaction: tx, cancellationToken: ct)).ConfigureAwait(false) ?? 0;
        // With a maximum of 500, a gap of 0 gives guid 501 and a gap of 100 gives 600.
        var gap = Shop.DirectMailItemGuidGap > 0 ? Shop.DirectMailItemGuidGap : 1;
        return max + gap;
    }

    private static async Task<long> NextMailIdAsync(MySqlConnection conn, MySqlTransaction tx, CancellationToken ct)
    {
        // An empty mail table makes the first id 1.
        var max = await conn.ExecuteScalarAsync<long?>(new CommandDefinition("SELECT MAX(`id`) FROM `mail`", transaction: tx, cancellationToken: ct)).ConfigureAwait(false) ?? 0;
        return max + 1;
    }

    private (long Now, long Expire) MailTimes()
    {
        // Both times are Unix seconds in UTC.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A non-positive setting falls back to 30 days, so expire is now plus 2,592,000 seconds.
        var days = Shop.DirectMailExpireDays > 0 ? Shop.DirectMailExpireDays : 30;
        return (now, now + days * 86400L);
    }

    private Task<int> InsertMailAsync(MySqlConnection conn, MySqlTransaction tx, ExpansionKind expansion, long mailId, ulong receiver, string subject, string body, bool hasItems, long money, long now, long expire, CancellationToken ct)
    {
        // TBC keeps an itemTextId column set to 0; the later lines store the text in body.
        var textColumn = expansion == ExpansionKind.TBC ? "itemTextId" : "body";
        // The message type, stationery and template columns are fixed literals shared by every
        // mail this service writes.
        const string values = "@Id,0,61,0,@Sender,@Receiver,@Subject";
        var args = new { Id = mailId, Sender = Shop.DirectMailSenderGuid, Receiver = receiver, Subject = subject, Body = body, HasItems = hasItems ? 1 : 0, Expire = expire, Deliver = now, Money = money };
        // For TBC the variable column is itemTextId and receives the literal 0, so the Body
        // argument is not bound. For the other lines, body receives @Body. The cod and checked
        // columns are always 0.
        var sql = $"INSERT INTO `mail` (`id`,`messageType`,`stationery`,`mailTemplateId`,`sender`,`receiver`,`subject`,`{textColumn}`,`has_items`,`expire_time`,`deliver_time`,`money`,`cod`,`checked`) VALUES ({values},{(textColumn == "body" ? "@Body" : "0")},@HasItems,@Expire,@Deliver,@Money,0,0)";
        return conn.ExecuteAsync(new CommandDefinition(sql, args, tx, cancellationToken: ct));
    }

    // item_instance has a different column set on each line: TBC keeps itemTextId, WotLK and
    // Cataclysm carry playedTime and text.
    private static Task<int> InsertItemInstanceAsync(MySqlConnection conn, MySqlTransaction tx, ExpansionKind expansion, long guid, ulong owner, int entry, int count, CancellationToken ct)
    {
        // Each supported line has its own column list, and an unmapped expansion throws before any
        // SQL runs. Cataclysm writes NULL into charges where the others write an empty string.
        var sql = expansion switch
        {
            ExpansionKind.TBC => "INSERT INTO `item_instance` (`guid`,`owner_guid`,`itemEntry`,`creatorGuid`,`giftCreatorGuid`,`count`,`duration`,`charges`,`flags`,`enchantments`,`randomPropertyId`,`durability`,`itemTextId`) VALUES (@Guid,@Owner,@Entry,0,0,@Count,0,'',0,'',0,0,0)",
            ExpansionKind.WOTLK => "INSERT INTO `item_instance` (`guid`,`owner_guid`,`itemEntry`,`creatorGuid`,`giftCreatorGuid`,`count`,`duration`,`charges`,`flags`,`enchantments`,`randomPropertyId`,`durability`,`playedTime`,`text`) VALUES (@Guid,@Owner,@Entry,0,0,@Count,0,'',0,'',0,0,0,NULL)",
            ExpansionKind.CATA => "INSERT INTO `item_instance` (`guid`,`itemEntry`,`owner_guid`,`creatorGuid`,`giftCreatorGuid`,`count`,`duration`,`charges`,`flags`,`enchantments`,`randomPropertyId`,`durability`,`playedTime`,`text`) VALUES (@Guid,@Entry,@Owner,0,0,@Count,0,NULL,0,'',0,0,0,NULL)",
            _ => throw new NotSupportedException($"item_instance layout unknown for {expansion}."),
        };
        // Dapper binds the anonymous object's properties to the @ names in the chosen statement.
        return conn.ExecuteAsync(new CommandDefinition(sql, new { Guid = guid, Owner = owner, Entry = entry, Count = count }, tx, cancellationToken: ct));
    }

    private static Task<int> InsertMailItemAsync(MySqlConnection conn, MySqlTransaction tx, ExpansionKind expansion, long mailId, long guid, int entry, ulong receiver, CancellationToken ct)
    {
        // Cataclysm's mail_items has no item_template column, so only mail id, item guid and
        // receiver are written there. The other lines also store the item entry.
        var sql = expansion == ExpansionKind.CATA
            ? "INSERT INTO `mail_items` (`mail_id`,`item_guid`,`receiver`) VALUES (@MailId,@Guid,@Receiver)"
            : "INSERT INTO `mail_items` (`mail_id`,`item_guid`,`item_template`,`receiver`) VALUES (@MailId,@Guid,@Entry,@Receiver)";
        return conn.ExecuteAsync(new CommandDefinition(sql, new { MailId = mailId, Guid = guid, Entry = entry, Receiver = receiver }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// A blank configured subject falls back to fixed text.
    /// </summary>
    private string DefaultSubject => string.IsNullOrWhiteSpace(Shop.MailSubject) ? "EvdaNix Store" : Shop.MailSubject;
    private string DefaultBody => string.IsNullOrWhiteSpace(Shop.MailBody) ? "Thank you for your purchase." : Shop.MailBody;

    // Turns tabs and line breaks into spaces, drops other control characters and trims the text
    // to the maximum length, falling back when nothing is left.
    private static string Clean(string? text, int maxLength, string fallback)
    {
        // Null, empty or whitespace-only input goes straight to the fallback.
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            // Tabs and line breaks become single spaces, and other control characters are dropped,
            // so "Hi\tthere\n" becomes "Hi there" after the trim.
            if (ch is '\t' or '\n' or '\r') sb.Append(' ');
            else if (!char.IsControl(ch)) sb.Append(ch);
        }
        var cleaned = sb.ToString().Trim();
        // Text made only of control characters ends up empty after trimming and also falls back.
        if (cleaned.Length == 0) return fallback;
        // Truncation counts UTF-16 code units and happens after trimming.
        return cleaned.Length <= maxLength ? cleaned : cleaned[..maxLength];
    }

    private static IEnumerable<IReadOnlyList<MailAttachment>> Chunk(IReadOnlyList<MailAttachment> items, int size)
    {
        for (var i = 0; i < items.Count; i += size)
        {
            // The last chunk takes whatever remains: with 25 items and size 12, i runs 0, 12 and
            // 24, giving lengths 12, 12 and 1.
            var length = Math.Min(size, items.Count - i);
            // Each batch is copied into a new array, so the yielded lists do not share storage
            // with the caller's list.
            var chunk = new MailAttachment[length];
            for (var j = 0; j < length; j++)
            {
                chunk[j] = items[i + j];
            }
            yield return chunk;
        }
    }
}
