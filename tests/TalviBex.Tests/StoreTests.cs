/*
 * Checks that the stores write to a file and that a new store on the same path reads back the same
 * data, and what they return for corrupt or missing files. Each test works in its own TempFolder,
 * which is deleted when the test ends. Also checks web address normalization, that
 * SequentialSaveQueue runs saves in order and keeps going after one fails, and that trusted SSH
 * host keys persist per host and port.
 */
using TalviBex.Core.Connections;
using TalviBex.Core.Persistence;
using TalviBex.Core.RemoteAccess;

namespace TalviBex.Tests;

public class StoreTests
{
    [Fact]
    public async Task SavedConnectionsComeBackAndACorruptFileLoadsEmpty()
    {
        using var temp = new TempFolder();
        // The second profile sets only a name and host, so default values must round trip too.
        var profiles = new List<ConnectionProfile>
        {
            new() { Name = "Office", Protocol = ConnectionProtocol.Ftps, Host = "ftp.example", Port = 21, Username = "u", EncryptedPassword = "secret", InitialRemotePath = "/pub" },
            new() { Name = "Backup", Host = "sftp.example" },
        };
        await new ConnectionStore(temp["connections.json"]).SaveAsync(profiles);

        // A new store instance is used so the data must come from the file, not from memory, and
        // strict equivalence rejects extra members.
        Assert.Equivalent(profiles, await new ConnectionStore(temp["connections.json"]).LoadAsync(), strict: true);

        File.WriteAllText(temp["broken.json"], "{ not json");
        // A file that is not valid JSON must load as an empty list rather than throw.
        Assert.Empty(await new ConnectionStore(temp["broken.json"]).LoadAsync());
    }

    [Fact]
    public async Task RemoteAccessProfilesAndLayoutRoundTrip()
    {
        using var temp = new TempFolder();
        var ssh = new List<SshConnectionProfile> { new() { Name = "srv", Host = "srv.example", Username = "admin", AuthenticationType = SshAuthenticationType.PrivateKey, PrivateKeyPath = "/k" } };
        var vnc = new List<VncConnectionProfile> { new() { Host = "desk", SecurityMode = VncSecurityMode.EncryptedOnly, ViewOnly = true } };
        var web = new List<WebConnectionProfile> { new() { Name = "Router", StartUrl = "https://router.local/" } };
        var layout = new RemoteAccessLayoutState
        {
            IsSidebarOpen = false,
            SidebarWidth = 320,
            Folders = [new() { Name = "Lab", IsExpanded = false }],
            Placements = [new() { ProfileId = ssh[0].Id, Order = 2 }],
        };
        // Links the placement to the folder by its Id, so the round trip must keep this cross
        // reference.
        layout.Placements[0].FolderId = layout.Folders[0].Id;

        await new SshConnectionStore(temp["ssh.json"]).SaveAsync(ssh);
        await new VncConnectionStore(temp["vnc.json"]).SaveAsync(vnc);
        await new WebConnectionStore(temp["web.json"]).SaveAsync(web);
        await new RemoteAccessLayoutStore(temp["layout.json"]).SaveAsync(layout);

        Assert.Equivalent(ssh, await new SshConnectionStore(temp["ssh.json"]).LoadAsync(), strict: true);
        Assert.Equivalent(vnc, await new VncConnectionStore(temp["vnc.json"]).LoadAsync(), strict: true);
        Assert.Equivalent(web, await new WebConnectionStore(temp["web.json"]).LoadAsync(), strict: true);
        Assert.Equivalent(layout, await new RemoteAccessLayoutStore(temp["layout.json"]).LoadAsync(), strict: true);
    }

    [Fact]
    public async Task AMissingLayoutFileLoadsTheDefaultLayout()
    {
        using var temp = new TempFolder();
        var layout = await new RemoteAccessLayoutStore(temp["none.json"]).LoadAsync();
        // With no file, the default is an open sidebar 270 wide with no folders.
        Assert.Equal((true, 270.0, 0), (layout.IsSidebarOpen, layout.SidebarWidth, layout.Folders.Count));
    }

    [Fact]
    public void WebAddressesAreNormalizedOrRefused()
    {
        Assert.True(WebAddress.TryNormalize("  router.local/admin ", out var normalized));
        Assert.Equal("https://router.local/admin", normalized);

        // Addresses with credentials or a non-web scheme are refused, as is blank input.
        Assert.False(WebAddress.TryNormalize("https://user:pw@router.local", out _));
        Assert.False(WebAddress.TryNormalize("ftp://router.local", out _));
        Assert.False(WebAddress.TryNormalize("   ", out _));
    }

    [Fact]
    public async Task SavesRunInOrderAndGoOnAfterAFailure()
    {
        var saved = new List<int>();
        var errors = new List<Exception>();
        var queue = new SequentialSaveQueue<int>(async snapshot =>
        {
            // The first save is the slowest, so only the queue keeps the order.
            await Task.Delay(snapshot == 1 ? 100 : 0);
            // Save 2 fails; the failure goes to errors.Add and save 3 still runs.
            if (snapshot == 2) throw new IOException("disk full");
            saved.Add(snapshot);
        }, errors.Add);

        queue.Enqueue(1);
        queue.Enqueue(2);
        queue.Enqueue(3);
        // Waits until all three queued saves have finished.
        await queue.FlushAsync();

        Assert.Equal([1, 3], saved);
        Assert.IsType<IOException>(Assert.Single(errors));
    }

    [Fact]
    public void TrustedHostKeysAreRememberedPerHostAndPort()
    {
        using var temp = new TempFolder();
        // The host is stored with surrounding spaces and a capital letter, yet " Srv " must match
        // "srv" after reloading.
        SshHostKeyStore.Load(temp["known_hosts.json"]).Trust(" Srv ", 22, "SHA256:abc");

        var reloaded = SshHostKeyStore.Load(temp["known_hosts.json"]);
        Assert.True(reloaded.IsTrusted("srv", 22, "SHA256:abc"));
        Assert.False(reloaded.IsTrusted("srv", 23, "SHA256:abc"));
        Assert.False(reloaded.IsTrusted("srv", 22, "SHA256:other"));
    }
}
