/*
 * Outcome of message text validation: None when accepted, otherwise the reason.
 */
namespace TalviBex.Messenger;

public enum MessengerTextError
{
    None,
    Empty,
    TooLarge,
    InvalidUnicode
}
