/*
 * Checks that a message is non-empty, not all whitespace, valid Unicode, and at most 16 KiB once
 * encoded as UTF-8, returning the first rule it breaks.
 */
using System.Text;

namespace TalviBex.Messenger;

public static class MessengerText
{
    public const int MaximumUtf8Bytes = 16 * 1024;

    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static MessengerTextError Validate(string text)
    {
        if (text is null || text.Length == 0)
        {
            return MessengerTextError.Empty;
        }
        // Each char encodes to at least one UTF-8 byte, so a longer string is too large without
        // being encoded.
        if (text.Length > MaximumUtf8Bytes)
        {
            return MessengerTextError.TooLarge;
        }
        try
        {
            // A lone surrogate makes the strict encoder throw, which is reported as
            // InvalidUnicode.
            if (StrictUtf8.GetByteCount(text) > MaximumUtf8Bytes)
            {
                return MessengerTextError.TooLarge;
            }
        }
        catch (EncoderFallbackException)
        {
            return MessengerTextError.InvalidUnicode;
        }

        return string.IsNullOrWhiteSpace(text) ? MessengerTextError.Empty : MessengerTextError.None;
    }
}
