namespace TalviBex.Core.FileSystems;

/// <summary>
/// One item of a listing, as every provider returns it.
/// </summary>
public sealed record FileEntry(
    string Name,
    string FullPath,
    bool IsDirectory,
    long SizeBytes,
    DateTimeOffset? LastWriteUtc,
    bool IsHidden = false,
    bool IsSymbolicLink = false,
    string? SymlinkTarget = null);
