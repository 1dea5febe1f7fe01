/*
 * Loads and saves the SSH profile list as one JSON array through the atomic file writer. A
 * missing, null or malformed file, or an I/O error while not cancelled, loads as an empty list;
 * cancellation still propagates.
 */
using System.Text.Json;
using TalviBex.Core.Persistence;

namespace TalviBex.Core.RemoteAccess;

public sealed class SshConnectionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly AtomicJsonFile<List<SshConnectionProfile>> _file;

    public SshConnectionStore(string filePath)
    {
        _file = new AtomicJsonFile<List<SshConnectionProfile>>(filePath, JsonOptions);
    }

    public async Task<List<SshConnectionProfile>> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            return await _file.LoadAsync(ct).ConfigureAwait(false) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
        catch (IOException) when (!ct.IsCancellationRequested)
        {
            return [];
        }
    }

    public Task SaveAsync(IEnumerable<SshConnectionProfile> profiles, CancellationToken ct = default)
    {
        // ToList takes the snapshot at call time, so later changes to the caller's collection are
        // not written.
        return _file.SaveAsync(profiles.ToList(), ct);
    }
}
