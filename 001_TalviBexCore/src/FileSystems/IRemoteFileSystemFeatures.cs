namespace TalviBex.Core.FileSystems;

public enum FileSystemConnectionState
{
    Disconnected,
    Connecting,
    Connected
}

/// <summary>
/// Optional provider-specific capabilities. UI code reads them through
/// interfaces instead of depending on FTP/FTPS/SFTP implementation classes.
/// </summary>
public interface IRemoteFileSystemFeatures
{
    bool IsSecureConnection { get; }
    bool SupportsTransferModeSelection { get; }
    FileTransferMode TransferMode { get; set; }
}

/// <summary>
/// Lets UI code follow connection changes without referencing a concrete provider class.
/// </summary>
public interface IConnectionStatusProvider
{
    FileSystemConnectionState ConnectionState { get; }
    event Action<FileSystemConnectionState>? ConnectionStateChanged;
}

/// <summary>
/// Lets UI code settle a pending server certificate through this interface alone.
/// </summary>
public interface ICertificateTrustChallengeProvider
{
    Security.UntrustedCertificateInfo? PendingCertificate { get; }
    void TrustPendingCertificate();
}

/// <summary>
/// Auto is the default value (0) of an unset FileTransferMode.
/// </summary>
public enum FileTransferMode { Auto, Ascii, Binary }
