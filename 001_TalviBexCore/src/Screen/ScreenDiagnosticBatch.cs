/*
 * Describes one uploaded diagnostics batch: identifiers, app and platform details, and its events,
 * all set once at creation or deserialization.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalviBex.Core.Screen;

public sealed class ScreenDiagnosticBatch
{
    public int SchemaVersion { get; init; }
    public string BatchId { get; init; } = "";
    public string DiagnosticId { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public string Edition { get; init; } = "";
    public string OperatingSystem { get; init; } = "";
    public string OsArchitecture { get; init; } = "";
    public string ProcessArchitecture { get; init; } = "";
    public List<ScreenDiagnosticEvent> Events { get; init; } = [];

    /// <summary>
    /// Unknown JSON properties are collected here so they survive a read and write.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalFields { get; init; }
}
