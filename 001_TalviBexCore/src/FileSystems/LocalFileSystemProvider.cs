/*
 * Exposes the local disk through IFileSystemProvider by running synchronous System.IO calls inside
 * Task.Run. The empty path works as a synthetic root. ListAsync turns it into the list of ready
 * drives, CombinePath returns the bare name for it, and GetParentPath returns it for a drive root,
 * so navigation can climb from a folder to the drive list. No connection state is kept, so
 * connecting and disposing do nothing.
 */
namespace TalviBex.Core.FileSystems;

/// <summary>
/// IFileSystemProvider поверх System.IO.
/// </summary>
public sealed class LocalFileSystemProvider : IFileSystemProvider
{
    public string DisplayName => "Локальный компьютер";

    /// <summary>
    /// На Windows корень ("Этот компьютер") содержит несколько дисков, без
    /// общей папки-родителя — по контракту <see cref="ListAsync"/>, когда
    /// <c>path</c> пустой/null, он перечисляет доступные диски, а не
    /// конкретную папку.
    /// </summary>
    public string RootPath => "";

    /// <summary>
    /// These are positional flags, and only the second depends on the platform: it is false on
    /// Windows and true elsewhere.
    /// </summary>
    public FileSystemCapabilities Capabilities { get; } = new FileSystemCapabilities(
        true,
        !OperatingSystem.IsWindows(),
        true,
        true,
        true,
        true,
        true);

    public bool IsConnected => true;

    public Task ConnectAsync(CancellationToken ct = default) => Task.CompletedTask;

    public Task<IReadOnlyList<FileEntry>> ListAsync(string path, CancellationToken ct = default)
        => Task.Run<IReadOnlyList<FileEntry>>(() =>
        {
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(path))
            {
                // Drives that are not ready are skipped. Each remaining drive becomes a directory
                // entry whose path is its root, such as "C:\", with zero size and no timestamp.
                return DriveInfo.GetDrives()
                    .Where(d => d.IsReady)
                    .Select(d => new FileEntry(
                        FormatDriveName(d),
                        d.RootDirectory.FullName,
                        IsDirectory: true,
                        SizeBytes: 0,
                        LastWriteUtc: null))
                    .ToList();
            }

            var info = new DirectoryInfo(path);
            var entries = new List<FileEntry>();
            // Every subdirectory is added before any file, so folders come first; neither group is
            // sorted here.
            foreach (var dir in info.EnumerateDirectories())
            {
                // This is checked per entry so a huge folder can be abandoned midway; the partial
                // list is lost with the exception.
                ct.ThrowIfCancellationRequested();
                // The System attribute counts as hidden too.
                bool isHidden = dir.Attributes.HasFlag(FileAttributes.Hidden)
                    || dir.Attributes.HasFlag(FileAttributes.System);
                // Either a reparse point or a non-null LinkTarget marks a link, and the target is
                // passed on as the last field.
                bool isLink = dir.Attributes.HasFlag(FileAttributes.ReparsePoint)
                    || dir.LinkTarget != null;
                entries.Add(new FileEntry(dir.Name, dir.FullName, true, 0,
                    dir.LastWriteTimeUtc, isHidden, isLink, dir.LinkTarget));
            }
            foreach (var file in info.EnumerateFiles())
            {
                ct.ThrowIfCancellationRequested();
                bool isHidden = file.Attributes.HasFlag(FileAttributes.Hidden)
                    || file.Attributes.HasFlag(FileAttributes.System);
                bool isLink = file.Attributes.HasFlag(FileAttributes.ReparsePoint)
                    || file.LinkTarget != null;
                entries.Add(new FileEntry(file.Name, file.FullName, false, file.Length,
                    file.LastWriteTimeUtc, isHidden, isLink, file.LinkTarget));
            }
            return entries;
        }, ct);

    private static string FormatDriveName(DriveInfo drive)
    {
        // For example, "C:\" trims to "C:", and a label "Data" gives "Data (C:)"; a blank label
        // leaves "C:".
        string root = drive.Name.TrimEnd('\\', '/');
        try
        {
            // Reading the label can throw IOException, and then the bare root is shown.
            string label = drive.VolumeLabel;
            return string.IsNullOrWhiteSpace(label) ? root : $"{label} ({root})";
        }
        catch (IOException)
        {
            return root;
        }
    }

    public Task<Stream> OpenReadAsync(string path, CancellationToken ct = default)
        => Task.Run(() => (Stream)File.OpenRead(path), ct);

    public Task<Stream> OpenReadAsync(string path, long offset, CancellationToken ct = default)
        => Task.Run(() =>
        {
            var fs = File.OpenRead(path);
            // The offset counts from the file start, and the caller owns the returned stream.
            fs.Seek(offset, SeekOrigin.Begin);
            return (Stream)fs;
        }, ct);

    public Task<Stream> OpenWriteAsync(string path, CancellationToken ct = default)
        => Task.Run(() => (Stream)File.Create(path), ct);

    public Task<Stream> OpenAppendAsync(string path, CancellationToken ct = default)
        => Task.Run(() => (Stream)File.Open(path, FileMode.Append, FileAccess.Write), ct);

    public Task CreateDirectoryAsync(string path, CancellationToken ct = default)
        => Task.Run(() => Directory.CreateDirectory(path), ct);

    public Task DeleteAsync(string path, bool isDirectory, CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            if (isDirectory)
            {
                // A directory that is a reparse point is deleted without recursion, so the walk
                // never descends into its target; ordinary directories go with all their contents.
                var attributes = File.GetAttributes(path);
                Directory.Delete(path, recursive: !attributes.HasFlag(FileAttributes.ReparsePoint));
            }
            else
            {
                File.Delete(path);
            }
        }, ct);
    }

    public Task RenameAsync(string fromPath, string toPath, CancellationToken ct = default)
        => Task.Run(() =>
        {
            // Any path that is not an existing directory goes to File.Move, which throws if no
            // such file exists either.
            if (Directory.Exists(fromPath))
            {
                Directory.Move(fromPath, toPath);
            }
            else
            {
                File.Move(fromPath, toPath);
            }
        }, ct);

    /// <summary>
    /// An empty base is the drive-list root, so the name comes back unchanged.
    /// </summary>
    public string CombinePath(string basePath, string name)
        => string.IsNullOrEmpty(basePath) ? name : Path.Combine(basePath, name);

    public string? GetParentPath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        var parent = Directory.GetParent(path)?.FullName;
        // У корня диска ("C:\") родителя нет — возвращаем синтетический корень.
        return parent ?? "";
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
