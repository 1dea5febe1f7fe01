/*
 * Plain container for the screen vault's persisted JSON contents.
 */
namespace TalviBex.Core.Screen;

public sealed class ScreenDeviceData
{
    public string Certificate { get; set; } = "";
    public string OwnRelayId { get; set; } = "";
    public List<ScreenDevice> Devices { get; set; } = [];
}
