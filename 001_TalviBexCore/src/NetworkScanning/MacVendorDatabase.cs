/*
 * Maps a MAC address to the organization holding its IEEE prefix, using a gzip-compressed JSON
 * dictionary read from an assembly resource on first lookup and kept afterwards.
 */
using System.Collections.Frozen;
using System.IO.Compression;
using System.Text.Json;

namespace TalviBex.Core.NetworkScanning;

// Compact IEEE MA-L/MA-M/MA-S database embedded in the assembly.
public static class MacVendorDatabase
{
    /// <summary>
    /// Lazy runs Load once; if loading fails, the empty dictionary is cached too, so every later
    /// Find returns null.
    /// </summary>
    private static readonly Lazy<FrozenDictionary<string, string>> Vendors = new(Load);

    public static string? Find(string? macAddress)
    {
        if (string.IsNullOrWhiteSpace(macAddress)) return null;
        // 00-1A-2B-3C-4D-5E and 001a.2b3c.4d5e both become 001A2B3C4D5E after uppercasing.
        string hex = macAddress.Replace(":", "").Replace("-", "").Replace(".", "");
        if (hex.Length != 12 || hex.Any(c => !char.IsAsciiHexDigit(c))) return null;
        hex = hex.ToUpperInvariant();

        // Locally administered and multicast MAC addresses do not correspond to an IEEE OUI assignment.
        if ((Convert.ToByte(hex[..2], 16) & 0x03) != 0) return null;
        // Longest prefix first, so a smaller MA-S or MA-M block wins over the MA-L block
        // containing it; ordinal lookup matches only uppercase hex keys.
        foreach (int prefixLength in new[] { 9, 7, 6 })
        {
            if (Vendors.Value.TryGetValue(hex[..prefixLength], out string? organization)) return organization;
        }
        return null;
    }

    private static FrozenDictionary<string, string> Load()
    {
        try
        {
            using Stream resource = typeof(MacVendorDatabase).Assembly
                .GetManifestResourceStream("TalviBex.MacVendors.json.gz")
                ?? throw new InvalidDataException("Embedded MAC vendor database is missing.");
            using var gzip = new GZipStream(resource, CompressionMode.Decompress);
            return (JsonSerializer.Deserialize<Dictionary<string, string>>(gzip)
                    ?? throw new InvalidDataException("Embedded MAC vendor database is empty."))
                .ToFrozenDictionary(StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or ArgumentException)
        {
            Serilog.Log.Error(ex, "Could not load the offline MAC vendor database");
            return FrozenDictionary<string, string>.Empty;
        }
    }
}
