using System.Text.Json;

namespace TalviBex.Core.Security;

/// <summary>
/// Server certificate thumbprints the user trusted, keyed by "host:port". The whole map is
/// rewritten on every Trust call. All access goes under _gate.
/// </summary>
public sealed class TrustedCertificateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;
    private readonly Dictionary<string, string> _thumbprints;
    private readonly object _gate = new();

    private TrustedCertificateStore(string filePath, Dictionary<string, string> thumbprints)
    {
        _filePath = filePath;
        _thumbprints = thumbprints;
    }

    /// <summary>
    /// A missing, null, malformed or unreadable file starts with nothing trusted.
    /// </summary>
    public static TrustedCertificateStore Load(string filePath)
    {
        try
        {
            var thumbprints = File.Exists(filePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(filePath), JsonOptions)
                : null;
            return new(filePath, thumbprints ?? []);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return new(filePath, []);
        }
    }

    public bool IsTrusted(string hostKey, string thumbprint)
    {
        lock (_gate) return string.Equals(_thumbprints.GetValueOrDefault(hostKey), thumbprint, StringComparison.Ordinal);
    }

    public void Trust(string hostKey, string thumbprint)
    {
        lock (_gate)
        {
            _thumbprints[hostKey] = thumbprint;
            var directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            // Written beside the target and moved over it, so readers never see a half-written file.
            var temporaryPath = Path.Combine(directory ?? ".", $".{Path.GetFileName(_filePath)}.{Guid.NewGuid():N}.tmp");
            try
            {
                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(_thumbprints, JsonOptions));
                File.Move(temporaryPath, _filePath, overwrite: true);
            }
            finally
            {
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }
    }
}
