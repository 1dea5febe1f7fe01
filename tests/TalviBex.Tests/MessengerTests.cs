/*
 * Checks messenger input rules through their public entry points. Public IDs may use spaces,
 * no-break spaces or hyphens as separators but must reduce to valid digits. Message text is
 * checked for emptiness, UTF-8 size and broken surrogates. Nicknames are normalized to a display
 * form plus an upper-case uniqueness key.
 */
using TalviBex.Messenger;
using TalviBex.Messenger.Contracts;

namespace TalviBex.Tests;

public class MessengerTests
{
    [Fact]
    public void APublicIdParsesFromItsDisplayFormAndShowsGrouped()
    {
        Assert.True(MessengerPublicId.TryParse("123 456\u00A0789-015", out var id));
        Assert.Equal("123456789015", id.Digits);
        Assert.Equal("123 456 789 015", id.Display);
    }

    [Fact]
    public void MalformedPublicIdsAreRefused()
    {
        // This ID differs from the accepted one only in its last digit, so TryParse checks more
        // than the length and the character set.
        Assert.False(MessengerPublicId.TryParse("123456789016", out _));
        Assert.False(MessengerPublicId.TryParse("12345678901", out _));
        Assert.False(MessengerPublicId.TryParse("12345678901a", out _));
    }

    [Fact]
    public void MessageTextIsCheckedForEmptinessSizeAndUnicode()
    {
        Assert.Equal(MessengerTextError.None, MessengerText.Validate("Hei!"));
        Assert.Equal(MessengerTextError.Empty, MessengerText.Validate(""));
        // Text made only of whitespace counts as Empty, not just the zero-length string.
        Assert.Equal(MessengerTextError.Empty, MessengerText.Validate(" \n\t"));
        // 8,193 two-byte characters: short enough in UTF-16, 16,386 bytes in UTF-8.
        Assert.Equal(MessengerTextError.TooLarge, MessengerText.Validate(new string('é', 8_193)));
        // A lone high surrogate with no low surrogate after it is InvalidUnicode.
        Assert.Equal(MessengerTextError.InvalidUnicode, MessengerText.Validate("a\uD800b"));
    }

    [Fact]
    public void NicknamesFoldToOneUniquenessKey()
    {
        // Fullwidth letters and the surrounding spaces are folded away: the display form keeps the
        // case as "Talvi_1", while the key is "TALVI_1" for any casing.
        Assert.True(MessengerNickname.TryNormalize(" Ｔａｌｖｉ_1 ", out var fullwidth, out var fullwidthKey));
        Assert.True(MessengerNickname.TryNormalize("tALVI_1", out _, out var mixedKey));
        Assert.Equal("Talvi_1", fullwidth);
        Assert.Equal("TALVI_1", fullwidthKey);
        Assert.Equal(fullwidthKey, mixedKey);

        // Twenty-one characters is over the length limit, and an inner space is refused outright.
        Assert.False(MessengerNickname.TryNormalize(new string('a', 21), out _, out _));
        Assert.False(MessengerNickname.TryNormalize("talvi bex", out _, out _));
    }
}
