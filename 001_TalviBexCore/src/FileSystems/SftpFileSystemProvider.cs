/*
 * Exposes a remote SFTP server through IFileSystemProvider using one SSH.NET SftpClient that is
 * built in the constructor but only connects through ConnectAsync. Each file operation runs the
 * blocking client call in Task.Run inside ExecuteWithReconnectAsync. On a connection-type failure,
 * that wrapper logs, reconnects once and replays the same operation, and it reports state changes
 * through ConnectionState and ConnectionStateChanged. Every handshake checks the host key's
 * SHA-256 fingerprint against SshHostKeyStore, and a rejection is recorded so ReconnectAsync can
 * raise SshHostKeyValidationException. Paths are POSIX strings rooted at "/".
 */
using System.Net.Sockets;
using Renci.SshNet;
using Renci.SshNet.Common;
using Serilog;
using TalviBex.Core.RemoteAccess;

namespace TalviBex.Core.FileSystems;

/// <summary>
/// IFileSystemProvider поверх SSH.NET (Renci.SshNet.SftpClient). Дает панели
/// работу с любым SSH/SFTP-сервером одинаково с локальной файловой системой.
/// </summary>
public sealed class SftpFileSystemProvider : IFileSystemProvider, IConnectionStatusProvider, IRemoteFileSystemFeatures
{
    private readonly SftpClient _client;
    private readonly string _endpoint; // "host:port" — для логов.

    public FileSystemCapabilities Capabilities { get; } = new FileSystemCapabilities(
        false,
        true,
        false,
        false,
        true,
        true,
        true);

    /// <summary>
    /// The setter accepts only Binary and throws NotSupportedException for any other value, which
    /// matches SupportsTransferModeSelection being false.
    /// </summary>
    public FileTransferMode TransferMode
    {
        get => FileTransferMode.Binary;
        set
        {
            if (value != FileTransferMode.Binary)
            {
                throw new NotSupportedException("SFTP always transfers unmodified binary data.");
            }
        }
    }

    /// <summary>
    /// Хранилище доверенных host-key: ключ сервера сверяется с ранее
    /// подтвержденным отпечатком, любое расхождение отклоняет соединение.
    /// </summary>
    private readonly SshHostKeyStore _hostKeys;
    /// <summary>
    /// The HostKeyReceived handler sets this during a handshake, and ReconnectAsync clears it
    /// before each attempt, so it only ever describes the latest connection attempt.
    /// </summary>
    private SshHostKeyInfo? _rejectedHostKey;

    public SftpFileSystemProvider(
        string host,
        int port,
        string username,
        string password,
        SshHostKeyStore hostKeys)
    {
        // This only builds the client; no network traffic happens until ConnectAsync.
        _client = new SftpClient(host, port, username, password);
        _hostKeys = hostKeys;
        _client.KeepAliveInterval = TimeSpan.FromSeconds(30);
        _endpoint = $"{host}:{port}";

        // Отклоненный ключ запоминается, чтобы ReconnectAsync сообщил причину отказа.
        _client.HostKeyReceived += (_, e) =>
        {
            // FingerPrintSHA256, а не Fingerprint (MD5).
            string actual = "SHA256:" + e.FingerPrintSHA256;
            // When no fingerprint is stored, expected is null and the ordinal comparison fails, so
            // an unknown host is rejected exactly like a changed key, with null as the expected
            // value.
            string? expected = _hostKeys.GetTrustedFingerprint(host, port);
            e.CanTrust = string.Equals(expected, actual, StringComparison.Ordinal);
            _rejectedHostKey = e.CanTrust
                ? null
                : new SshHostKeyInfo(
                    host, port, e.HostKeyName, e.KeyLength, actual, expected);
        };
    }

    public bool IsSecureConnection => true;

    public string DisplayName => _client.ConnectionInfo.Host;

    public string RootPath => "/";

    public bool IsConnected => _client.IsConnected;
    public bool SupportsTransferModeSelection => false;

    private async Task ReconnectAsync(CancellationToken ct)
    {
        SetConnectionState(FileSystemConnectionState.Connecting);
        _rejectedHostKey = null;
        try
        {
            await Task.Run(() =>
            {
                try
                {
                    // Any existing session is dropped first so that Connect always starts a fresh
                    // handshake; failures while disconnecting are ignored.
                    if (_client.IsConnected)
                    {
                        _client.Disconnect();
                    }
                }
                catch
                {
                    // Уже отключено — не ошибка.
                }

                // Connect runs the handshake, which raises HostKeyReceived before authentication.
                _client.Connect();
            }, ct);
            SetConnectionState(FileSystemConnectionState.Connected);
        }
        catch (Exception ex) when (_rejectedHostKey is { } hostKey)
        {
            // This is reached only when the handler rejected the key, and the original connect
            // error is kept as the inner exception.
            SetConnectionState(FileSystemConnectionState.Disconnected);
            throw new SshHostKeyValidationException(hostKey, ex);
        }
        catch
        {
            // Every other failure, cancellation included, leaves the state Disconnected and
            // rethrows unchanged.
            SetConnectionState(FileSystemConnectionState.Disconnected);
            throw;
        }
    }

    private void SetConnectionState(FileSystemConnectionState state)
    {
        // Событие только при смене состояния.
        if (ConnectionState == state)
        {
            return;
        }

        // The state is stored before the event fires, so handlers that read ConnectionState see
        // the new value.
        ConnectionState = state;
        ConnectionStateChanged?.Invoke(state);
    }

    public FileSystemConnectionState ConnectionState { get; private set; }

    public event Action<FileSystemConnectionState>? ConnectionStateChanged;

    /// <summary>
    /// Реальный connect (TCP → SSH handshake → password auth), в отличие от конструктора.
    /// </summary>
    public Task ConnectAsync(CancellationToken ct = default) => ReconnectAsync(ct);

    public Task<IReadOnlyList<FileEntry>> ListAsync(string path, CancellationToken ct = default)
        => ExecuteWithReconnectAsync(() => Task.Run<IReadOnlyList<FileEntry>>(() =>
        {
            string remote = string.IsNullOrEmpty(path) ? "/" : path;
            // Server pseudo-entries are dropped, and Unix dot-files such as ".bashrc" are flagged
            // hidden by name alone.
            return _client.ListDirectory(remote)
                // "." и ".." — псевдо-каталоги сервера; в листинге панели не показываются.
                .Where(e => e.Name != "." && e.Name != "..")
                .Select(e => new FileEntry(
                    e.Name,
                    e.FullName,
                    e.IsDirectory,
                    e.Length,
                    e.LastWriteTimeUtc,
                    IsHidden: e.Name.StartsWith('.'),
                    IsSymbolicLink: e.IsSymbolicLink))
                .ToList();
        }, ct), ct);

    /// <summary>
    /// The operation is a factory, so a retry after reconnecting opens a brand-new stream instead
    /// of reusing a failed task.
    /// </summary>
    public Task<Stream> OpenReadAsync(string path, CancellationToken ct = default)
        => ExecuteWithReconnectAsync(() => Task.Run<Stream>(() => _client.OpenRead(path), ct), ct);

    public Task<Stream> OpenReadAsync(string path, long offset, CancellationToken ct = default)
        => ExecuteWithReconnectAsync(() => Task.Run<Stream>(() =>
        {
            Stream stream = _client.OpenRead(path);
            stream.Seek(offset, SeekOrigin.Begin);
            return stream;
        }, ct), ct);

    public Task<Stream> OpenWriteAsync(string path, CancellationToken ct = default)
        => ExecuteWithReconnectAsync(() => Task.Run<Stream>(() => _client.OpenWrite(path), ct), ct);

    public Task<Stream> OpenAppendAsync(string path, CancellationToken ct = default)
        => ExecuteWithReconnectAsync(() => Task.Run<Stream>(() => _client.Open(path, FileMode.Append, FileAccess.Write), ct), ct);

    public Task CreateDirectoryAsync(string path, CancellationToken ct = default)
        => ExecuteWithReconnectAsync(() => Task.Run(() => _client.CreateDirectory(path), ct), ct);

    public Task DeleteAsync(string path, bool isDirectory, CancellationToken ct = default)
        => ExecuteWithReconnectAsync(() => Task.Run(() =>
        {
            if (isDirectory)
            {
                // SFTP directory removal is not recursive, so the server refuses a directory that
                // still has contents.
                _client.DeleteDirectory(path);
            }
            else
            {
                _client.DeleteFile(path);
            }
        }, ct), ct);

    /// <summary>
    /// One rename call serves both files and directories.
    /// </summary>
    public Task RenameAsync(string fromPath, string toPath, CancellationToken ct = default)
        => ExecuteWithReconnectAsync(() => Task.Run(() => _client.RenameFile(fromPath, toPath), ct), ct);

    /// <summary>
    /// For example, "/" plus "a" gives "/a", and "/home/u/" plus "a" gives "/home/u/a".
    /// </summary>
    public string CombinePath(string basePath, string name)
        => string.IsNullOrEmpty(basePath) || basePath == "/"
            ? "/" + name
            : basePath.TrimEnd('/') + "/" + name;

    public string? GetParentPath(string path)
    {
        if (string.IsNullOrEmpty(path) || path == "/")
        {
            return null;
        }

        // For example, "/home/u/" trims to "/home/u" with its last slash at 5, giving "/home".
        // "/etc" has its slash at 0, and "name" has none (-1), so both give "/".
        string trimmed = path.TrimEnd('/');
        int lastSlash = trimmed.LastIndexOf('/');
        return lastSlash <= 0 ? "/" : trimmed[..lastSlash];
    }

    private async Task<T> ExecuteWithReconnectAsync<T>(Func<Task<T>> operation, CancellationToken ct)
    {
        try
        {
            // A success marks the provider Connected, which also clears an earlier Disconnected
            // state.
            var result = await operation();
            SetConnectionState(FileSystemConnectionState.Connected);
            return result;
        }
        catch (Exception ex) when (IsConnectionFailure(ex) && !ct.IsCancellationRequested)
        {
            // Only connection-type failures that were not caused by cancellation get here; other
            // errors, such as a missing path, propagate untouched without a reconnect.
            Log.Warning(ex, "SFTP operation failed on {Host}, reconnecting and retrying once", _endpoint);
            // If reconnecting fails, its exception propagates, for example a host-key rejection,
            // and the operation is not retried.
            await ReconnectAsync(ct);
            try
            {
                // This is the single retry. A second connection failure marks the provider
                // Disconnected and rethrows, and there is no third attempt.
                return await operation();
            }
            catch (Exception retryEx) when (IsConnectionFailure(retryEx))
            {
                SetConnectionState(FileSystemConnectionState.Disconnected);
                throw;
            }
        }
    }

    /// <summary>
    /// This follows the same one-reconnect, one-retry sequence for operations without a result.
    /// </summary>
    private async Task ExecuteWithReconnectAsync(Func<Task> operation, CancellationToken ct)
    {
        try
        {
            await operation();
            SetConnectionState(FileSystemConnectionState.Connected);
        }
        catch (Exception ex) when (IsConnectionFailure(ex) && !ct.IsCancellationRequested)
        {
            Log.Warning(ex, "SFTP operation failed on {Host}, reconnecting and retrying once", _endpoint);
            await ReconnectAsync(ct);
            try
            {
                await operation();
            }
            catch (Exception retryEx) when (IsConnectionFailure(retryEx))
            {
                SetConnectionState(FileSystemConnectionState.Disconnected);
                throw;
            }
        }
    }

    /// <summary>
    /// Exceptions derived from these types also count, so any IOException from a stream triggers a
    /// reconnect.
    /// </summary>
    private static bool IsConnectionFailure(Exception ex) =>
        ex is SshConnectionException
            or SocketException
            or ObjectDisposedException
            or IOException
            or TimeoutException;

    /// <summary>
    /// The finally block always marks the provider Disconnected and disposes the client, even when
    /// Disconnect throws.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        try
        {
            if (_client.IsConnected)
            {
                _client.Disconnect();
            }
        }
        finally
        {
            SetConnectionState(FileSystemConnectionState.Disconnected);
            _client.Dispose();
        }

        return ValueTask.CompletedTask;
    }
}
