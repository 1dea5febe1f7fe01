/*
 * Runs an interactive SSH shell session. ConnectAsync builds authentication from the profile and
 * secret, checks the server key against the host-key store, opens a shell and forwards its output,
 * errors and close as events. SendAsync writes UTF-8 text, Resize changes the window, and
 * DisconnectAsync tears everything down. The client, shell and loaded private key exist only
 * between a successful connect and the next disconnect, and connect disconnects first, so
 * reconnecting replaces the old session.
 */
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace TalviBex.Core.RemoteAccess;

public sealed class SshTerminalConnection : ISshTerminalConnection, IAsyncDisposable
{
    private readonly SshConnectionProfile _profile;
    /// <summary>
    /// Password or key passphrase, depending on the profile's authentication type; also answers
    /// keyboard-interactive prompts.
    /// </summary>
    private readonly string _secret;
    private readonly SshHostKeyStore _hostKeys;
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private SshClient? _client;
    private ShellStream? _shell;
    private PrivateKeyFile? _privateKey;

    public event EventHandler<byte[]>? DataReceived;
    public event EventHandler<Exception>? Error;
    public event EventHandler? Closed;
    public bool IsConnected => _client is { IsConnected: true } && _shell?.CanWrite == true;

    public SshTerminalConnection(SshConnectionProfile profile, string secret, SshHostKeyStore hostKeys)
    {
        _profile = profile;
        _secret = secret;
        _hostKeys = hostKeys;
    }

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // Releases any earlier client, shell and key before new ones are made.
        await DisconnectAsync().ConfigureAwait(false);
        var authenticationMethods = CreateAuthenticationMethods();
        var connectionInfo = new ConnectionInfo(_profile.Host, _profile.Port, _profile.Username, authenticationMethods)
        {
            Timeout = TimeSpan.FromSeconds(15),
            Encoding = Encoding.UTF8
        };
        var client = new SshClient(connectionInfo) { KeepAliveInterval = TimeSpan.FromSeconds(30) };
        SshHostKeyInfo? rejectedHostKey = null;
        // An unknown host has no stored fingerprint, so trusted is null and the key is rejected
        // just like a changed one. The handler records the details but never adds trust itself.
        client.HostKeyReceived += (_, e) =>
        {
            var actual = "SHA256:" + e.FingerPrintSHA256;
            var trusted = _hostKeys.GetTrustedFingerprint(_profile.Host, _profile.Port);
            e.CanTrust = string.Equals(trusted, actual, StringComparison.Ordinal);
            if (!e.CanTrust) rejectedHostKey = new(_profile.Host, _profile.Port, e.HostKeyName, e.KeyLength, actual, trusted);
        };
        try
        {
            await client.ConnectAsync(ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (rejectedHostKey is not null)
        {
            client.Dispose();
            DisposePrivateKey();
            throw new SshHostKeyValidationException(rejectedHostKey, exception);
        }
        catch
        {
            client.Dispose();
            DisposePrivateKey();
            throw;
        }
        try
        {
            // An xterm-256color shell of 120 columns by 40 rows, 1280 by 800 pixels, with a 1 MiB
            // buffer.
            var shell = client.CreateShellStream("xterm-256color", 120, 40, 1280, 800, 1024 * 1024);
            shell.DataReceived += OnShellDataReceived;
            shell.ErrorOccurred += OnShellError;
            shell.Closed += OnShellClosed;
            // Fields are set only after the shell exists, so a failure here leaves IsConnected
            // false.
            _client = client;
            _shell = shell;
        }
        catch
        {
            client.Disconnect();
            client.Dispose();
            DisposePrivateKey();
            throw;
        }
    }

    public async Task SendAsync(string value, CancellationToken ct = default)
    {
        var shell = _shell ?? throw new InvalidOperationException("SSH terminal is not connected.");
        var bytes = Encoding.UTF8.GetBytes(value);
        // Serializes sends so text from concurrent callers is not interleaved. Each write is
        // flushed before the gate is released.
        await _writeGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await shell.WriteAsync(bytes, ct).ConfigureAwait(false);
            await shell.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public void Resize(uint columns, uint rows, uint width, uint height)
    {
        if (!IsConnected || _shell is not { } shell) return;
        try
        {
            // Clamps to at least 20 columns and 5 rows, so 10 by 3 becomes 20 by 5; pixel sizes
            // pass through unchanged. Failures go to the Error event instead of being thrown.
            shell.ChangeWindowSize(Math.Max(20, columns), Math.Max(5, rows), width, height);
        }
        catch (Exception exception)
        {
            RaiseError(exception);
        }
    }

    public Task DisconnectAsync()
    {
        // Exchange takes each field once, so overlapping disconnects do not dispose the same
        // object twice.
        var shell = Interlocked.Exchange(ref _shell, null);
        var client = Interlocked.Exchange(ref _client, null);
        if (shell is not null)
        {
            // Handlers are detached before disposal, so anything the shell raises while closing is
            // not forwarded.
            shell.DataReceived -= OnShellDataReceived;
            shell.ErrorOccurred -= OnShellError;
            shell.Closed -= OnShellClosed;
            shell.Dispose();
        }
        if (client is not null)
        {
            try
            {
                if (client.IsConnected) client.Disconnect();
            }
            finally
            {
                client.Dispose();
            }
        }
        DisposePrivateKey();
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
        _writeGate.Dispose();
    }

    private AuthenticationMethod[] CreateAuthenticationMethods()
    {
        if (_profile.AuthenticationType == SshAuthenticationType.PrivateKey)
        {
            // A missing key file fails here, before any network connection is attempted.
            if (string.IsNullOrWhiteSpace(_profile.PrivateKeyPath) || !File.Exists(_profile.PrivateKeyPath))
                throw new FileNotFoundException("SSH private key was not found.", _profile.PrivateKeyPath);
            // An empty secret opens the key file without a passphrase.
            _privateKey = string.IsNullOrEmpty(_secret)
                ? new PrivateKeyFile(_profile.PrivateKeyPath)
                : new PrivateKeyFile(_profile.PrivateKeyPath, _secret);
            return [new PrivateKeyAuthenticationMethod(_profile.Username, _privateKey)];
        }
        var password = new PasswordAuthenticationMethod(_profile.Username, _secret);
        var interactive = new KeyboardInteractiveAuthenticationMethod(_profile.Username);
        interactive.AuthenticationPrompt += (_, e) =>
        {
            // Answers every hidden prompt, and any prompt whose text contains password in any
            // case, with the secret. Echoed prompts without that word are left unanswered.
            foreach (var prompt in e.Prompts)
                if (!prompt.IsEchoed || prompt.Request.Contains("password", StringComparison.OrdinalIgnoreCase))
                    prompt.Response = _secret;
        };
        return [password, interactive];
    }

    private void OnShellDataReceived(object? sender, ShellDataEventArgs e) => DataReceived?.Invoke(this, e.Data);
    private void OnShellError(object? sender, ExceptionEventArgs e) => RaiseError(e.Exception);
    private void OnShellClosed(object? sender, EventArgs e) => Closed?.Invoke(this, EventArgs.Empty);
    private void RaiseError(Exception exception)
    {
        var handlers = Error;
        if (handlers is null) return;
        // Calls each handler separately and swallows its exceptions, so one failing handler
        // neither stops the others nor escapes into the shell callback or Resize.
        foreach (var handler in handlers.GetInvocationList().Cast<EventHandler<Exception>>())
        {
            try { handler(this, exception); }
            catch { }
        }
    }
    private void DisposePrivateKey() => Interlocked.Exchange(ref _privateKey, null)?.Dispose();
}
