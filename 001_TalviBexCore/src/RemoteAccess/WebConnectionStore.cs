/*
 * Loads and saves the web profile list as one JSON array through the atomic file writer. A
 * missing, null or malformed file, or an I/O error while not cancelled, loads as an empty list,
 * while cancellation propagates.
 */
using System.Text.Json;
using TalviBex.Core.Persistence;

namespace TalviBex.Core.RemoteAccess;

public sealed class WebConnectionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly AtomicJsonFile<List<WebConnectionProfile>> _file;

    public WebConnectionStore(string filePath)
    {
        _file = new AtomicJsonFile<List<WebConnectionProfile>>(filePath, JsonOptions);
    }

    public async Task<List<WebConnectionProfile>> LoadAsync(CancellationToken ct = default)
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

    public Task SaveAsync(IEnumerable<WebConnectionProfile> profiles, CancellationToken ct = default)
        => _file.SaveAsync(profiles.ToList(), ct);
}
