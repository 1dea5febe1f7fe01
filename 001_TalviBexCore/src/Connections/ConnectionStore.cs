using System.Text.Json;
using TalviBex.Core.Persistence;

namespace TalviBex.Core.Connections;

/// <summary>
/// Сохранение набора <see cref="ConnectionProfile"/> между запусками
/// приложения в JSON-файл через AtomicJsonFile.
///
/// Пароли лежат в EncryptedPassword уже зашифрованными, сам store
/// ничего о шифровании не знает.
/// </summary>
public sealed class ConnectionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true
    };

    private readonly AtomicJsonFile<List<ConnectionProfile>> _file;

    public ConnectionStore(string filePath)
    {
        _file = new AtomicJsonFile<List<ConnectionProfile>>(filePath, JsonOptions);
    }

    /// <summary>Возвращает пустой список и при отсутствующем/поврежденном файле.</summary>
    public async Task<List<ConnectionProfile>> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            // A file that deserializes to null yields an empty list.
            var profiles = await _file.LoadAsync(ct).ConfigureAwait(false);
            return profiles ?? [];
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

    public async Task SaveAsync(IReadOnlyList<ConnectionProfile> profiles, CancellationToken ct = default)
    {
        // Copied into a List because the file is typed as List.
        await _file.SaveAsync(profiles.ToList(), ct).ConfigureAwait(false);
    }
}
