/*
 * Holds one diagnostic event from a screen session as init-only properties: string fields default
 * to empty, and the metrics are nullable so an event can carry only the measurements that apply to
 * it. Any JSON property the serializer cannot map to a member is collected into AdditionalFields
 * by JsonExtensionData instead of being dropped.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalviBex.Core.Screen;

public sealed class ScreenDiagnosticEvent
{
    public string EventId { get; init; } = "";
    public string RunId { get; init; } = "";
    public int Sequence { get; init; }
    public DateTimeOffset RecordedAtUtc { get; init; }
    public string Kind { get; init; } = "";
    public string Route { get; init; } = "";
    public string Role { get; init; } = "";
    public string Outcome { get; init; } = "";
    public string? Reason { get; init; }
    public double? DurationMs { get; init; }
    public long? Frames { get; init; }
    public long? Bytes { get; init; }
    public long? DroppedFrames { get; init; }
    public long? QueueOverflows { get; init; }
    public long? PrivateBytes { get; init; }
    public long? WorkingSetBytes { get; init; }

    /// <summary>
    /// Unknown JSON fields land here, so the contract can refuse them.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalFields { get; init; }
}
