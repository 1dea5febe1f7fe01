namespace TalviBex.Core.RemoteAccess;

/// <summary>
/// A terminal channel for a remote access connection. Implementations own transport state
/// and expose a transport-independent byte stream plus window-size notifications.
/// </summary>
public interface ISshTerminalConnection : IAsyncDisposable
{
    /// <summary>
    /// Delivers raw bytes, so subscribers decode text themselves, whereas SendAsync takes a string.
    /// </summary>
    event EventHandler<byte[]>? DataReceived;
    event EventHandler<Exception>? Error;
    event EventHandler? Closed;

    bool IsConnected { get; }
    Task ConnectAsync(CancellationToken ct = default);
    Task SendAsync(string value, CancellationToken ct = default);
    void Resize(uint columns, uint rows, uint width, uint height);
    Task DisconnectAsync();
}
