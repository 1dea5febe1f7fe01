namespace TalviBex.Core.RemoteAccess;

public static class WebAddress
{
    public static bool TryNormalize(string? value, out string normalized)
    {
        normalized = "";
        var text = value?.Trim();
        if (string.IsNullOrWhiteSpace(text)) return false;
        if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")
            || string.IsNullOrWhiteSpace(uri.Host)
            || !string.IsNullOrEmpty(uri.UserInfo))
            return false;
        normalized = uri.AbsoluteUri;
        return true;
    }
}
