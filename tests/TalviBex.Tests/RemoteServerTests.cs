/*
 * Drives the SFTP and FTP providers, FTPS and the SSH terminal against live local servers
 * described by environment settings. Each remote test creates a fresh folder under the test home.
 * The trust tests first expect a refusal from an empty store, then store the presented key or
 * certificate in a temp file that a second connection loads. BrowseAndChangeAsync gives FTP and
 * SFTP the same checks as the local provider; WriteAsync writes text through a provider stream.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TalviBex.Core.Archiving;
using TalviBex.Core.FileSystems;
using TalviBex.Core.RemoteAccess;
using TalviBex.Core.Security;

namespace TalviBex.Tests;

/// <summary>
/// Runs against the sshd and vsftpd that tests/run-tests.sh starts on this machine and describes
/// through TALVIBEX_* environment variables.
/// </summary>
public class RemoteServerTests
{
    /// <summary>
    /// A missing variable throws at once with a hint rather than letting a null host or port reach
    /// a provider.
    /// </summary>
    private static string Setting(string name) => Environment.GetEnvironmentVariable("TALVIBEX_" + name)
        ?? throw new InvalidOperationException($"TALVIBEX_{name} is not set: run tests/run-tests.sh, which starts the test servers.");

    /// <summary>
    /// These run at type initialization, so one missing setting fails every test in the class with
    /// a TypeInitializationException wrapping the message above.
    /// </summary>
    private static readonly string Host = Setting("TEST_HOST");
    private static readonly string User = Setting("TEST_USER");
    private static readonly string Password = Setting("TEST_PASSWORD");
    private static readonly int SshPort = int.Parse(Setting("SSH_PORT"));
    private static readonly int FtpPort = int.Parse(Setting("FTP_PORT"));

    /// <summary>
    /// A fresh folder name in the test user's home, as the server sees it.
    /// </summary>
    private static string RemoteFolder() => Setting("TEST_HOME") + "/t-" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Loads a store from a temp file and trusts the expected fingerprint for this host and SSH
    /// port, so terminal tests skip the refusal step.
    /// </summary>
    private static SshHostKeyStore TrustedHostKeys(TempFolder temp)
    {
        var store = SshHostKeyStore.Load(temp["hosts.json"]);
        store.Trust(Host, SshPort, Setting("SSH_FINGERPRINT"));
        return store;
    }

    [Fact]
    public async Task SftpRefusesAnUnknownHostKeyThenBrowsesChangesAndZipsOnceTrusted()
    {
        using var temp = new TempFolder();
        // An empty store means no fingerprint is known, so connecting must be refused.
        await using (var untrusted = new SftpFileSystemProvider(Host, SshPort, User, Password, SshHostKeyStore.Load(temp["hosts.json"])))
        {
            var refused = await Assert.ThrowsAsync<SshHostKeyValidationException>(() => untrusted.ConnectAsync());
            // The exception carries the key the server presented, and a null stored fingerprint
            // because nothing was trusted yet.
            Assert.Equal(Setting("SSH_FINGERPRINT"), refused.HostKey.Fingerprint);
            Assert.Null(refused.HostKey.TrustedFingerprint);
            // A separately loaded store writes to hosts.json, and the connection below reads that
            // file again, so Trust must persist rather than only update memory.
            SshHostKeyStore.Load(temp["hosts.json"]).Trust(Host, SshPort, refused.HostKey.Fingerprint);
        }

        await using var sftp = new SftpFileSystemProvider(Host, SshPort, User, Password, SshHostKeyStore.Load(temp["hosts.json"]));
        await sftp.ConnectAsync();
        var folder = RemoteFolder();
        await BrowseAndChangeAsync(sftp, folder);

        var source = sftp.CombinePath(folder, "source");
        await sftp.CreateDirectoryAsync(source);
        await WriteAsync(sftp, sftp.CombinePath(source, "a.txt"), "zipped on the server");
        var entry = (await sftp.ListAsync(folder)).Single(e => e.Name == "source");
        // The archive is written on the server through the provider's own streams; nothing passes
        // through the local disk.
        await ZipArchiver.CreateAsync(sftp, [entry], sftp.CombinePath(folder, "a.zip"));
        var output = sftp.CombinePath(folder, "out");
        // The output folder is created before extraction.
        await sftp.CreateDirectoryAsync(output);
        await ZipArchiver.ExtractAsync(sftp, sftp.CombinePath(folder, "a.zip"), output);

        // Remote paths use forward slashes, so the nested path is joined by hand.
        Assert.Equal("zipped on the server", await LocalFileSystemTests.ReadAllAsync(await sftp.OpenReadAsync(output + "/source/a.txt")));
    }

    [Fact]
    public async Task FtpBrowsesChangesAndExtractsAnArchiveStoredOnTheServer()
    {
        using var temp = new TempFolder();
        // Plain FTP needs no certificate store.
        await using var ftp = new FtpFileSystemProvider(Host, FtpPort, User, Password, useFtps: false);
        await ftp.ConnectAsync();
        var folder = RemoteFolder();
        await BrowseAndChangeAsync(ftp, folder);

        // The archive is built locally, then uploaded byte for byte, so extraction reads a file
        // that exists only on the server.
        LocalFileSystemTests.WriteZip(temp["a.zip"], ("docs/a.txt", "from the FTP server"), ("b.txt", "second"));
        await using (var upload = await ftp.OpenWriteAsync(ftp.CombinePath(folder, "a.zip")))
            await upload.WriteAsync(await File.ReadAllBytesAsync(temp["a.zip"]));
        var output = ftp.CombinePath(folder, "out");
        await ftp.CreateDirectoryAsync(output);
        await ZipArchiver.ExtractAsync(ftp, ftp.CombinePath(folder, "a.zip"), output);

        Assert.Equal("from the FTP server", await LocalFileSystemTests.ReadAllAsync(await ftp.OpenReadAsync(output + "/docs/a.txt")));
        Assert.Equal("second", await LocalFileSystemTests.ReadAllAsync(await ftp.OpenReadAsync(output + "/b.txt")));
    }

    [Fact]
    public async Task FtpsRefusesAnUntrustedCertificateUntilTheUserTrustsIt()
    {
        using var temp = new TempFolder();
        // The server's certificate file gives the expected SHA-256 thumbprint to compare against.
        using var certificate = X509CertificateLoader.LoadCertificateFromFile(Setting("FTP_CERT"));
        await using (var untrusted = new FtpFileSystemProvider(Host, FtpPort, User, Password, useFtps: true, TrustedCertificateStore.Load(temp["certs.json"])))
        {
            // With nothing trusted in certs.json, the TLS handshake must fail with
            // AuthenticationException.
            await Assert.ThrowsAsync<System.Security.Authentication.AuthenticationException>(() => untrusted.ConnectAsync());
            // The refused certificate is kept as PendingCertificate, and its thumbprint must match
            // GetCertHashString for SHA-256.
            Assert.Equal(certificate.GetCertHashString(HashAlgorithmName.SHA256), untrusted.PendingCertificate?.Thumbprint);
            // This stores the pending thumbprint in certs.json, which the second provider loads
            // and then accepts.
            untrusted.TrustPendingCertificate();
        }

        await using var ftps = new FtpFileSystemProvider(Host, FtpPort, User, Password, useFtps: true, TrustedCertificateStore.Load(temp["certs.json"]));
        await ftps.ConnectAsync();
        var folder = RemoteFolder();
        await ftps.CreateDirectoryAsync(folder);
        // The listing's FullPath must be formatted exactly as RemoteFolder builds the path for
        // this match to succeed.
        Assert.Contains(await ftps.ListAsync(Setting("TEST_HOME")), e => e.FullPath == folder);
    }

    [Theory]
    [InlineData(SshAuthenticationType.Password)]
    [InlineData(SshAuthenticationType.PrivateKey)]
    public async Task SshTerminalRunsAnInteractiveShell(SshAuthenticationType authentication)
    {
        using var temp = new TempFolder();
        var profile = new SshConnectionProfile
        {
            Host = Host, Port = SshPort, Username = User, AuthenticationType = authentication, PrivateKeyPath = Setting("TEST_KEY"),
        };
        // Key authentication reads the key from PrivateKeyPath and gets an empty secret.
        var secret = authentication == SshAuthenticationType.Password ? Password : "";
        await using var terminal = new SshTerminalConnection(profile, secret, TrustedHostKeys(temp));
        var output = new StringBuilder();
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline inside the
        // DataReceived handler while that handler holds the lock.
        var marker = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var errors = new List<Exception>();
        terminal.DataReceived += (_, data) =>
        {
            // Chunks are accumulated because the marker can arrive split across two events; the
            // lock keeps appends from overlapping if events arrive concurrently.
            lock (output)
            {
                // The shell echoes the typed command too; only its output holds the computed marker.
                if (output.Append(Encoding.UTF8.GetString(data)).ToString().Contains("talvi42")) marker.TrySetResult();
            }
        };
        // Errors raised during the session are collected and must stay empty at the end.
        terminal.Error += (_, error) => errors.Add(error);

        await terminal.ConnectAsync();
        await terminal.SendAsync("echo talvi$((6*7))\n");
        // If the marker never appears, WaitAsync throws TimeoutException after 20 seconds instead
        // of hanging the run.
        await marker.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // Resize runs on a live session; the only checks are that it raises no Error and that the
        // disconnect still succeeds.
        terminal.Resize(100, 30, 1000, 600);
        await terminal.DisconnectAsync();

        Assert.Empty(errors);
        Assert.False(terminal.IsConnected);
    }

    [Fact]
    public async Task SshTerminalRefusesAnUntrustedHostKey()
    {
        using var temp = new TempFolder();
        var profile = new SshConnectionProfile { Host = Host, Port = SshPort, Username = User };
        // A freshly loaded store from an empty temp path trusts nothing.
        await using var terminal = new SshTerminalConnection(profile, Password, SshHostKeyStore.Load(temp["hosts.json"]));

        await Assert.ThrowsAsync<SshHostKeyValidationException>(() => terminal.ConnectAsync());
    }

    /// <summary>
    /// The provider jobs that FTP and SFTP share: mkdir, write, append, list, read from an offset,
    /// rename and delete.
    /// </summary>
    private static async Task BrowseAndChangeAsync(IFileSystemProvider provider, string folder)
    {
        await provider.CreateDirectoryAsync(folder);
        var file = provider.CombinePath(folder, "a.txt");
        await WriteAsync(provider, file, "hello");
        await using (var append = await provider.OpenAppendAsync(file)) await append.WriteAsync(" world"u8.ToArray());

        var listed = Assert.Single(await provider.ListAsync(folder));
        // Eleven bytes shows the append added " world" after "hello" instead of replacing it.
        Assert.Equal(("a.txt", 11L), (listed.Name, listed.SizeBytes));
        // Offset 6 skips "hello ", leaving "world".
        Assert.Equal("world", await LocalFileSystemTests.ReadAllAsync(await provider.OpenReadAsync(file, 6)));

        var renamed = provider.CombinePath(folder, "b.txt");
        await provider.RenameAsync(file, renamed);
        Assert.Equal("hello world", await LocalFileSystemTests.ReadAllAsync(await provider.OpenReadAsync(renamed)));
        await provider.DeleteAsync(renamed, isDirectory: false);
        // An empty listing after deleting b.txt shows the rename moved the file rather than
        // copying it.
        Assert.Empty(await provider.ListAsync(folder));
    }

    private static async Task WriteAsync(IFileSystemProvider provider, string path, string text)
    {
        // The stream is disposed before returning, so the write is complete by the time callers
        // list or read the file.
        await using var stream = await provider.OpenWriteAsync(path);
        await stream.WriteAsync(Encoding.UTF8.GetBytes(text));
    }
}
