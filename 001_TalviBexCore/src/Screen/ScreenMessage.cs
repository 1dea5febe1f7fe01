namespace TalviBex.Core.Screen;

/// <summary>
/// A JSON control message sent between the two ends of a screen session.
/// </summary>
public sealed record ScreenMessage(string Type, int Version = ScreenProtocol.Version);
