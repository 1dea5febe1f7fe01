/*
 * Length-prefixed framing over a stream: each packet is a 4-byte big-endian length followed by
 * that many payload bytes. SendAsync and ReceiveAsync carry JSON-serialized ScreenMessage values
 * on top of this framing and cap a message at 4 KiB, while raw frames may reach 8 MiB.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace TalviBex.Core.Screen;

public static class ScreenProtocol
{
    public const int Version = 1;
    public const int MaxMessageBytes = 4 * 1024;
    public const int MaxFrameBytes = 8 * 1024 * 1024;

    public static async Task WriteAsync(Stream stream, byte[] bytes, CancellationToken ct)
    {
        if (bytes.Length is <= 0 or > MaxFrameBytes)
            throw new InvalidDataException("Invalid screen packet size.");
        var header = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(header, bytes.Length);
        await stream.WriteAsync(header, ct);
        await stream.WriteAsync(bytes, ct);
    }

    public static async Task<byte[]> ReadAsync(Stream stream, int maximum, CancellationToken ct)
    {
        var header = new byte[4];
        // ReadExactlyAsync throws EndOfStreamException if the stream ends before the full header
        // or payload arrives.
        await stream.ReadExactlyAsync(header, ct);
        int length = BinaryPrimitives.ReadInt32BigEndian(header);
        // A header with its high bit set reads as negative and is caught by `<= 0`. Both the
        // caller's maximum and MaxFrameBytes apply, so with a maximum of 4096 a header of 5000
        // fails before the buffer is allocated.
        if (length is <= 0 || length > maximum || length > MaxFrameBytes)
            throw new InvalidDataException("Invalid screen packet size.");
        var bytes = new byte[length];
        await stream.ReadExactlyAsync(bytes, ct);
        return bytes;
    }

    public static Task SendAsync(Stream stream, ScreenMessage message, CancellationToken ct) =>
        WriteAsync(stream, JsonSerializer.SerializeToUtf8Bytes(message), ct);

    public static async Task<ScreenMessage> ReceiveAsync(Stream stream, CancellationToken ct) =>
        JsonSerializer.Deserialize<ScreenMessage>(await ReadAsync(stream, MaxMessageBytes, ct))
        ?? throw new InvalidDataException("Missing screen message.");
}
