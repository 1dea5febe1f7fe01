/*
 * Saves a value as JSON by writing a hidden, uniquely named temporary file in the target's
 * directory, forcing it to disk and moving it over the target, so the target is replaced whole.
 * Loading reads the target directly and does not take the semaphore. The semaphore only stops
 * saves through one instance from overlapping.
 */
using System.Text.Json;

namespace TalviBex.Core.Persistence;

/// <summary>
/// Persists JSON into a unique sibling temporary file and then atomically
/// replaces the target. Concurrent callers are serialized in-process.
/// </summary>
internal sealed class AtomicJsonFile<T>
{
    private readonly string _filePath;
    private readonly JsonSerializerOptions _options;
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    public AtomicJsonFile(string filePath, JsonSerializerOptions options)
    {
        _filePath = filePath;
        _options = options;
    }

    public async Task<T?> LoadAsync(CancellationToken ct = default)
    {
        // A missing file yields default instead of throwing.
        if (!File.Exists(_filePath)) return default;

        await using var stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 81920, FileOptions.Asynchronous);
        return await JsonSerializer.DeserializeAsync<T>(stream, _options, ct).ConfigureAwait(false);
    }

    public async Task SaveAsync(T value, CancellationToken ct = default)
    {
        await _writeGate.WaitAsync(ct).ConfigureAwait(false);
        string? temporaryPath = null;
        try
        {
            var directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            // Keeping the temporary file in the same directory makes the move a rename within one
            // volume. For a bare file name the directory is empty, so the temporary path is
            // relative to the working directory.
            temporaryPath = Path.Combine(directory ?? ".", $".{Path.GetFileName(_filePath)}.{Guid.NewGuid():N}.tmp");
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 81920, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, value, _options, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
                // Flush(true) puts the bytes on the device before the file replaces the target.
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, _filePath, overwrite: true);
            // Cleared so the finally block does not delete the file that is now the target.
            temporaryPath = null;
        }
        finally
        {
            if (temporaryPath is not null)
            {
                try
                {
                    // Cleanup errors are swallowed so the exception that caused the failure is the
                    // one that propagates.
                    File.Delete(temporaryPath);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            _writeGate.Release();
        }
    }
}
