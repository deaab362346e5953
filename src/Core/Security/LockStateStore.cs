using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalvoVo.Desktop.Core.Platform;

namespace ZalvoVo.Desktop.Core.Security;

/// <summary>
/// The screen-lock state on disk — screen-lock.bin in the config folder: `Locked`, when it locked, the
/// wrong-passphrase count, its lockout deadline and the last time the person was active. Windows: DPAPI
/// CurrentUser; elsewhere: owner-only file. Every instance of the app reads and writes the same file, so
/// they share one count.
/// </summary>
internal static class LockStateStore
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy bytes. Changing this string makes every
    /// existing file fail to decrypt, and Read then reports Unreadable, i.e. locked.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZalvoVo.screenlock.v1");

    // One process-wide lock across reads and writes, so no caller ever sees a half-written file and read
    // → bump → write is not interleaved across threads.
    private static readonly object Gate = new();

    internal sealed class Record
    {
        public int V { get; set; } = 1;

        // The account this lock belongs to.
        public string UserId { get; set; } = "";
        public bool Locked { get; set; }

        // When it locked.
        public DateTimeOffset? LockedAt { get; set; }

        // Wrong passphrases in a row.
        public int Failures { get; set; }

        // Set once the allowance is spent.
        public DateTimeOffset? LockedOutUntil { get; set; }

        // Last time the person was seen active.
        public DateTimeOffset? LastActiveAt { get; set; }

        /// <summary>
        /// Every member is a value type or a string, so this shallow clone is a fully independent
        /// copy.
        /// </summary>
        public Record Copy() => (Record)MemberwiseClone();
    }

    private static string FilePath => Path.Combine(AppPaths.ConfigDir, "screen-lock.bin");

    public enum ReadStatus
    {
        /// No file — the normal state before anything has locked.
        Missing,
        Ok,

        /// Present but unreadable. The caller treats the app as LOCKED: failing open on an unreadable file
        /// is exactly the bypass the backstop exists to close.
        Unreadable,
    }

    /// Reads the record. The status distinguishes "not there" (fine) from "there but broken" (lock up).
    public static (ReadStatus Status, Record? Record) Read()
    {
        lock (Gate)
        {
            try
            {
                var path = FilePath;
                if (!File.Exists(path)) return (ReadStatus.Missing, null);

                var raw = File.ReadAllBytes(path);
                // An empty file counts as broken, not missing, so a truncated write can never read
                // as "never locked".
                if (raw.Length == 0) return (ReadStatus.Unreadable, null);

                // On other platforms the file holds plain JSON and relies on owner-only
                // permissions instead.
                var bytes = OperatingSystem.IsWindows()
                    ? ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.CurrentUser)
                    : raw;

                var record = JsonSerializer.Deserialize<Record>(bytes);
                // A record without a UserId, or the JSON literal null, counts as unreadable rather
                // than missing.
                return record is { UserId.Length: > 0 } ? (ReadStatus.Ok, record) : (ReadStatus.Unreadable, null);
            }
            catch (Exception ex)
            {
                // Only the exception type is logged; any failure to read or decrypt counts as unreadable.
                Log.Warn($"screen-lock state unreadable ({ex.GetType().Name}); treating the app as locked");
                return (ReadStatus.Unreadable, null);
            }
        }
    }

    /// Writes atomically through a temporary file.
    public static bool Write(Record record)
    {
        lock (Gate)
        {
            try
            {
                // Serialise and encrypt before touching the disk, so a failure here leaves the
                // existing file untouched.
                var json = JsonSerializer.SerializeToUtf8Bytes(record);

                var bytes = OperatingSystem.IsWindows()
                    ? ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser)
                    : json;

                var path = FilePath;
                var tmp = path + ".tmp";
                var options = new FileStreamOptions
                {
                    Mode = FileMode.Create,
                    Access = FileAccess.Write,
                    Share = FileShare.None,
                };
                if (!OperatingSystem.IsWindows())
                {
                    // Create with owner-only permissions from the first byte, so the state is never
                    // readable by other local users in between.
                    options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                    if (File.Exists(tmp)) File.Delete(tmp); // the create mode only applies to a new file
                }

                using (var stream = new FileStream(tmp, options))
                {
                    stream.Write(bytes);
                    // Forces the bytes to storage before the rename. After a crash the file is
                    // either the old record or the complete new one.
                    stream.Flush(flushToDisk: true);
                }
                // The overwrite replaces the record in one step. Readers in this process are also
                // held off by Gate until it finishes.
                File.Move(tmp, path, overwrite: true);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("could not save the screen-lock state: " + ex.GetType().Name);
                // Failure is reported to the caller, not thrown. The previous file, if any, is
                // still in place.
                return false;
            }
        }
    }
}
