/*
 * Round-trips control messages and raw packets through ScreenProtocol on memory streams. It checks
 * ScreenDiagnosticContract against one valid batch and four that each break one rule, and checks
 * relay ID normalizing, validation and grouping. Batch and Event build valid defaults, and each
 * failing case changes one thing.
 */
using System.Text.Json;
using TalviBex.Core.Screen;

namespace TalviBex.Tests;

public class ScreenTests
{
    /// <summary>
    /// A fixed clock keeps the age check deterministic: default events are one minute old, the
    /// stale one 26 hours.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task AControlMessageComesBackThroughTheStream()
    {
        var stream = new MemoryStream();
        await ScreenProtocol.SendAsync(stream, new ScreenMessage("hello"), CancellationToken.None);
        // The stream is rewound so the receive reads what was just sent.
        stream.Position = 0;

        // Version was left to its default on send, and it must come back as
        // ScreenProtocol.Version.
        Assert.Equal(new ScreenMessage("hello", ScreenProtocol.Version), await ScreenProtocol.ReceiveAsync(stream, CancellationToken.None));
    }

    [Fact]
    public async Task PacketsOfABadSizeAreRefused()
    {
        // A zero-length packet is refused on write.
        await Assert.ThrowsAsync<InvalidDataException>(() => ScreenProtocol.WriteAsync(new MemoryStream(), [], CancellationToken.None));

        var stream = new MemoryStream();
        await ScreenProtocol.WriteAsync(stream, new byte[100], CancellationToken.None);
        stream.Position = 0;
        // A 100-byte packet read with 99 as the size argument must be refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => ScreenProtocol.ReadAsync(stream, 99, CancellationToken.None));
    }

    [Fact]
    public void AWellFormedDiagnosticBatchIsAccepted()
    {
        ScreenDiagnosticContract.Validate(Batch(), Now);
    }

    [Fact]
    public void DiagnosticBatchesThatBreakARuleAreRefused()
    {
        var run = Guid.NewGuid().ToString("N");
        // Two events sharing a run and sequence number 3 form a duplicate.
        var repeated = Batch(Event(run, 3), Event(run, 3));
        var stale = Batch(Event(recordedAt: Now.AddHours(-26)));
        var unknownKind = Batch(Event(kind: "telemetry"));
        // An unknown top-level property is spliced into the serialized batch before it is read
        // back, so the contract sees an unknown field.
        var extraField = JsonSerializer.Deserialize<ScreenDiagnosticBatch>(
            JsonSerializer.Serialize(Batch()).Replace("\"SchemaVersion\"", "\"Extra\":1,\"SchemaVersion\""))!;

        foreach (var batch in new[] { repeated, stale, unknownKind, extraField })
            Assert.Throws<InvalidDataException>(() => ScreenDiagnosticContract.Validate(batch, Now));
    }

    [Fact]
    public void RelayIdsAreNormalizedValidatedAndGrouped()
    {
        // Leading, trailing and inner spaces, a hyphen and a no-break space are all removed,
        // leaving twelve digits.
        const string typed = " 123-456\u00A0789 012 ";
        Assert.Equal("123456789012", ScreenBrokerProtocol.NormalizeId(typed));
        Assert.True(ScreenBrokerProtocol.IsValidId(typed));
        Assert.Equal("123 456 789 012", ScreenBrokerProtocol.FormatId(typed));

        Assert.False(ScreenBrokerProtocol.IsValidId("123 456 789 01"));
        Assert.False(ScreenBrokerProtocol.IsValidId("123 456 789 01a"));
        Assert.Equal("", ScreenBrokerProtocol.NormalizeId(null));
    }

    /// <summary>
    /// With no events given, the batch holds one default event so it stays valid.
    /// </summary>
    private static ScreenDiagnosticBatch Batch(params ScreenDiagnosticEvent[] events) => new()
    {
        SchemaVersion = 2,
        BatchId = Guid.NewGuid().ToString("N"),
        DiagnosticId = Guid.NewGuid().ToString("N"),
        AppVersion = "1.4.0",
        Edition = "FREE",
        OperatingSystem = "Debian 12",
        OsArchitecture = "X64",
        ProcessArchitecture = "X64",
        Events = events.Length == 0 ? [Event()] : [.. events],
    };

    /// <summary>
    /// Every call gets fresh event and run IDs unless run is given, and is recorded one minute
    /// before Now.
    /// </summary>
    private static ScreenDiagnosticEvent Event(string? run = null, int sequence = 1, DateTimeOffset? recordedAt = null, string kind = "connection") => new()
    {
        EventId = Guid.NewGuid().ToString("N"),
        RunId = run ?? Guid.NewGuid().ToString("N"),
        Sequence = sequence,
        RecordedAtUtc = recordedAt ?? Now.AddMinutes(-1),
        Kind = kind,
        Route = "relay",
        Role = "viewer",
        Outcome = "success",
        DurationMs = 1200,
        Bytes = 4096,
    };
}
