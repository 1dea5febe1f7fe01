/*
 * File-transfer protocols a connection may use: FTP, FTPS and SFTP.
 */
namespace TalviBex.Core.Connections;

public enum ConnectionProtocol
{
    Ftp,
    Ftps,
    Sftp
}
