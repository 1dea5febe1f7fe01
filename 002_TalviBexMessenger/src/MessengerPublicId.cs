/*
 * Validates a user-typed public identifier: TryParse skips spaces, hyphens and no-break spaces,
 * requires exactly twelve ASCII digits, checks a mod-10 checksum, then builds the record; Display
 * and ToString group the digits 3-3-3-3.
 */
using System.Diagnostics.CodeAnalysis;

namespace TalviBex.Messenger;

public sealed record MessengerPublicId
{
    public const int DigitCount = 12;
    public const int MaximumInputLength = 32;

    private MessengerPublicId(string digits) => Digits = digits;

    public string Digits { get; }
    /// <summary>
    /// The slicing assumes exactly twelve digits, which holds because only TryParse calls the
    /// private constructor.
    /// </summary>
    public string Display => $"{Digits[..3]} {Digits.Substring(3, 3)} {Digits.Substring(6, 3)} {Digits[9..]}";

    public static bool TryParse(string input, [NotNullWhen(true)] out MessengerPublicId? id)
    {
        id = null;
        if (input is null || input.Length > MaximumInputLength)
            return false;
        Span<char> digits = stackalloc char[DigitCount];
        var length = 0;
        foreach (var character in input)
        {
            if (character is ' ' or '-' or '\u00A0' or '\u202F')
                continue;
            // Testing the count here stops a thirteenth digit from writing past the twelve-slot
            // buffer.
            if (character is < '0' or > '9' || length == DigitCount)
                return false;
            digits[length++] = character;
        }
        if (length != DigitCount)
            return false;
        var sum = 0;
        for (var index = 0; index < DigitCount; index++)
        {
            var value = digits[index] - '0';
            if (index % 2 == 0)
            {
                // Digits at even indexes are doubled and reduced, so 7 becomes 14, then 5.
                value *= 2;
                if (value > 9)
                    value -= 9;
            }
            sum += value;
        }
        if (sum % 10 != 0)
            return false;
        id = new(new string(digits));
        return true;
    }

    public override string ToString() => Display;
}
