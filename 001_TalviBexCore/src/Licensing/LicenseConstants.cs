/*
 * Licensing constants: schema version, an offline day count, and the names of the license, lease,
 * device request, device key and trusted-time files.
 */
namespace TalviBex.Core.Licensing;

public static class LicenseConstants
{
    public const int SchemaVersion = 1;
    public const int OfflineDays = 10;
    public const string LicenseFileName = "talvibex.license";
    public const string LeaseFileName = "lease.cache";
    public const string DeviceRequestFileName = "device-request.talvibex";
    public const string DeviceKeyFileName = ".device-key";
    public const string TrustedTimeFileName = ".trusted-time";
}
