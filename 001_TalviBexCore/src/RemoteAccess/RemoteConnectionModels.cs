/*
 * Remote connection kinds, VNC security modes and SSH authentication types, plus the common
 * profile shape: id, display name, endpoint, protocol label and kind.
 */
namespace TalviBex.Core.RemoteAccess;

public enum RemoteConnectionKind
{
    Ssh,
    Vnc,
    Web
}

public enum VncSecurityMode
{
    Automatic,
    EncryptedOnly,
    LegacyCompatibility,
    PasswordOnly
}

public enum SshAuthenticationType
{
    Password,
    PrivateKey
}

public interface IRemoteConnectionProfile
{
    string Id { get; }
    string DisplayName { get; }
    string Endpoint { get; }
    string ProtocolLabel { get; }
    RemoteConnectionKind Kind { get; }
}
