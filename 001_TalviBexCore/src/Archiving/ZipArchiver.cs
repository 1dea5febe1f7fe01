/*
 * Packs provider files and folders into a ZIP, and unpacks a ZIP into a destination folder through
 * an IFileSystemProvider. Creation walks each source in order and recurses into directories,
 * joining entry names with '/'. It stops with an IOException at the first symbolic link.
 * Extraction first makes sure the archive stream can seek, copying it to a temporary file if it
 * can't. It then checks every entry's path, the entry count, the total size and the compression
 * ratios before anything is written. After that it creates each parent directory once and copies
 * each file.
 */
using System.IO.Compression;
using TalviBex.Core.FileSystems;

namespace TalviBex.Core.Archiving;

public static class ZipArchiver
{
    /// <summary>
    /// Defaults allow 100,000 entries and 2^40 bytes (1 TiB) uncompressed in total. The ratio limit
    /// would reject, for example, a 5,000,000-byte entry stored in 4,000 bytes, because 1250 is
    /// greater than 1000.
    /// </summary>
    public sealed record ExtractionLimits(int MaxEntries = 100_000, long MaxTotalUncompressedBytes = 1_099_511_627_776, double MaxCompressionRatio = 1000);
    /// <summary>
    /// Used by ExtractAsync whenever limits is null.
    /// </summary>
    public static ExtractionLimits DefaultExtractionLimits { get; } = new();

    /// <summary>
    /// Each source is placed at the archive root under its own Name.
    /// </summary>
    public static async Task CreateAsync(IFileSystemProvider provider, IReadOnlyList<FileEntry> sources, string destinationZipPath, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        await using var destination = await provider.OpenWriteAsync(destinationZipPath, ct);
        // The archive is disposed before the destination stream, so the central directory is
        // written while the stream is still open. leaveOpen keeps ZipArchive from closing a stream
        // this method owns.
        using var archive = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true);
        foreach (var entry in sources)
        {
            ct.ThrowIfCancellationRequested();
            // A link aborts the whole creation, not just this entry, and entries already added
            // remain in the stream.
            RejectSymbolicLink(entry);
            if (entry.IsDirectory) await AddDirectoryAsync(provider, archive, entry.FullPath, entry.Name, progress, ct);
            else await AddFileAsync(provider, archive, entry.FullPath, entry.Name, progress, ct);
        }
    }

    private static async Task AddDirectoryAsync(IFileSystemProvider provider, ZipArchive archive, string sourcePath, string entryPrefix, IProgress<string>? progress, CancellationToken ct)
    {
        var entries = await provider.ListAsync(sourcePath, ct);
        // Only empty directories get their own trailing-slash entry, which the EndsWith('/')
        // branch of extraction recreates. Non-empty ones exist only implicitly through their
        // children's names.
        if (entries.Count == 0) { archive.CreateEntry(entryPrefix + "/"); return; }
        foreach (var entry in entries)
        {
            ct.ThrowIfCancellationRequested();
            RejectSymbolicLink(entry);
            // For example, prefix "docs" and child "a.txt" give "docs/a.txt", whatever the host's
            // separator is.
            var name = entryPrefix + "/" + entry.Name;
            if (entry.IsDirectory) await AddDirectoryAsync(provider, archive, entry.FullPath, name, progress, ct);
            else await AddFileAsync(provider, archive, entry.FullPath, name, progress, ct);
        }
    }

    private static void RejectSymbolicLink(FileEntry entry)
    {
        if (entry.IsSymbolicLink) throw new IOException($"Symbolic link or junction '{entry.FullPath}' is not added to an archive.");
    }

    private static async Task AddFileAsync(IFileSystemProvider provider, ZipArchive archive, string sourcePath, string entryName, IProgress<string>? progress, CancellationToken ct)
    {
        progress?.Report(entryName);
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        // In Create mode ZipArchive allows only one open entry at a time, so this stream must
        // close before the next CreateEntry. The await using ends it when the method returns.
        await using var entryStream = entry.Open();
        await using var source = await provider.OpenReadAsync(sourcePath, ct);
        await source.CopyToAsync(entryStream, ct);
    }

    public static async Task ExtractAsync(IFileSystemProvider provider, string zipPath, string destinationDirectory, IProgress<string>? progress = null, CancellationToken ct = default, ExtractionLimits? limits = null)
    {
        await using var source = await provider.OpenReadAsync(zipPath, ct);
        if (!source.CanSeek)
        {
            // Some remote streams do not support seeking.  Materialize them in
            // a local temporary file so ZipArchive can validate the central
            // directory before any entry is copied to the destination.
            var temporaryPath = Path.Combine(Path.GetTempPath(), $"talvibex-{Guid.NewGuid():N}.zip");
            // The GUID name with CreateNew avoids reusing an existing file. DeleteOnClose removes
            // the copy when the stream is disposed, including after an exception.
            await using var temporary = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose | FileOptions.Asynchronous);
            await source.CopyToAsync(temporary, ct);
            // The stream is rewound after the copy so ZipArchive reads from the start.
            temporary.Position = 0;
            await ExtractSeekableAsync(provider, temporary, destinationDirectory, progress, limits ?? DefaultExtractionLimits, ct);
            return;
        }

        await ExtractSeekableAsync(provider, source, destinationDirectory, progress, limits ?? DefaultExtractionLimits, ct);
    }

    private static async Task ExtractSeekableAsync(IFileSystemProvider provider, Stream source, string destinationDirectory, IProgress<string>? progress, ExtractionLimits limits, CancellationToken ct)
    {
        // Read mode needs a seekable stream. The caller keeps ownership, hence leaveOpen.
        using var archive = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: true);
        // Every entry is validated before any write, so a bad entry near the end still leaves the
        // destination untouched.
        ValidateArchive(archive, limits);
        // Directory paths already ensured in this extraction, so each one is created only once.
        var createdDirectories = new HashSet<string>();
        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();
            var segments = GetSafeSegments(entry.FullName);
            if (segments.Length == 0) continue;
            var directoryPath = destinationDirectory;
            // Every segment except the last is a parent folder. For "a/b/c.txt" this ensures
            // dest/a and dest/a/b, then writes c.txt.
            for (var i = 0; i < segments.Length - 1; i++)
            {
                directoryPath = provider.CombinePath(directoryPath, segments[i]);
                if (createdDirectories.Add(directoryPath)) await EnsureDirectoryAsync(provider, directoryPath, ct);
            }
            if (entry.FullName.EndsWith('/'))
            {
                var directoryTarget = provider.CombinePath(directoryPath, segments[^1]);
                if (createdDirectories.Add(directoryTarget)) await EnsureDirectoryAsync(provider, directoryTarget, ct);
                continue;
            }
            progress?.Report(entry.FullName);
            var target = provider.CombinePath(directoryPath, segments[^1]);
            await using var entryStream = entry.Open();
            await using var destinationStream = await provider.OpenWriteAsync(target, ct);
            await entryStream.CopyToAsync(destinationStream, ct);
        }
    }

    private static string[] GetSafeSegments(string entryName)
    {
        // Blank names, names starting with a separator, and drive-letter prefixes such as "C:" are
        // refused as absolute or unusable.
        if (string.IsNullOrWhiteSpace(entryName) || entryName.StartsWith('/') || entryName.StartsWith('\\') || (entryName.Length >= 2 && char.IsAsciiLetter(entryName[0]) && entryName[1] == ':')) throw new InvalidDataException("Unsafe ZIP entry path: " + entryName);
        // Both separators count, and empty pieces are dropped, so "a//b\\c" becomes ["a","b","c"].
        var segments = entryName.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        // "." and ".." segments are refused, so a name like "a/../../x" cannot climb above the
        // destination.
        if (segments.Any(segment => segment == "." || segment == "..")) throw new InvalidDataException("Unsafe ZIP entry path: " + entryName);
        return segments;
    }

    private static void ValidateArchive(ZipArchive archive, ExtractionLimits limits)
    {
        // The count is checked first, before any entry is examined.
        if (archive.Entries.Count > limits.MaxEntries) throw new InvalidDataException($"ZIP contains too many entries ({archive.Entries.Count}).");
        long totalUncompressed = 0;
        foreach (var entry in archive.Entries)
        {
            GetSafeSegments(entry.FullName);
            // checked turns a sum overflowing long into an OverflowException instead of letting it
            // wrap to a small value.
            checked { totalUncompressed += entry.Length; }
            if (totalUncompressed > limits.MaxTotalUncompressedBytes) throw new InvalidDataException("ZIP uncompressed size exceeds the configured limit.");
            // Empty entries skip the ratio test. A non-empty entry that claims zero compressed
            // bytes is refused outright rather than divided by zero.
            if (entry.Length > 0 && (entry.CompressedLength == 0 || entry.Length / (double)entry.CompressedLength > limits.MaxCompressionRatio)) throw new InvalidDataException("ZIP entry has a suspicious compression ratio: " + entry.FullName);
        }
    }

    private static async Task EnsureDirectoryAsync(IFileSystemProvider provider, string path, CancellationToken ct)
    {
        // Any exception from the provider is discarded, including one for a directory that already
        // exists, and extraction continues.
        try { await provider.CreateDirectoryAsync(path, ct); } catch { }
    }
}
