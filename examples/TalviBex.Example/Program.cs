// A caller of the TalviBex libraries: lists a folder, zips it and unzips it again through the local
// file-system provider, then checks a messenger public ID and nickname.
using TalviBex.Core.Archiving;
using TalviBex.Core.FileSystems;
using TalviBex.Messenger;
using TalviBex.Messenger.Contracts;

if (args.Length != 5)
{
    Console.Error.WriteLine("usage: TalviBex.Example <folder> <zip-path> <output-folder> <public-id> <nickname>");
    return 2;
}
var (folder, zipPath, output, publicId, nickname) = (args[0], args[1], args[2], args[3], args[4]);

await using var local = new LocalFileSystemProvider();
var entries = await local.ListAsync(Path.GetFullPath(folder));
Console.WriteLine($"{local.DisplayName}: {folder}");
foreach (var entry in entries)
{
    Console.WriteLine(entry.IsDirectory ? $"  {entry.Name}/" : $"  {entry.Name} ({entry.SizeBytes} bytes)");
}

await ZipArchiver.CreateAsync(local, entries, Path.GetFullPath(zipPath), new ConsoleProgress("zipped"));
await ZipArchiver.ExtractAsync(local, Path.GetFullPath(zipPath), Path.GetFullPath(output), new ConsoleProgress("extracted"));

Console.WriteLine(MessengerPublicId.TryParse(publicId, out var id)
    ? $"public ID accepted: {id.Display}"
    : $"public ID refused: {publicId}");
Console.WriteLine(MessengerNickname.TryNormalize(nickname, out var normalized, out var uniquenessKey)
    ? $"nickname accepted: {normalized} (uniqueness key {uniquenessKey})"
    : $"nickname refused: {nickname}");
return 0;

/// <summary>
/// Prints each report at once; Progress&lt;T&gt; would print later, on the thread pool.
/// </summary>
sealed class ConsoleProgress(string verb) : IProgress<string>
{
    public void Report(string value) => Console.WriteLine($"  {verb} {value}");
}
