/*
 * Possible results of a license check, from missing or invalid through expiry cases to Pro and
 * Development.
 */
namespace TalviBex.Core.Licensing;

public enum LicenseState
{
    Missing,
    Invalid,
    DeviceMismatch,
    SubscriptionExpired,
    LeaseMissing,
    LeaseExpired,
    Pro,
    Development
}
