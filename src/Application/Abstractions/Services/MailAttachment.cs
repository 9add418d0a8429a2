/*
 * Immutable record pairing an item entry with a count, compared by value.
 */
namespace EvdaNix.Api.Application.Abstractions.Services;

public sealed record MailAttachment(int ItemEntry, int Count);
