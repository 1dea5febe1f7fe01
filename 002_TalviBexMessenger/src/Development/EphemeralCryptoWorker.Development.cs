/*
 * Runs a child process in one of three probe modes and exchanges newline-terminated JSON frames
 * with it over stdin and stdout, one request at a time. RequestAsync counts each call under a lock
 * so disposal can wait for it, and a semaphore then serializes a write-then-read exchange whose
 * reply id must echo the request's. An exception during an exchange stops the worker: the shared
 * lifetime token is cancelled and the process tree is killed, so later requests fail. Stderr is
 * drained in the background and discarded, and too much of it also stops the worker. Disposal
 * stops the process, waits briefly for it to exit, then waits for in-flight requests before
 * disposing the semaphore and token source.
 */
using System.Buffers;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalviBex.Messenger.Development;

internal sealed class EphemeralCryptoWorker : IAsyncDisposable
{
    internal const int FrameLimit = 256 * 1024;
    private const int DeviceFrameLimit = 4 * 1024 * 1024;
    private const int ErrorOutputLimit = 16 * 1024;
    private readonly int _frameLimit;
    private readonly Process _process;
    private readonly SemaphoreSlim _serial = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Task _stderr;
    private readonly object _lifecycle = new();
    private readonly TaskCompletionSource _requestsDrained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _activeRequests;
    private Task? _disposeTask;
    private bool _disposing;
    private uint _nextId;
    private int _stopped;
    internal EphemeralCryptoWorker(string executable, bool journalMode = false) : this(executable, journalMode ? CryptoWorkerMode.Journal : CryptoWorkerMode.Ephemeral) { }
    internal EphemeralCryptoWorker(string executable, CryptoWorkerMode mode)
    {
        var argument = mode switch { CryptoWorkerMode.Ephemeral => "--ephemeral-probe", CryptoWorkerMode.Journal => "--journal-probe", CryptoWorkerMode.Device => "--device-probe", _ => throw new ArgumentOutOfRangeException(nameof(mode)) };
        // Only Ephemeral mode gets the 256 KiB limit; Journal and Device modes both get 4 MiB.
        _frameLimit = mode == CryptoWorkerMode.Ephemeral ? FrameLimit : DeviceFrameLimit;
        var info = new ProcessStartInfo(Path.GetFullPath(executable)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardInputEncoding = new UTF8Encoding(false) };
        info.ArgumentList.Add(argument);
        info.Environment["RUST_BACKTRACE"] = "0";
        info.Environment["RUST_LOG"] = "off";
        _process = Process.Start(info) ?? throw new IOException("Messenger worker did not start.");
        // Draining starts at once, so the redirected stderr pipe is read for the whole life of the
        // process.
        _stderr = DrainErrorAsync();
    }
    internal Task<WorkerReply> RequestAsync(string operation, string data = "", string peerKey = "", CancellationToken cancellationToken = default)
    {
        // The count is raised under the same lock DisposeAsync takes, so once _disposing is set no
        // new request can raise it and the drained signal cannot fire while a request is still
        // counted.
        lock (_lifecycle) { ObjectDisposedException.ThrowIf(_disposing, this); ++_activeRequests; }
        return TrackedRequestAsync(operation, data, peerKey, cancellationToken);
    }
    private async Task<WorkerReply> TrackedRequestAsync(string operation, string data, string peerKey, CancellationToken cancellationToken)
    {
        // The finally lowers the count and completes _requestsDrained when the last request ends
        // after disposal has begun.
        try { return await RequestCoreAsync(operation, data, peerKey, cancellationToken).ConfigureAwait(false); }
        finally { lock (_lifecycle) { --_activeRequests; if (_activeRequests == 0 && _disposing) { _requestsDrained.TrySetResult(); } } }
    }
    private async Task<WorkerReply> RequestCoreAsync(string operation, string data, string peerKey, CancellationToken cancellationToken)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        // The 15-second limit covers waiting for the semaphore as well as the write and read, and
        // the linked token also trips when Stop cancels _lifetime.
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        await _serial.WaitAsync(deadline.Token).ConfigureAwait(false);
        // Any exception in this block, including a timeout or cancellation, stops the worker
        // before it is rethrown, because a half-finished exchange could leave later replies out of
        // step.
        try
        {
            // This check comes after the semaphore is acquired because Stop may have run while
            // this request was waiting.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _stopped) != 0, this);
            // checked makes the id throw on overflow after uint.MaxValue requests, and the catch
            // then stops the worker.
            var id = checked(++_nextId);
            var request = JsonSerializer.SerializeToUtf8Bytes(new { version = 1, id, operation, data, peer_key = peerKey });
            try
            {
                // The +1 counts the trailing newline, so the whole frame stays within the limit.
                if (request.Length + 1 > _frameLimit) { throw new InvalidDataException("Messenger request exceeds the frame limit."); }
                await _process.StandardInput.BaseStream.WriteAsync(request, deadline.Token).ConfigureAwait(false);
                await _process.StandardInput.BaseStream.WriteAsync(new byte[] { 0x0A }, deadline.Token).ConfigureAwait(false);
                await _process.StandardInput.BaseStream.FlushAsync(deadline.Token).ConfigureAwait(false);
            }
            finally { CryptographicOperations.ZeroMemory(request); }
            // A rented array may be longer than requested, so every read is capped at _frameLimit.
            var buffer = ArrayPool<byte>.Shared.Rent(_frameLimit);
            try
            {
                var count = 0;
                while (count < _frameLimit)
                {
                    var read = await _process.StandardOutput.BaseStream.ReadAsync(buffer.AsMemory(count, Math.Min(4096, _frameLimit - count)), deadline.Token).ConfigureAwait(false);
                    if (read == 0) { throw new IOException("Messenger worker closed its output."); }
                    // Only the bytes just read are searched. For example, with count 60 and read
                    // 40, positions 60 through 99 are scanned.
                    var newline = Array.IndexOf(buffer, (byte)0x0A, count, read);
                    count += read;
                    if (newline >= 0)
                    {
                        // The newline must be the last byte received, so in the example above a
                        // newline at 99 is accepted and one at 80 throws because data followed the
                        // frame.
                        if (newline != count - 1) { throw new InvalidDataException("Unexpected messenger worker output."); }
                        using var document = JsonDocument.Parse(buffer.AsMemory(0, newline));
                        var root = document.RootElement;
                        if (root.GetProperty("version").GetInt32() != 1 || root.GetProperty("id").GetUInt32() != id) { throw new InvalidDataException("Messenger worker response does not match its request."); }
                        return new WorkerReply(root.GetProperty("ok").GetBoolean(), root.GetProperty("data").GetString() ?? "", root.GetProperty("error").GetString() ?? "");
                    }
                }
                // This is reached when _frameLimit bytes arrive without a newline.
                throw new InvalidDataException("Messenger worker exceeded the frame limit.");
            }
            finally { CryptographicOperations.ZeroMemory(buffer); ArrayPool<byte>.Shared.Return(buffer); }
        }
        catch { Stop(); throw; }
        finally { _serial.Release(); }
    }
    private async Task DrainErrorAsync()
    {
        var buffer = new byte[4096];
        try
        {
            var total = 0;
            int read;
            while ((read = await _process.StandardError.BaseStream.ReadAsync(buffer).ConfigureAwait(false)) != 0)
            {
                total += read;
                CryptographicOperations.ZeroMemory(buffer);
                // Once more than 16 KiB of stderr has arrived, the worker is stopped. The bytes
                // are zeroed after each read and never kept.
                if (total > ErrorOutputLimit) { Stop(); return; }
            }
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException) { }
        finally { CryptographicOperations.ZeroMemory(buffer); }
    }
    private void Stop()
    {
        // The exchange lets only the first caller proceed, whether that is a failed request, the
        // stderr drain or disposal.
        if (Interlocked.Exchange(ref _stopped, 1) != 0) { return; }
        _lifetime.Cancel();
        // Kill(true) ends the whole process tree. Errors from a process that has already exited or
        // cannot be queried are ignored.
        try { if (!_process.HasExited) { _process.Kill(true); } }
        catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }
    public ValueTask DisposeAsync()
    {
        lock (_lifecycle)
        {
            // Only the first call starts disposal, and later calls get the same task. With no
            // requests in flight, the drained signal is set here because no request's finally will
            // set it.
            if (_disposeTask is null) { _disposing = true; if (_activeRequests == 0) { _requestsDrained.TrySetResult(); } _disposeTask = DisposeCoreAsync(); }
            return new ValueTask(_disposeTask);
        }
    }
    private async Task DisposeCoreAsync()
    {
        Stop();
        // Stop's cancellation lets in-flight requests end, so the final wait for them completes,
        // and only then are the semaphore and token source they use disposed.
        try
        {
            try
            {
                // Each wait is capped at three seconds, and a timeout is swallowed so that cleanup
                // still runs.
                await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                await _stderr.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            }
            catch (TimeoutException) { }
        }
        finally { _process.Dispose(); await _requestsDrained.Task.ConfigureAwait(false); _serial.Dispose(); _lifetime.Dispose(); }
    }
}
