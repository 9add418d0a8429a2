/*
 * Immutable record with value equality that holds how many characters one account has on one
 * realm.
 */
namespace EvdaNix.Api.Application.Abstractions.Persistence;

public sealed record RealmCharacterCount(int RealmId, int AccountId, int CharacterCount);
