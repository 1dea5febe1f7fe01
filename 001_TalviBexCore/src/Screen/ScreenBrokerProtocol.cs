namespace TalviBex.Core.Screen;

/// <summary>
/// Relay IDs are 12 ASCII digits, shown in groups of three as "123 456 789 012".
/// </summary>
public static class ScreenBrokerProtocol
{
    /// <summary>
    /// Drops spaces, hyphens and no-break spaces. It never throws; null gives "".
    /// </summary>
    public static string NormalizeId(string? value) =>
        new((value ?? "").Where(c => c is not (' ' or '-' or '\u00A0' or '\u202F')).ToArray());

    public static bool IsValidId(string? value) =>
        NormalizeId(value) is { Length: 12 } id && id.All(char.IsAsciiDigit);

    public static string FormatId(string value) =>
        string.Join(' ', NormalizeId(value).Chunk(3).Select(group => new string(group)));
}
