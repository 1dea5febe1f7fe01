/*
 * Checks a nickname by trimming it and applying NFKC normalization, then accepting 1 to 20 runes
 * of letters, digits, hyphens or underscores. It also derives an invariant-uppercase key so that
 * names differing only by case collide.
 */
using System.Text;

namespace TalviBex.Messenger.Contracts;

/// <summary>Human-facing Messenger nickname validation and uniqueness normalization.</summary>
public static class MessengerNickname
{
    public const int MaximumLength = 20;

    public static bool TryNormalize(string? value, out string nickname, out string uniquenessKey)
    {
        nickname = (value ?? string.Empty).Trim().Normalize(NormalizationForm.FormKC);
        // On failure the key stays empty while nickname keeps the normalized text.
        uniquenessKey = string.Empty;
        // Length counts runes, not UTF-16 chars, so a letter outside the Basic Multilingual Plane
        // counts once.
        if (nickname.Length == 0 || nickname.EnumerateRunes().Count() > MaximumLength)
        {
            return false;
        }
        foreach (var rune in nickname.EnumerateRunes())
        {
            if (Rune.IsLetterOrDigit(rune)) continue;
            if (rune.Value is '-' or '_') continue;
            return false;
        }
        uniquenessKey = nickname.ToUpperInvariant();
        return true;
    }
}
