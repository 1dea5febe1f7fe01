namespace TalviBex.Core.RemoteAccess;

public sealed class WebConnectionProfile : IRemoteConnectionProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    /// <summary>
    /// This default is a prefix only. WebAddress.TryNormalize rejects it for lacking a host.
    /// </summary>
    public string StartUrl { get; set; } = "https://";
    public string Username { get; set; } = "";
    public string EncryptedPassword { get; set; } = "";
    /// <summary>
    /// An unnamed profile shows its start URL.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Endpoint : Name;
    public string Endpoint => StartUrl;
    public RemoteConnectionKind Kind => RemoteConnectionKind.Web;
    public string ProtocolLabel => "WEB";
}
