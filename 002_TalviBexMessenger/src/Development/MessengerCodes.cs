/*
 * Three result enums, each holding only a Success value.
 */
namespace TalviBex.Messenger.Development;

public enum MessengerProfileCode { Success }

public enum MessengerAccountCode { Success }

public enum MessengerProfileSaveCode { Success }
