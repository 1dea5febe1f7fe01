/*
 * Loads and saves the VNC profile list as one JSON array through the atomic file writer. A
 * missing, null or malformed file, or an I/O error while not cancelled, loads as an empty list,
 * and cancellation still propagates.
 */
using System.Text.Json;
using TalviBex.Core.Persistence;

namespace TalviBex.Core.RemoteAccess;

public sealed class VncConnectionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly AtomicJsonFile<List<VncConnectionProfile>> _file;

    public VncConnectionStore(string filePath)
    {
        _file = new AtomicJsonFile<List<VncConnectionProfile>>(filePath, JsonOptions);
    }

    public async Task<List<VncConnectionProfile>> LoadAsync(CancellationToken ct = default)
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

    public Task SaveAsync(IEnumerable<VncConnectionProfile> profiles, CancellationToken ct = default)
    {
        // ToList fixes the snapshot at call time, so later changes to the caller's collection are
        // not written.
        return _file.SaveAsync(profiles.ToList(), ct);
    }
}
