/*
 * Keeps trusted SSH host-key fingerprints in memory, keyed by normalized host and port, and
 * mirrors them to a JSON file. Load reads the file once and starts empty if it is missing, null,
 * malformed or fails with an IOException. Trust updates the map and rewrites the whole file
 * through a temporary file and a move, under the same lock that guards lookups.
 */
using System.Text.Json;

namespace TalviBex.Core.RemoteAccess;

public sealed class SshHostKeyStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;
    private readonly Dictionary<string, string> _fingerprints;
    private readonly object _gate = new();

    private SshHostKeyStore(string filePath, Dictionary<string, string> fingerprints)
    {
        _filePath = filePath;
        _fingerprints = fingerprints;
    }

    public static SshHostKeyStore Load(string filePath)
    {
        try
        {
            var fingerprints = File.Exists(filePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(filePath), JsonOptions)
                : null;
            return new(filePath, fingerprints ?? []);
        }
        catch (JsonException)
        {
            return new(filePath, []);
        }
        catch (IOException)
        {
            return new(filePath, []);
        }
    }

    public string? GetTrustedFingerprint(string host, int port)
    {
        // Returns null when the host and port have no stored fingerprint.
        lock (_gate) return _fingerprints.GetValueOrDefault(HostKey(host, port));
    }

    public bool IsTrusted(string host, int port, string fingerprint)
    {
        // Ordinal comparison: the fingerprint must match exactly, including any prefix such as
        // SHA256:.
        return string.Equals(GetTrustedFingerprint(host, port), fingerprint, StringComparison.Ordinal);
    }

    public void Trust(string host, int port, string fingerprint)
    {
        lock (_gate)
        {
            _fingerprints[HostKey(host, port)] = fingerprint;
            var directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            var temporaryPath = Path.Combine(directory ?? ".", $".{Path.GetFileName(_filePath)}.{Guid.NewGuid():N}.tmp");
            try
            {
                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(_fingerprints, JsonOptions));
                File.Move(temporaryPath, _filePath, overwrite: true);
            }
            finally
            {
                // Only removes the temporary file when the move did not happen, for example after
                // a failed write.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Trims and lowercases the host, so " Server1 " and "server1" with port 22 share the key
    /// server1:22.
    /// </summary>
    private static string HostKey(string host, int port) => $"{host.Trim().ToLowerInvariant()}:{port}";
}

/// <summary>
/// Thrown by the SSH connection when the server key is rejected. It carries the key details so they
/// can be shown or passed on to Trust.
/// </summary>
public sealed class SshHostKeyValidationException : Exception
{
    public SshHostKeyValidationException(SshHostKeyInfo hostKey, Exception? inner = null)
        : base("The SSH server host key is not trusted.", inner)
    {
        HostKey = hostKey;
    }

    public SshHostKeyInfo HostKey { get; }
}
