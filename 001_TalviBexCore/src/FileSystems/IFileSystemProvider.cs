/*
 * Defines the async contract each backend implements. It covers connecting, listing, opening read,
 * write and append streams, creating, deleting and renaming entries, and the path helpers callers
 * use to build paths for that backend.
 */
namespace TalviBex.Core.FileSystems;

/// <summary>
/// Unified async abstraction over any file system (local or remote).
/// </summary>
public interface IFileSystemProvider : IAsyncDisposable
{
    string DisplayName { get; }
    string RootPath { get; }
    bool IsConnected { get; }

    /// <summary>What operations this backend supports. Conservative by default.</summary>
    FileSystemCapabilities Capabilities => FileSystemCapabilities.Conservative;

    Task ConnectAsync(CancellationToken ct = default);
    Task<IReadOnlyList<FileEntry>> ListAsync(string path, CancellationToken ct = default);
    Task<Stream> OpenReadAsync(string path, CancellationToken ct = default);
    /// <summary>
    /// Starts reading at a byte offset, which lets a partial download resume.
    /// </summary>
    Task<Stream> OpenReadAsync(string path, long offset, CancellationToken ct = default);
    Task<Stream> OpenWriteAsync(string path, CancellationToken ct = default);
    Task<Stream> OpenAppendAsync(string path, CancellationToken ct = default);
    Task CreateDirectoryAsync(string path, CancellationToken ct = default);
    Task DeleteAsync(string path, bool isDirectory, CancellationToken ct = default);
    Task RenameAsync(string fromPath, string toPath, CancellationToken ct = default);

    /// <summary>
    /// Paths are combined and split by the provider so callers follow its root and separator rules.
    /// </summary>
    string CombinePath(string basePath, string name);
    string? GetParentPath(string path);
}
