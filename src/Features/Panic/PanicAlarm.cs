using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Platform;

namespace ZalvoVo.Desktop.Features.Panic;

/// <summary>
/// The audible half of the panic alarm. The supervisor calls PanicAlarm.Start
/// when a firing panic frame comes in and Stop when the panic is declared
/// handled on this PC; the page's own test panic plays the tone for a limited
/// time through the same method, so the speaker and volume can be checked
/// without waiting for an incident.
///
/// The tone is a synthesised two-note siren written to a WAV file once - no
/// audio DLL to ship or load. Windows plays it asynchronously and natively
/// looped (PlaySound with SND_LOOP); stopping sends a null filename.
/// Linux and macOS use a command-line player on a task - the first of
/// paplay, pw-play, aplay or afplay that is on the PATH - restarted each
/// time it finishes. A machine with no player at all leaves a visual alarm
/// only, as does a Windows machine with no working output device (PlaySound
/// reports false then, so the fault is logged and the alarm falls back to
/// the attention flash).
/// </summary>
public static class PanicAlarm
{
    private static readonly object Gate = new();
    private static CancellationTokenSource? _loop;   // null = not sounding
    private static CancellationTokenSource? _testTimer;
    private static bool _isTest;
    private static Process? _player;                 // the external player while one is up
    private static string? _wavPath;
    private static bool _warnedNoPlayer;

    /// <summary>A panic is ringing right now.</summary>
    public static bool IsPlaying { get; private set; }

    /// <summary>Start ringing. With maxDuration the tone stops on its own
    /// (the page's test); without it, it keeps going until Stop. A normal
    /// panic frame asserts an already-running test as the real thing and
    /// clears its timer; called again while a plain alarm is ringing it is
    /// a no-op that reports success. Returns false when no sound could be
    /// raised (no tone file, no player on Linux/macOS, or Windows could not
    /// play the tone) so the caller can fall back to an attention flash.</summary>
    public static bool Start(TimeSpan? maxDuration = null)
    {
        // In design mode nothing rings, and the false result reads as "no sound" to the caller.
        if (PageViewModelDesign())
            return false;
        lock (Gate)
        {
            if (IsPlaying)
            {
                // Only a real panic upgrades a running test. A second test call while anything is
                // ringing changes nothing and still reports success.
                if (maxDuration == null && _isTest)
                {
                    CancelTestTimer();
                    _isTest = false;
                }
                return true;
            }
            var path = EnsureWav();
            if (path == null)
                return false;

            // Linux/macOS needs a player on the PATH before the alarm is
            // considered raised.
            (string Exe, string[] Args)? player = null;
            if (!OperatingSystem.IsWindows())
            {
                player = FindPlayer();
                if (player == null)
                {
                    // The log line is written once per process, but every call without a player
                    // still returns false so each panic gets the visual fallback.
                    if (!_warnedNoPlayer)
                        Log.Info("panic alarm: no command-line audio player found; alarm is visual only");
                    _warnedNoPlayer = true;
                    return false;
                }
            }

            // State is set before PlaySound so that the Stop below, on failure, finds IsPlaying
            // true and tears everything down. Gate is a Monitor lock, so calling Stop while
            // holding it re-enters without deadlock.
            IsPlaying = true;
            _isTest = maxDuration != null;
            _loop = new CancellationTokenSource();
            var ct = _loop.Token;
            if (maxDuration is { } span)
            {
                // Its own token: a panic arriving mid-test cancels the timer
                // instead of firing it on the now-real alarm, and a timer
                // stopping the loop later cannot stop a second test that
                // started in between.
                var timer = _testTimer = new CancellationTokenSource();
                // The continuation runs on the thread pool, so it never waits on the UI thread.
                // StopTest takes Gate itself.
                Task.Delay(span, timer.Token).ContinueWith(t =>
                {
                    // A cancelled delay means Stop or a real panic has already dealt with this
                    // test.
                    if (!t.IsCanceled)
                        StopTest(timer);
                }, TaskScheduler.Default);
            }
            if (OperatingSystem.IsWindows())
            {
                bool ok = false;
                try
                {
                    // Asynchronous and looped by the OS itself.
                    ok = WinMm.PlaySound(path, IntPtr.Zero, WinMm.SND_FILENAME | WinMm.SND_ASYNC | WinMm.SND_LOOP | WinMm.SND_NODEFAULT);
                }
                catch (Exception ex)
                {
                    Log.Error("panic alarm: PlaySound failed", ex);
                }
                if (!ok)
                {
                    // PlaySound's "no" is not an exception, so a panic with a
                    // busted output device has to be caught here or the app
                    // reports an alarm it will never make - the supervisor
                    // keys the attention flash off this result.
                    Log.Warn("panic alarm: Windows could not play the tone (no sound device?)");
                    // Leaves IsPlaying false again, so a later panic retries PlaySound instead of
                    // taking the "already ringing" path.
                    Stop();
                }
                return ok;
            }
            // Non-null here: off Windows, the branch above has already returned when no player was
            // found.
            var found = player!.Value;
            _ = Task.Run(() => LoopExternal(found, path, ct), ct);
            return true;
        }
    }

    public static void Stop()
    {
        lock (Gate)
        {
            // This runs even when nothing is ringing, so a stray test timer is never left armed.
            CancelTestTimer();
            _isTest = false;
            if (!IsPlaying)
                return;
            IsPlaying = false;
            // Teardown errors are swallowed so the remaining steps still run and the flags end
            // consistent.
            try { _loop?.Cancel(); } catch { }
            _loop = null;
            if (OperatingSystem.IsWindows())
            {
                // A null filename stops the looped sound this process started with PlaySound.
                try { WinMm.PlaySound(null, IntPtr.Zero, 0); } catch { }
            }
            try
            {
                // Killing the current player ends the tone now, not at the end of its run.
                // LoopExternal then sees the cancelled token and exits.
                if (_player is { HasExited: false })
                    _player.Kill();
            }
            catch { }
            _player = null;
        }
    }

    /// <summary>Stop only if the sound is still the test's: the test must
    /// not cut a real alarm that started after it did.</summary>
    public static void StopTest()
    {
        lock (Gate)
            if (_isTest)
                Stop();
    }

    /// <summary>The test's own timer firing: stop only if that test is still
    /// the one ringing. <paramref name="owner"/> is the timer's token
    /// source, and identity with the shared field is the check: a timer
    /// belongs to the test it was created for, whether that test is still
    /// playing, was upgraded to a real alarm, or a new test already replaced
    /// it. A plain Stop still cancels a running timer, so this cannot fire
    /// late and cut whoever is sounding then.</summary>
    private static void StopTest(CancellationTokenSource owner)
    {
        lock (Gate)
            if (_isTest && ReferenceEquals(_testTimer, owner))
                Stop();
    }

    /// <summary>Caller holds Gate: forget the scheduled stop. Cancelling the
    /// token is enough - the timer's continuation checks it is not
    /// cancelled before touching the alarm.</summary>
    private static void CancelTestTimer()
    {
        try { _testTimer?.Cancel(); } catch { }
        _testTimer = null;
    }

    private static bool PageViewModelDesign()
        => ViewModels.PageViewModel.DesignMode;

    // ---------------------------------------------------------------- linux

    /// <summary>Plays the tone through the chosen command-line player over
    /// and over until the token is cancelled, one process at a time.</summary>
    private static void LoopExternal((string Exe, string[] Args) player, string path, CancellationToken ct)
    {
        // Each pass plays the whole file once, about 2.4 s, then starts it again.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var psi = new ProcessStartInfo(player.Exe)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    // Kept out of the app's terminal: player warnings there
                    // read as a fault even when the tone does play.
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                };
                foreach (var a in player.Args)
                    psi.ArgumentList.Add(a);
                psi.ArgumentList.Add(path);
                using var proc = Process.Start(psi);
                // No process was started, so the loop ends and there is nothing to kill.
                if (proc == null) break;
                // Checked under Gate: if Stop ran between Process.Start and here, _player was not
                // yet set and Stop could not kill this process, so it is killed here.
                lock (Gate)
                {
                    if (ct.IsCancellationRequested)
                    {
                        try { proc.Kill(); } catch { }
                        break;
                    }
                    _player = proc;
                }
                // This blocks a pool thread for the length of the tone. Stop's Kill is what wakes
                // it early.
                proc.WaitForExit();
                // A player that dies on its own (device busy, no backend)
                // would otherwise respin instantly, forever.
                if (proc.ExitCode != 0 && !ct.IsCancellationRequested)
                    Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                Log.Error("panic alarm: player failed", ex);
                // Any failure to launch ends the loop rather than retrying in a tight cycle.
                break;
            }
        }
    }

    private static (string Exe, string[] Args)? FindPlayer()
    {
        // Preferred order on Linux: paplay, then pw-play, then aplay -q for
        // machines without a PulseAudio/PipeWire daemon. On macOS afplay.
        var candidates = OperatingSystem.IsMacOS()
            ? new[] { ("afplay", Array.Empty<string>()) }
            : new[]
            {
                ("paplay", Array.Empty<string>()),
                ("pw-play", Array.Empty<string>()),
                ("aplay", new[] { "-q" }),
            };
        // Empty segments are dropped, so the current directory is never searched. An unset PATH
        // finds nothing.
        var path = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        // Candidates form the outer loop, so the preference order wins over PATH order. For
        // example, paplay anywhere on PATH beats aplay in an earlier folder.
        foreach (var (exe, args) in candidates)
        {
            foreach (var dir in path)
            {
                var full = Path.Combine(dir, exe);
                if (File.Exists(full))
                    return (full, args);
            }
        }
        return null;
    }

    // ------------------------------------------------------------- the tone

    /// <summary>The tone is written out once at a fixed path and overwritten
    /// only when the bytes differ. Two places are tried, cache first: the
    /// per-user cache folder (the normal case) and, on Linux/macOS, a folder
    /// under XDG_RUNTIME_DIR for systems where that cache is not writable.
    /// Failing both, the alarm is visual only - a panic must never crash the
    /// machine it reports.</summary>
    private static string? EnsureWav()
    {
        // The cached path is rechecked because the file can be deleted while the app runs. It is
        // then rebuilt and rewritten.
        if (_wavPath != null && File.Exists(_wavPath))
            return _wavPath;
        var bytes = BuildSiren();
        foreach (var dir in ToneFolders())
        {
            try
            {
                var target = Path.Combine(dir, "panic-alarm.wav");
                if (!IsSameFile(target, bytes))
                {
                    // Unique temp name per process, then moved into place.
                    var temp = target + "." + Environment.ProcessId + ".tmp";
                    // CreateNew fails on any existing entry left behind, so
                    // a leftover is removed first.
                    if (File.Exists(temp)) File.Delete(temp);
                    using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        fs.Write(bytes);
                    // The tone is replaced in one move, so a player never reads a half-written
                    // file.
                    File.Move(temp, target, overwrite: true);
                }
                return _wavPath = target;
            }
            catch (Exception ex)
            {
                Log.Warn("panic alarm: could not write the tone in one folder (" + ex.GetType().Name + "); trying the next");
            }
        }
        Log.Error("panic alarm: could not write the tone anywhere; the alarm is visual only", null);
        return null;
    }

    /// <summary>Where the tone may live, in order of preference: the app's
    /// own cache folder, then - Linux/macOS only - a per-user folder under
    /// an existing $XDG_RUNTIME_DIR. A folder that cannot be created is
    /// simply skipped.</summary>
    private static List<string> ToneFolders()
    {
        var folders = new List<string>();
        try { folders.Add(AppPaths.CacheDir); }
        catch (Exception ex) { Log.Warn("panic alarm: app cache folder unavailable (" + ex.GetType().Name + ")"); }
        if (!OperatingSystem.IsWindows())
        {
            var runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            if (!string.IsNullOrWhiteSpace(runtime) && Directory.Exists(runtime))
            {
                try
                {
                    var dir = Path.Combine(runtime, "zalvovo");
                    // Created owner-only (rwx for the user alone).
                    Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                    folders.Add(dir);
                }
                catch (Exception ex) { Log.Warn("panic alarm: runtime folder unavailable (" + ex.GetType().Name + ")"); }
            }
        }
        return folders;
    }

    /// <summary>True when the file already holds exactly these bytes. A
    /// missing, unreadable or differing file means write-and-replace.</summary>
    private static bool IsSameFile(string path, byte[] bytes)
    {
        try
        {
            // A symlink never counts as "already the tone".
            var info = new FileInfo(path);
            // Comparing the length first skips reading a file that cannot match.
            if (!info.Exists || info.LinkTarget != null || info.Length != bytes.Length)
                return false;
            return File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes);
        }
        catch { return false; }
    }

    /// <summary>A siren alternating between two pitches, written as a mono
    /// 16-bit PCM WAV - no DLL dependencies, so the same bytes play through
    /// PlaySound on Windows and the command-line players elsewhere.</summary>
    internal static byte[] BuildSiren()
    {
        const int rate = 22050;
        // 22050 * 3 / 10 = 6615 samples per note.
        int noteSamples = rate * 3 / 10;     // 0.3 s per note
        // 6615 * 8 = 52920 samples, about 2.4 s: four high/low pairs.
        int totalSamples = noteSamples * 8;  // one bar: up, down, repeated
        var pcm = new short[totalSamples];
        // 110 / 22050 is about 5 ms. At i = 0 the gain is 0, and it reaches 1 by i = 110.
        const int ramp = 110;                // ~5 ms attack/release per note
        // The phase carries across notes, so the wave stays continuous at each pitch change.
        double phase = 0;
        for (int note = 0; note < 8; note++)
        {
            // Even notes are high (960 Hz) and odd notes low (720 Hz), so each bar starts on the
            // high pitch.
            double freq = note % 2 == 0 ? 960 : 720;
            for (int i = 0; i < noteSamples; i++)
            {
                // Amplitude window: 5 ms at the start and end of every note
                // so the splice between the two tones cannot click.
                double edge = Math.Min(1, (double)Math.Min(i, noteSamples - 1 - i) / ramp);
                // Fundamental plus a third harmonic: reads as a siren
                // rather than a busy buzzer.
                double s = Math.Sin(phase) + 0.25 * Math.Sin(3 * phase);
                // sin + 0.25·sin3 peaks at most 1.25, so dividing by 1.25 bounds it to ±1. The
                // 0.85 factor leaves headroom: the peak is about 27852, never reaching the short
                // range limits.
                pcm[note * noteSamples + i] = (short)(s / 1.25 * edge * 0.85 * short.MaxValue);
                phase += 2 * Math.PI * freq / rate;
                // Wrapping keeps the phase small so the double keeps its precision over the whole
                // buffer.
                if (phase > 2 * Math.PI) phase -= 2 * Math.PI;
            }
        }
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // 52920 samples × 2 bytes = 105840 bytes.
        int dataBytes = pcm.Length * 2;
        w.Write("RIFF"u8);
        // RIFF size counts everything after this field: 4 bytes "WAVE", 24 for fmt, 8 for the data
        // header, plus the samples. Here that is 36 + 105840 = 105876.
        w.Write(36 + dataBytes);
        w.Write("WAVE"u8);
        w.Write("fmt "u8);
        // The fmt chunk length for plain PCM.
        w.Write(16);
        w.Write((short)1);          // PCM
        w.Write((short)1);          // mono
        w.Write(rate);
        // 22050 × 2 bytes (mono, 16-bit) = 44100.
        w.Write(rate * 2);          // bytes per second
        w.Write((short)2);          // block align
        w.Write((short)16);         // bits per sample
        w.Write("data"u8);
        w.Write(dataBytes);
        foreach (var s in pcm)
            w.Write(s);
        w.Flush();
        return ms.ToArray();
    }

    // ---------------------------------------------------------------- win32

    private static class WinMm
    {
        public const uint SND_ASYNC = 0x0001;
        public const uint SND_NODEFAULT = 0x0002;  // silence, never a beep
        public const uint SND_LOOP = 0x0008;      // with SND_ASYNC: replays until stopped
        public const uint SND_FILENAME = 0x00020000;

        /// <summary>Returns false (rather than throwing) when the sound
        /// cannot be played.</summary>
        [DllImport("winmm.dll", EntryPoint = "PlaySoundW", CharSet = CharSet.Unicode)]
        public static extern bool PlaySound(string? pszSound, IntPtr hmod, uint fdwSound);
    }
}
