/*
 * Holds the saved settings for one SSH host: endpoint, login name, authentication choice and
 * stored credential strings, plus derived labels. Id defaults to 32 hex digits from a new GUID.
 * DisplayName falls back to Host when Name is blank, and Endpoint reads like u@h:22.
 */
namespace TalviBex.Core.RemoteAccess;

public sealed class SshConnectionProfile : IRemoteConnectionProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 22;
    public string Username { get; set; } = "";
    public string EncryptedPassword { get; set; } = "";
    public SshAuthenticationType AuthenticationType { get; set; } = SshAuthenticationType.Password;
    public string PrivateKeyPath { get; set; } = "";
    public string EncryptedPrivateKeyPassphrase { get; set; } = "";
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Host : Name;
    public string Endpoint => $"{Username}@{Host}:{Port}";
    public RemoteConnectionKind Kind => RemoteConnectionKind.Ssh;
    public string ProtocolLabel => "SSH";
}
