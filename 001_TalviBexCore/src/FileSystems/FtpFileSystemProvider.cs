/*
 * Adapts a FluentFTP async client to the application's file system contract, optionally over
 * explicit FTPS. Every file operation goes through a wrapper that runs it once and, on a
 * connection-type failure, reconnects and retries the same delegate a single time. Connecting,
 * Connected and Disconnected changes are published through one event. A certificate that fails
 * normal validation is checked against a trust store keyed by host:port. An unknown certificate is
 * rejected and kept as PendingCertificate, which TrustPendingCertificate can add to the store for
 * later handshakes.
 */
using FluentFTP;
using Serilog;
using TalviBex.Core.Security;

namespace TalviBex.Core.FileSystems;

public sealed class FtpFileSystemProvider : IFileSystemProvider, IConnectionStatusProvider, IRemoteFileSystemFeatures, ICertificateTrustChallengeProvider
{
    private readonly AsyncFtpClient _client;
    private readonly TrustedCertificateStore? _certificateTrust;
    /// <summary>
    /// The key is host:port, so a trusted certificate applies to one endpoint only, and another
    /// port on the same host is checked separately.
    /// </summary>
    private readonly string _hostKey;
    private readonly bool _useFtps;

    /// <summary>
    /// Set only when a handshake is rejected and never cleared here, so it holds the most recent
    /// rejection.
    /// </summary>
    public UntrustedCertificateInfo? PendingCertificate { get; private set; }

    /// <summary>
    /// Resumable download corresponds to the offset overload of OpenReadAsync.
    /// </summary>
    public FileSystemCapabilities Capabilities { get; } = new(
        SupportsChecksum: false,
        SupportsResumableDownload: true,
        SupportsResumableUpload: false,
        SupportsPreserveTimestamp: false,
        SupportsOverwrite: true,
        SupportsRename: true,
        SupportsDelete: true);

    public FtpFileSystemProvider(string host, int port, string username, string password, bool useFtps, TrustedCertificateStore? certificateTrust = null)
    {
        _client = new AsyncFtpClient(host, username, password, port);
        _certificateTrust = certificateTrust;
        _hostKey = $"{host}:{port}";
        _useFtps = useFtps;
        // The validation handler is attached only for FTPS, so plain FTP never sets
        // PendingCertificate.
        if (useFtps)
        {
            _client.Config.EncryptionMode = FtpEncryptionMode.Explicit;
            _client.ValidateCertificate += OnValidateCertificate;
        }
        // Periodic NOOPs on the control channel and TCP keep-alive are enabled to keep the session
        // from sitting idle between operations.
        _client.Config.NoopInterval = 90_000;
        _client.Config.SocketKeepAlive = true;
    }

    /// <summary>
    /// A chain with no policy errors passes outright. Otherwise the certificate's SHA-256 hash
    /// string is looked up for this host:port. Only when both checks fail is the certificate
    /// recorded and refused, which fails the handshake.
    /// </summary>
    private void OnValidateCertificate(FluentFTP.Client.BaseClient.BaseFtpClient control, FtpSslValidationEventArgs e)
    {
        if (e.PolicyErrors == System.Net.Security.SslPolicyErrors.None)
        {
            e.Accept = true;
            return;
        }
        var thumb = e.Certificate.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256);
        // Comparing with true treats a missing store the same as an untrusted thumbprint.
        if (_certificateTrust?.IsTrusted(_hostKey, thumb) == true)
        {
            e.Accept = true;
            return;
        }
        PendingCertificate = new UntrustedCertificateInfo(
            thumb,
            e.Certificate.Subject,
            e.Certificate.Issuer,
            e.Certificate.GetExpirationDateString());
        e.Accept = false;
    }

    /// <summary>
    /// Does nothing when no certificate has been rejected or no store was supplied. The rejected
    /// handshake is already over, so a new connection is needed for the stored thumbprint to count.
    /// </summary>
    public void TrustPendingCertificate()
    {
        if (PendingCertificate is { } info)
        {
            _certificateTrust?.Trust(_hostKey, info.Thumbprint);
        }
    }

    public string DisplayName => _client.Host;
    public string RootPath => "/";
    public bool IsConnected => _client.IsConnected;
    public bool IsSecureConnection => _useFtps;

    public bool SupportsTransferModeSelection => true;
    /// <summary>
    /// Read each time a stream is opened, so a change affects only streams opened afterwards.
    /// </summary>
    public FileTransferMode TransferMode { get; set; }

    public FileSystemConnectionState ConnectionState { get; private set; }

    public event Action<FileSystemConnectionState>? ConnectionStateChanged;

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // Connected is set only after Connect returns. Any failure leaves the state Disconnected
        // and rethrows to the caller.
        SetConnectionState(FileSystemConnectionState.Connecting);
        try
        {
            await _client.Connect(ct);
            SetConnectionState(FileSystemConnectionState.Connected);
        }
        catch
        {
            SetConnectionState(FileSystemConnectionState.Disconnected);
            throw;
        }
    }

    public Task<IReadOnlyList<FileEntry>> ListAsync(string path, CancellationToken ct = default) =>
        ExecuteWithReconnectAsync(async () =>
        {
            // A null or empty path lists the root.
            var listing = await _client.GetListing(string.IsNullOrEmpty(path) ? "/" : path, ct);
            return (IReadOnlyList<FileEntry>)listing
                .Select(i => new FileEntry(
                    Name: i.Name,
                    FullPath: i.FullName,
                    IsDirectory: i.Type == FtpObjectType.Directory,
                    SizeBytes: i.Size,
                    LastWriteUtc: i.Modified == default ? null : (DateTimeOffset)i.Modified,
                    IsHidden: i.Name.StartsWith('.'),
                    IsSymbolicLink: i.Type == FtpObjectType.Link,
                    SymlinkTarget: i.LinkTarget))
                .ToList();
        }, ct);

    public Task<Stream> OpenReadAsync(string path, CancellationToken ct = default) =>
        ExecuteWithReconnectAsync(
            async () => await _client.OpenRead(path, ResolveDataType(path), 0, true, ct), ct);

    public Task<Stream> OpenReadAsync(string path, long offset, CancellationToken ct = default) =>
        ExecuteWithReconnectAsync(
            async () => await _client.OpenRead(path, ResolveDataType(path), offset, true, ct), ct);

    public Task<Stream> OpenWriteAsync(string path, CancellationToken ct = default) =>
        ExecuteWithReconnectAsync(
            async () => await _client.OpenWrite(path, ResolveDataType(path), true, ct), ct);

    public Task<Stream> OpenAppendAsync(string path, CancellationToken ct = default) =>
        ExecuteWithReconnectAsync(
            async () => await _client.OpenAppend(path, ResolveDataType(path), true, ct), ct);

    /// <summary>
    /// Maps the resolved mode onto FluentFTP's data type for every open call above, so each stream
    /// picks up the current TransferMode.
    /// </summary>
    private FtpDataType ResolveDataType(string path) =>
        ResolveTransferModeForPath(TransferMode, path) == FileTransferMode.Ascii
            ? FtpDataType.ASCII
            : FtpDataType.Binary;

    /// <summary>
    /// Only the configured mode decides the result: Ascii stays Ascii and every other value becomes
    /// Binary. The path is accepted but not consulted.
    /// </summary>
    public static FileTransferMode ResolveTransferModeForPath(FileTransferMode configuredMode, string path) =>
        configuredMode == FileTransferMode.Ascii ? FileTransferMode.Ascii : FileTransferMode.Binary;

    /// <summary>
    /// The bool that CreateDirectory produces is not passed back to the caller.
    /// </summary>
    public Task CreateDirectoryAsync(string path, CancellationToken ct = default) => ExecuteWithReconnectAsync<bool>(() => _client.CreateDirectory(path, ct), ct);

    /// <summary>
    /// Directories and files need different FTP commands, so the caller's isDirectory flag chooses
    /// the call.
    /// </summary>
    public Task DeleteAsync(string path, bool isDirectory, CancellationToken ct = default) =>
        ExecuteWithReconnectAsync(() => isDirectory ? _client.DeleteDirectory(path, ct) : _client.DeleteFile(path, ct), ct);

    public Task RenameAsync(string fromPath, string toPath, CancellationToken ct = default) =>
        ExecuteWithReconnectAsync(() => _client.Rename(fromPath, toPath, ct), ct);

    /// <summary>
    /// If the first run throws a connection-type failure while the token is not cancelled, the
    /// provider reconnects and runs the same delegate again. A second connection failure marks it
    /// Disconnected and rethrows. Other exceptions from either attempt propagate unchanged. For
    /// example, a 421 reply triggers one reconnect, while a 550 is thrown at once.
    /// </summary>
    private async Task<T> ExecuteWithReconnectAsync<T>(Func<Task<T>> operation, CancellationToken ct)
    {
        try
        {
            var result = await operation();
            // Marking Connected after success lets a provider marked Disconnected recover without
            // an explicit ConnectAsync.
            SetConnectionState(FileSystemConnectionState.Connected);
            return result;
        }
        catch (Exception ex) when (IsConnectionFailure(ex) && !ct.IsCancellationRequested)
        {
            Log.Warning(ex, "FTP operation failed on {Host}, reconnecting and retrying once", _hostKey);
            // If the reconnect itself fails, that exception propagates and the operation is not
            // retried.
            await ReconnectAsync(ct);
            try
            {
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
    /// Same retry flow as the generic overload, for operations that produce no result.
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
            Log.Warning(ex, "FTP operation failed on {Host}, reconnecting and retrying once", _hostKey);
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

    // 421 service not available, 425 can't open data connection,
    // 426 connection closed, transfer aborted
    private static readonly string[] ConnectionFailureCodes = ["421", "425", "426"];

    /// <summary>
    /// Disconnect errors are swallowed because the old session may already be broken. Only the
    /// fresh Connect decides success.
    /// </summary>
    private async Task ReconnectAsync(CancellationToken ct)
    {
        SetConnectionState(FileSystemConnectionState.Connecting);
        try
        {
            if (_client.IsConnected)
            {
                await _client.Disconnect(ct);
            }
        }
        catch
        {
        }
        try
        {
            await _client.Connect(ct);
            SetConnectionState(FileSystemConnectionState.Connected);
        }
        catch
        {
            SetConnectionState(FileSystemConnectionState.Disconnected);
            throw;
        }
    }

    private void SetConnectionState(FileSystemConnectionState state)
    {
        // Setting the same state again raises no event, so operations that succeed while already
        // Connected stay silent.
        if (ConnectionState == state)
        {
            return;
        }
        ConnectionState = state;
        ConnectionStateChanged?.Invoke(state);
    }

    /// <summary>
    /// Decides which errors justify a reconnect. The FtpCommandException arm must stay ahead of the
    /// broader FtpException arm. That way a command reply outside 421, 425 and 426, such as 550,
    /// returns false instead of being retried.
    /// </summary>
    private static bool IsConnectionFailure(Exception ex) => ex switch
    {
        NullReferenceException or ObjectDisposedException or IOException or
        System.Net.Sockets.SocketException or TimeoutException => true,
        // Transient server conditions: 421 service not available, 425 can't open data
        // connection, 426 connection closed. A hard failure (5xx) stays fatal.
        FluentFTP.Exceptions.FtpCommandException cmd =>
            ConnectionFailureCodes.Contains(cmd.CompletionCode),
        FluentFTP.Exceptions.FtpException => true,
        _ => false
    };

    /// <summary>
    /// A root or empty base yields "/name". Otherwise trailing slashes are trimmed before joining,
    /// so "/pub/" plus "a" gives "/pub/a".
    /// </summary>
    public string CombinePath(string basePath, string name)
    {
        if (string.IsNullOrEmpty(basePath) || basePath == "/")
        {
            return "/" + name;
        }
        return basePath.TrimEnd('/') + "/" + name;
    }

    /// <summary>
    /// Root and empty input have no parent. Trailing slashes are trimmed, then everything before
    /// the last slash is kept. For example, "/pub/a/" gives "/pub", while "/pub" and a slash-less
    /// "pub" both give "/".
    /// </summary>
    public string? GetParentPath(string path)
    {
        if (string.IsNullOrEmpty(path) || path == "/") return null;
        var trimmed = path.TrimEnd('/');
        var idx = trimmed.LastIndexOf('/');
        return idx <= 0 ? "/" : trimmed[..idx];
    }

    /// <summary>
    /// The finally block marks Disconnected and disposes the client even when Disconnect throws,
    /// and that exception still propagates.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_client.IsConnected)
            {
                await _client.Disconnect();
            }
        }
        finally
        {
            SetConnectionState(FileSystemConnectionState.Disconnected);
            _client.Dispose();
        }
    }
}
