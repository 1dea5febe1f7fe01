/*
 * Update release channels to choose from: Stable or Beta.
 */
namespace TalviBex.Core.Settings;

public enum UpdateChannel
{
    Stable,
    Beta
}
