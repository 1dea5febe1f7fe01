/*
 * Runs the local provider and ZipArchiver against real temporary folders. The tests cover
 * browsing, writing, appending, reading from an offset, renaming and deleting, then a zip round
 * trip compared tree to tree. They also check that path-escaping or high-ratio archives are
 * refused before anything is written, and that a symbolic link is refused when archiving.
 * ReadAllAsync, WriteZip and Tree are internal so the remote-server tests can reuse them.
 */
using System.IO.Compression;
using System.Text;
using TalviBex.Core.Archiving;
using TalviBex.Core.FileSystems;

namespace TalviBex.Tests;

public class LocalFileSystemTests
{
    private readonly LocalFileSystemProvider _local = new();

    [Fact]
    public async Task BrowsesAndChangesTheLocalDisk()
    {
        using var temp = new TempFolder();
        var folder = _local.CombinePath(temp.Path, "docs");
        await _local.CreateDirectoryAsync(folder);
        var file = _local.CombinePath(folder, "a.txt");
        await using (var write = await _local.OpenWriteAsync(file)) await write.WriteAsync("hello"u8.ToArray());
        // The append lands after the five bytes already written, giving the 11-byte "hello world"
        // that the size check below expects.
        await using (var append = await _local.OpenAppendAsync(file)) await append.WriteAsync(" world"u8.ToArray());

        var listed = Assert.Single(await _local.ListAsync(folder));
        Assert.Equal(("a.txt", file, false, 11L), (listed.Name, listed.FullPath, listed.IsDirectory, listed.SizeBytes));
        // Reading from offset 6 skips "hello " and returns only "world".
        Assert.Equal("world", await ReadAllAsync(await _local.OpenReadAsync(file, 6)));
        Assert.Equal(temp.Path, _local.GetParentPath(folder));

        var renamed = _local.CombinePath(temp.Path, "renamed");
        await _local.RenameAsync(folder, renamed);
        Assert.Equal("hello world", await ReadAllAsync(await _local.OpenReadAsync(_local.CombinePath(renamed, "a.txt"))));
        await _local.DeleteAsync(renamed, isDirectory: true);
        // The folder still held a.txt, so an empty listing shows the rename moved the folder
        // rather than copying it, and the directory delete removed its contents too.
        Assert.Empty(await _local.ListAsync(temp.Path));
    }

    [Fact]
    public async Task ZipsAndUnzipsAFolderToTheSameTree()
    {
        using var temp = new TempFolder();
        var source = Directory.CreateDirectory(temp["source"]);
        // sub/empty holds no files, so the round trip must also keep empty folders; Tree marks
        // folders with a trailing "/".
        Directory.CreateDirectory(Path.Combine(source.FullName, "sub", "empty"));
        File.WriteAllText(Path.Combine(source.FullName, "top.txt"), "top");
        File.WriteAllText(Path.Combine(source.FullName, "sub", "inner.txt"), "inner");
        var entry = (await _local.ListAsync(temp.Path)).Single(e => e.Name == "source");
        var progress = new List<string>();

        await ZipArchiver.CreateAsync(_local, [entry], temp["a.zip"], new SynchronousProgress(progress));
        await ZipArchiver.ExtractAsync(_local, temp["a.zip"], temp["out"]);

        // Progress reports forward-slash names that start at the archived item, so the nested file
        // is reported as "source/sub/inner.txt".
        Assert.Contains("source/sub/inner.txt", progress);
        // The archive names begin with the listed entry's name, so extraction rebuilds the tree
        // under out/source.
        Assert.Equal(Tree(source.FullName), Tree(temp["out/source"]));
    }

    [Fact]
    public async Task RefusesUnsafeArchivesBeforeWritingAnything()
    {
        using var temp = new TempFolder();
        WriteZip(temp["escape.zip"], ("ok.txt", "fine"), ("../x", "escaped"));
        // 100,000 identical characters compress far beyond a ratio of 50, so the limit passed
        // below refuses this archive.
        WriteZip(temp["bomb.zip"], ("ok.txt", "fine"), ("bomb.txt", new string('0', 100_000)));

        await Assert.ThrowsAsync<InvalidDataException>(() => ZipArchiver.ExtractAsync(_local, temp["escape.zip"], temp["out"]));
        await Assert.ThrowsAsync<InvalidDataException>(() => ZipArchiver.ExtractAsync(_local, temp["bomb.zip"], temp["out"],
            limits: new ZipArchiver.ExtractionLimits(MaxCompressionRatio: 50)));

        // Neither archive may leave anything behind: no output folder, and no x beside the
        // archives, which is where "../x" would resolve from out.
        Assert.False(Directory.Exists(temp["out"]));
        Assert.False(File.Exists(temp["x"]));
    }

    [Fact]
    public async Task RefusesToArchiveASymbolicLink()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp["target.txt"], "t");
        File.CreateSymbolicLink(temp["link.txt"], temp["target.txt"]);
        var link = (await _local.ListAsync(temp.Path)).Single(e => e.Name == "link.txt");

        // CreateAsync must throw IOException for a link entry instead of following it to the
        // target.
        await Assert.ThrowsAsync<IOException>(() => ZipArchiver.CreateAsync(_local, [link], temp["a.zip"]));
    }

    internal static async Task<string> ReadAllAsync(Stream stream)
    {
        // The helper owns the stream and disposes it, so callers can pass the result of
        // OpenReadAsync straight in.
        await using (stream)
        {
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return await reader.ReadToEndAsync();
        }
    }

    internal static void WriteZip(string path, params (string Name, string Text)[] entries)
    {
        // The archives are built with System.IO.Compression directly, not through ZipArchiver, so
        // they can hold names such as "../x" that an archiver might refuse to write.
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            // Each entry's writer is disposed before the next CreateEntry, because Create mode
            // allows only one open entry stream at a time.
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(text);
        }
    }

    /// <summary>
    /// Each item becomes its relative path plus "=" and its text for a file, or "/" for a folder
    /// (top.txt gives "top.txt=top"). The ordinal sort makes two trees compare equal whatever order
    /// the enumeration returns.
    /// </summary>
    internal static string[] Tree(string root) =>
        Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories)
            .Select(p => Path.GetRelativePath(root, p) + (File.Exists(p) ? "=" + File.ReadAllText(p) : "/"))
            .Order(StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Progress&lt;T&gt; reports on the thread pool later; this records each report at once.
    /// </summary>
    internal sealed class SynchronousProgress(List<string> reports) : IProgress<string>
    {
        public void Report(string value) => reports.Add(value);
    }
}
