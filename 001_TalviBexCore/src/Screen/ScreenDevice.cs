namespace TalviBex.Core.Screen;

/// <summary>
/// A remembered device. RelayId is null for a device reached only by address.
/// </summary>
public sealed record ScreenDevice(
    string Id,
    string Name,
    string Address,
    int Port,
    bool Unattended,
    bool AllowControl,
    bool Blocked,
    string? RelayId = null);
