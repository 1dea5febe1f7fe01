namespace TalviBex.Core.FileSystems;

public sealed record FileSystemCapabilities(
    bool SupportsChecksum,
    bool SupportsResumableDownload,
    bool SupportsResumableUpload,
    bool SupportsPreserveTimestamp,
    bool SupportsOverwrite,
    bool SupportsRename,
    bool SupportsDelete)
{
    /// <summary>
    /// Nothing supported, for a backend that declares no capabilities of its own.
    /// </summary>
    public static FileSystemCapabilities Conservative { get; } = new(false, false, false, false, false, false, false);
}
