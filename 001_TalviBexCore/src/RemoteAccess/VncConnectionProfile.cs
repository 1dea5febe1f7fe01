/*
 * Holds the saved settings for one VNC server. The defaults are port 5900, automatic security
 * mode, full control and fit-to-window scaling. DisplayName falls back to Host when Name is blank,
 * and Endpoint reads like h:5900 with no user name.
 */
namespace TalviBex.Core.RemoteAccess;

public sealed class VncConnectionProfile : IRemoteConnectionProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 5900;
    public string Username { get; set; } = "";
    public string EncryptedPassword { get; set; } = "";
    public VncSecurityMode SecurityMode { get; set; } = VncSecurityMode.Automatic;
    public bool ViewOnly { get; set; }
    public bool FitToWindow { get; set; } = true;
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Host : Name;
    public string Endpoint => $"{Host}:{Port}";
    public RemoteConnectionKind Kind => RemoteConnectionKind.Vnc;
    public string ProtocolLabel => "VNC";
}
