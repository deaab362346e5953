using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Avalonia;

namespace ZalvoVo.Desktop.Core.Platform.Desktop;

/// <summary>
/// Keeps one primary copy per user session. The primary holds a named mutex on Windows or an
/// exclusive lock file on Linux, and listens on a pipe or Unix socket for "ACTIVATE\targ\targ…\n"
/// messages. A later copy finds the lock taken and forwards its arguments with SignalPrimary.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    public static SingleInstance? Current
    {
        get; set;
    }

    private readonly string _id;
    private const string ActivateVerb = "ACTIVATE";
    /// <summary>
    /// Messages longer than this are cut at 8192 bytes, so trailing arguments are lost and a
    /// multi-byte character split at the edge decodes as a replacement character.
    /// </summary>
    private const int MaxMessageBytes = 8192;

    private Mutex? _mutex;
    private FileStream? _lock;
    private Socket? _listener;
    private string? _socketPath;

    public bool IsPrimary
    {
        get;
    }

    public event Action<string[]>? Activated;

    private readonly CancellationTokenSource _cts = new();

    private SingleInstance(string id, bool primary)
    {
        _id = id;
        IsPrimary = primary;
    }

    /// <summary>
    /// Returns a primary on platforms other than Windows and Linux and after any lock failure, so
    /// IsPrimary does not guarantee exclusivity.
    /// </summary>
    public static SingleInstance Acquire(string[] args)
    {
        var id = InstanceId();
        try
        {
            if (OperatingSystem.IsWindows())
            {
                return AcquireWindows(id);
            }
            if (OperatingSystem.IsLinux())
            {
                return AcquireLinux(id);
            }
        }
        catch (Exception ex)
        {
            // Degrade to "no single-instance": two shells, not a dead one.
            Log.Warn($"single-instance lock unavailable: {ex.GetType().Name}: {ex.Message}");
        }
        return new SingleInstance(id, true);
    }

    private static SingleInstance AcquireWindows(string id)
    {
        // "Local\\" scopes the mutex to the current logon session. A Mutex is owned by the thread
        // that acquired it, so ReleaseMutex in Dispose only succeeds on that thread.
        var mutex = new Mutex(true, "Local\\RentaRoHub-" + id, out var createdNew);
        if (!createdNew)
        {
            try
            {
                // A primary killed mid-drain leaves the mutex abandoned;
                // the next launch should win rather than defer to nobody.
                if (!mutex.WaitOne(0))
                {
                    // A secondary keeps no handle, so its Dispose has nothing to release.
                    mutex.Dispose();
                    return new SingleInstance(id, false);
                }
            }
            catch (AbandonedMutexException)
            {
                // We own it now.
            }
        }
        var instance = new SingleInstance(id, true) { _mutex = mutex };
        _ = Task.Run(instance.ListenPipeAsync);
        return instance;
    }

    private async Task ListenPipeAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                // Allows one server instance at a time and creates a fresh one per message, so
                // clients queue by retrying their connect. CurrentUserOnly refuses connections
                // from other accounts.
                var server = new NamedPipeServerStream(
                    PipeName(_id), PipeDirection.In, 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await using (server)
                {
                    await server.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false);
                    await ReadMessageAsync(server).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                Log.Warn($"single-instance pipe: {ex.GetType().Name}");
                try
                {
                    // The half-second back-off stops a persistent failure from spinning the CPU.
                    // Cancellation during the delay ends the loop.
                    await Task.Delay(500, _cts.Token).ConfigureAwait(false);
                }
                catch
                {
                    break;
                }
            }
        }
    }

    private static string PipeName(string id) => "RentaRoHub-" + id;

    // XDG_RUNTIME_DIR is per-session and user-owned; fall back to the
    // config dir when unset rather than disabling single-instance.
    private static string RuntimeDir()
    {
        var xdg = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        return string.IsNullOrWhiteSpace(xdg) || !Directory.Exists(xdg)
            ? AppPaths.ConfigDir
            : xdg;
    }

    private static SingleInstance AcquireLinux(string id)
    {
        var dir = RuntimeDir();
        var lockPath = Path.Combine(dir, "zalvovo-" + id + ".lock");
        FileStream fs;
        try
        {
            // FileShare.None makes a second open fail with IOException while the primary keeps the
            // stream open. The process holds the lock only while alive, so a crashed primary does
            // not block the next launch.
            fs = new FileStream(lockPath, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            // Held by the primary.
            return new SingleInstance(id, false);
        }
        var instance = new SingleInstance(id, true)
        {
            _lock = fs,
            _socketPath = Path.Combine(dir, "zalvovo-" + id + ".sock"),
        };
        // Socket failure leaves this copy primary, holding the lock. Later copies then defer to
        // it, and their SignalPrimary returns false after its retries.
        try
        {
            if (File.Exists(instance._socketPath))
            {
                // We hold the lock, so nobody is accepting on a leftover socket.
                File.Delete(instance._socketPath);
            }
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            socket.Bind(new UnixDomainSocketEndPoint(instance._socketPath));
            socket.Listen(4);
            instance._listener = socket;
            _ = Task.Run(instance.ListenSocketAsync);
        }
        catch (Exception ex)
        {
            Log.Warn($"single-instance socket unavailable: {ex.GetType().Name}");
        }
        return instance;
    }

    private async Task ListenSocketAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            // Re-read each pass; Dispose disposes the listener, ending a pending accept with
            // ObjectDisposedException.
            var listener = _listener;
            if (listener is null)
            {
                break;
            }
            try
            {
                using var client = await listener.AcceptAsync(_cts.Token).ConfigureAwait(false);
                // The client socket is disposed by its using, not by the stream.
                var stream = new NetworkStream(client, ownsSocket: false);
                await using (stream)
                {
                    await ReadMessageAsync(stream).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                Log.Warn($"single-instance socket: {ex.GetType().Name}");
                try
                {
                    await Task.Delay(500, _cts.Token).ConfigureAwait(false);
                }
                catch
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread, so Activated handlers must marshal to the UI thread
    /// themselves. The sender closing its end marks the end of the message.
    /// </summary>
    private async Task ReadMessageAsync(Stream stream)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        // Two seconds per connection, so a client that never closes cannot hold the single
        // listener.
        timeout.CancelAfter(TimeSpan.FromSeconds(2));
        var buffer = new byte[MaxMessageBytes];
        var total = 0;
        int read;
        try
        {
            // Read until the sender closes or the buffer is full: a single
            // read may return only part of the message.
            while (total < buffer.Length &&
                   (read = await stream.ReadAsync(buffer.AsMemory(total), timeout.Token).ConfigureAwait(false)) > 0)
            {
                total += read;
            }
        }
        catch (OperationCanceledException) when (!_cts.IsCancellationRequested)
        {
            // The timeout, not teardown: use what has arrived.
        }
        // OperationCanceledException from an upstream cancellation propagates
        // to the caller rather than being swallowed mid-read.
        var parts = Encoding.UTF8.GetString(buffer, 0, total).TrimEnd('\n').Split('\t');
        if (parts.Length == 0 || parts[0] != ActivateVerb)
        {
            // Anything else is not ours to interpret.
            return;
        }
        try
        {
            // With no arguments the message is "ACTIVATE\t\n", so the handler receives one empty
            // string. Handler exceptions are logged so the listener keeps running.
            Activated?.Invoke(parts.Skip(1).ToArray());
        }
        catch (Exception ex)
        {
            Log.Warn($"activation handler failed: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Hands our argv to the running instance. False if none answered
    /// within a few retries (exited between our check and the connect).
    /// </summary>
    public bool SignalPrimary(string[] args)
    {
        // Tabs and newlines would corrupt the framing, so they become spaces.
        var message = Encoding.UTF8.GetBytes(
            $"{ActivateVerb}\t{string.Join('\t', args.Select(a => a.Replace('\t', ' ').Replace('\n', ' ')))}\n");
        // Blocking retries: on Windows at most 5 × (500 ms connect + 300 ms sleep) = 4 s. On Linux
        // a refused connect fails at once, giving about 1.5 s.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using var pipe = new NamedPipeClientStream(
                        ".", PipeName(_id), PipeDirection.Out, PipeOptions.CurrentUserOnly);
                    // Waits for the primary to recreate its pipe server between messages.
                    pipe.Connect(500);
                    pipe.Write(message);
                    pipe.Flush();
                    return true;
                }
                if (OperatingSystem.IsLinux())
                {
                    // Must match the path AcquireLinux binds: same directory rule and "zalvovo-"
                    // + id + ".sock".
                    var socketPath = Path.Combine(RuntimeDir(), "zalvovo-" + _id + ".sock");
                    using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                    socket.Connect(new UnixDomainSocketEndPoint(socketPath));
                    socket.Send(message);
                    // FIN now so the primary's read ends without waiting
                    // for its timeout.
                    socket.Shutdown(SocketShutdown.Send);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                Thread.Sleep(300);
                continue;
            }
        }
        Log.Warn("another copy of ZalvoVo is running but did not answer");
        return false;
    }

    /// <summary>
    /// Keyed on the account plus the logon session, so each user's
    /// session gets its own instance.
    /// </summary>
    private static string InstanceId()
    {
        // The result is the first 8 bytes of SHA-256 as 16 lowercase hex characters. It feeds the
        // mutex, pipe, lock and socket names, so copies computing it differently will not find
        // each other.
        int session = 0;
        try
        {
            session = Process.GetCurrentProcess().SessionId;
        }
        catch
        {
            // Keep 0; the identity string is still unique per user.
        }
        var identity = $"{Environment.UserDomainName}\\{Environment.UserName}|{session}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)), 0, 8)
            .ToLowerInvariant();
    }

    /// <summary>
    /// Cancels first so listener loops exit instead of logging. The socket file is deleted before
    /// the lock is released; otherwise a new primary could bind its socket and then lose it to this
    /// delete.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        try { _listener?.Dispose(); } catch { }
        try
        {
            if (_socketPath is not null && File.Exists(_socketPath))
            {
                File.Delete(_socketPath);
            }
        }
        catch { }
        try { _lock?.Dispose(); } catch { }
        try { _mutex?.ReleaseMutex(); } catch { }
        try { _mutex?.Dispose(); } catch { }
    }
}
