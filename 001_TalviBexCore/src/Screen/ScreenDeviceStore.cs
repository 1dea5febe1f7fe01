/*
 * Keeps this machine's screen certificate, its own relay ID and up to 100 known devices in one
 * DPAPI-encrypted JSON file readable only by the current Windows user. Every operation goes
 * through Access, which locks the file with a named mutex, loads a snapshot or starts empty, runs
 * a callback and, for writing calls, re-encrypts and replaces the file.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace TalviBex.Core.Screen;

public sealed class ScreenDeviceStore
{
    private readonly string _directory;
    public ScreenDeviceStore(string? directory = null) =>
        _directory = directory ?? Path.Combine(AppPaths.RootDirectory, "Screen");

    /// <summary>
    /// Changes made by action are saved only when write is true; if action throws, nothing is
    /// saved.
    /// </summary>
    public T Access<T>(Func<ScreenDeviceData, T> action, bool write = false)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var path = Path.GetFullPath(Path.Combine(_directory, "devices.dpapi"));
        // Hashing the full path gives each vault folder its own lock and keeps path characters out
        // of the name; Local limits it to the session.
        using var mutex = new Mutex(false,
            "Local\\TalviBex.Screen." + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(path))));
        bool owned = false;
        try
        {
            try { owned = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned) throw new TimeoutException("Screen vault busy.");
            // A missing file yields empty data, while a file decrypting to JSON null is rejected.
            var data = File.Exists(path)
                ? JsonSerializer.Deserialize<ScreenDeviceData>(
                    ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)) ?? throw new InvalidDataException("Invalid screen vault.")
                : new ScreenDeviceData();
            var value = action(data);
            if (write)
            {
                Directory.CreateDirectory(_directory);
                var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(data), null, DataProtectionScope.CurrentUser);
                // Writing to a unique temp file and then moving it over the target avoids a
                // half-written vault, and the finally removes the temp file if the move failed.
                var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try { File.WriteAllBytes(temp, bytes); File.Move(temp, path, true); } finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            return value;
        }
        finally { if (owned) mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// On first call this creates a 2048-bit RSA self-signed certificate, valid from one day ago
    /// for ten years, and stores it as PFX inside the encrypted vault.
    /// </summary>
    public X509Certificate2 Identity() => Access(data =>
    {
        if (data.Certificate.Length == 0)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=TalviBex Screen", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            data.Certificate = Convert.ToBase64String(certificate.Export(X509ContentType.Pfx));
        }
        return X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(data.Certificate), null, X509KeyStorageFlags.DefaultKeySet);
    }, true);

    public string? RelayId() => Access(data => !ScreenBrokerProtocol.IsValidId(data.OwnRelayId)
        ? null
        : ScreenBrokerProtocol.FormatId(data.OwnRelayId), false);

    public void SetRelayId(string value)
    {
        if (!ScreenBrokerProtocol.IsValidId(value))
            throw new FormatException("Invalid screen device ID.");
        Access(data =>
        {
            data.OwnRelayId = ScreenBrokerProtocol.NormalizeId(value);
            return true;
        }, true);
    }

    public ScreenDevice[] List() => Access(data => data.Devices.ToArray(), false);
    public ScreenDevice? Find(string id) => Access(data => data.Devices.FirstOrDefault(d => d.Id == id), false);
    /// <summary>
    /// Both IDs are normalized before an ordinal comparison, and devices without a relay ID are
    /// skipped.
    /// </summary>
    public ScreenDevice? FindByRelayId(string relayId)
    {
        string normalized = ScreenBrokerProtocol.NormalizeId(relayId);
        return Access(data => data.Devices.FirstOrDefault(d =>
            !string.IsNullOrWhiteSpace(d.RelayId) &&
            string.Equals(ScreenBrokerProtocol.NormalizeId(d.RelayId), normalized, StringComparison.Ordinal)), false);
    }

    public void Remember(ScreenDevice device) => Access(data =>
    {
        // An existing Id is left unchanged rather than replaced, so the limit applies only to new
        // devices.
        if (data.Devices.FirstOrDefault(d => d.Id == device.Id) is not null) return false;
        if (data.Devices.Count >= 100) throw new InvalidOperationException("Screen device limit reached.");
        data.Devices.Add(device);
        return true;
    }, true);

    public void Update(string id, string name, string address, int port, bool unattended, bool control, bool blocked) => Access(data =>
    {
        int index = data.Devices.FindIndex(d => d.Id == id);
        if (index < 0) throw new InvalidOperationException("Device no longer exists.");
        data.Devices[index] = data.Devices[index] with { Name = name, Address = address, Port = port,
            Unattended = unattended, AllowControl = control, Blocked = blocked };
        return true;
    }, true);

    /// <summary>
    /// Both values must be exactly 64 hex digits (32 bytes), or the result is false. Decoding makes
    /// "AB…" equal "ab…", and FixedTimeEquals takes no less time when the bytes differ early.
    /// </summary>
    public static bool MatchesSecret(string? supplied, string expected) =>
        supplied is { Length: 64 } && supplied.All(Uri.IsHexDigit) && expected.Length == 64 && expected.All(Uri.IsHexDigit) &&
        CryptographicOperations.FixedTimeEquals(Convert.FromHexString(supplied), Convert.FromHexString(expected));
}
