using System.Text.Json;
using TalviBex.Core.Persistence;

namespace TalviBex.Core.RemoteAccess;

public sealed class RemoteAccessLayoutStore
{
    private static readonly JsonSerializerOptions JsonOptions =
        new() { WriteIndented = true };

    private readonly AtomicJsonFile<RemoteAccessLayoutState> _file;

    public RemoteAccessLayoutStore(string filePath)
    {
        _file = new AtomicJsonFile<RemoteAccessLayoutState>(filePath, JsonOptions);
    }

    /// <summary>
    /// Unreadable or missing content always yields a default layout instead of an exception.
    /// </summary>
    public async Task<RemoteAccessLayoutState> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            return await _file.LoadAsync(ct).ConfigureAwait(false)
                ?? new RemoteAccessLayoutState();
        }
        catch (JsonException)
        {
            // Corrupted or incompatible file at an exact path: fall back without deleting it.
            return new RemoteAccessLayoutState();
        }
        catch (IOException) when (!ct.IsCancellationRequested)
        {
            // A broken UI organization file must not block access to legacy profiles.
            return new RemoteAccessLayoutState();
        }
    }

    public Task SaveAsync(RemoteAccessLayoutState state, CancellationToken ct = default) =>
        _file.SaveAsync(state, ct);
}
