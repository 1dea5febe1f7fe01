/*
 * Holds one saved server connection as a mutable record whose defaults give SFTP on port 22, the
 * remote start path "/" and a fresh 32-digit GUID as Id.
 */
namespace TalviBex.Core.Connections;

/// <summary>
/// Сохраненные параметры подключения к удаленному серверу.
/// </summary>
public sealed class ConnectionProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = "";

    public ConnectionProtocol Protocol { get; set; } = ConnectionProtocol.Sftp;

    public string Host { get; set; } = "";

    public int Port { get; set; } = 22;

    public string Username { get; set; } = "";

    public string EncryptedPassword { get; set; } = "";

    public string InitialRemotePath { get; set; } = "/";
}
