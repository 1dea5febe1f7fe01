/*
 * Checks a diagnostic batch against a fixed schema and throws InvalidDataException at the first
 * rule it breaks, so returning normally means the batch passed. Validate first checks the batch
 * identity and build metadata. It then walks the events, checking identity, ordering within each
 * run, the timestamp window, the category values against ordinal (case-sensitive) allow-lists, and
 * numeric ranges. The serialized size is checked last. The private helpers Id, Text, Token, Number
 * and Count hold the per-field rules.
 */
using System.Text.Json;

namespace TalviBex.Core.Screen;

public static class ScreenDiagnosticContract
{
    public const int MaxBatchBytes = 65_536;
    public const int MaxEvents = 100;

    private static readonly HashSet<string> Kinds = new(StringComparer.Ordinal)
    {
        "connection", "quality", "recovery", "resource", "worker_exit"
    };

    private static readonly HashSet<string> Routes = new(StringComparer.Ordinal)
    {
        "lan", "relay", "direct", "unknown"
    };

    private static readonly HashSet<string> Roles = new(StringComparer.Ordinal)
    {
        "host", "viewer", "unknown"
    };

    private static readonly HashSet<string> Outcomes = new(StringComparer.Ordinal)
    {
        "started", "success", "failure", "cancelled", "timeout", "sample"
    };

    private static readonly HashSet<string> Reasons = new(StringComparer.Ordinal)
    {
        "none", "network_lost", "peer_disconnected", "worker_crash",
        "worker_timeout", "queue_full", "decode_failed", "auth_failed",
        "cancelled", "unknown"
    };

    public static void Validate(ScreenDiagnosticBatch batch, DateTimeOffset now)
    {
        // A null AdditionalFields passes because `?.Count > 0` is false for null; a non-empty one
        // rejects the batch.
        if (batch.SchemaVersion is not (1 or 2) ||
            !Id(batch.BatchId) || !Id(batch.DiagnosticId) ||
            batch.AdditionalFields?.Count > 0)
        {
            throw new InvalidDataException("Invalid diagnostic batch identity.");
        }
        if (!Text(batch.AppVersion, 1, 40) ||
            batch.Edition is not ("FREE" or "PRO" or "DEV") ||
            !Text(batch.OperatingSystem, 1, 120) ||
            !Token(batch.OsArchitecture, 16) ||
            !Token(batch.ProcessArchitecture, 16))
        {
            throw new InvalidDataException("Invalid diagnostic build metadata.");
        }
        // Between 1 and MaxEvents events are allowed, so an empty list is rejected just as a null
        // one is.
        if (batch.Events is null || batch.Events.Count is < 1 or > MaxEvents)
            throw new InvalidDataException("Invalid diagnostic event count.");

        // Event ids must be unique across the whole batch. Sequence numbers must rise strictly
        // within each RunId in list order: for one run, 3 then 5 passes, but 3 then 3 fails.
        // Different runs are tracked independently.
        var eventIds = new HashSet<string>(StringComparer.Ordinal);
        var sequences = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var entry in batch.Events)
        {
            if (entry is null || !Id(entry.EventId) || !eventIds.Add(entry.EventId) ||
                !Id(entry.RunId) || entry.Sequence is < 1 or > 1_000_000)
            {
                throw new InvalidDataException("Invalid diagnostic event identity or sequence.");
            }
            if (sequences.TryGetValue(entry.RunId, out var last) && entry.Sequence <= last)
                throw new InvalidDataException("Invalid diagnostic event identity or sequence.");
            sequences[entry.RunId] = entry.Sequence;

            // The timestamp must carry a zero offset and lie between 25 hours before now and 5
            // minutes after it.
            if (entry.RecordedAtUtc.Offset != TimeSpan.Zero ||
                entry.RecordedAtUtc < now.AddHours(-25) || entry.RecordedAtUtc > now.AddMinutes(5))
            {
                throw new InvalidDataException("Invalid diagnostic timestamp.");
            }
            // Reason may be null. Schema version 1 only allows the Role "unknown".
            if (!Kinds.Contains(entry.Kind) || !Routes.Contains(entry.Route) ||
                !Roles.Contains(entry.Role) ||
                (batch.SchemaVersion == 1 && entry.Role != "unknown") ||
                !Outcomes.Contains(entry.Outcome) || entry.AdditionalFields?.Count > 0 ||
                (entry.Reason is not null && !Reasons.Contains(entry.Reason)))
            {
                throw new InvalidDataException("Invalid diagnostic category.");
            }
            // Null values skip these checks. Duration is capped at 86,400,000 ms (24 hours), bytes
            // at 2^40, and the memory fields at 2^36.
            Number(entry.DurationMs, 0, 86_400_000, "duration");
            Count(entry.Frames, 10_000_000, "frames");
            Count(entry.Bytes, 1_099_511_627_776, "bytes");
            Count(entry.DroppedFrames, 10_000_000, "dropped frames");
            Count(entry.QueueOverflows, 10_000_000, "queue overflows");
            Count(entry.PrivateBytes, 68_719_476_736, "private bytes");
            Count(entry.WorkingSetBytes, 68_719_476_736, "working set");
        }

        // The size is measured by re-serializing with default options, so it reflects that output
        // rather than the bytes that arrived.
        int length = JsonSerializer.SerializeToUtf8Bytes(batch).Length;
        if (length > MaxBatchBytes) throw new InvalidDataException("Diagnostic batch is too large.");
    }

    private static bool Id(string? value) =>
        value is { Length: 32 } && Guid.TryParseExact(value, "N", out _);

    private static bool Text(string? value, int minimum, int maximum) =>
        value is not null && value.Length >= minimum && value.Length <= maximum &&
        value.All(c => !char.IsControl(c));

    /// <summary>
    /// value! is reached only after Text has returned true, which rules out null.
    /// </summary>
    private static bool Token(string? value, int maximum) =>
        Text(value, 1, maximum) && value!.All(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// NaN and infinity are tested explicitly because every comparison with NaN is false, so the
    /// range test alone would let NaN through.
    /// </summary>
    private static void Number(double? value, double minimum, double maximum, string name)
    {
        if (value is not null &&
            (double.IsNaN(value.Value) || double.IsInfinity(value.Value) ||
             value.Value < minimum || value.Value > maximum))
        {
            throw new InvalidDataException($"Invalid diagnostic {name}.");
        }
    }

    /// <summary>
    /// Lifted comparisons on a null long? are false, so a null value passes.
    /// </summary>
    private static void Count(long? value, long maximum, string name)
    {
        if (value < 0 || value > maximum)
            throw new InvalidDataException($"Invalid diagnostic {name}.");
    }
}
