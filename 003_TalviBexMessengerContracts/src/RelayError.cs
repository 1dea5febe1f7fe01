/*
 * Carries only an error code string, compared by ordinal value in record equality.
 */
namespace TalviBex.Messenger.Contracts;

public sealed record RelayError(string Code);
