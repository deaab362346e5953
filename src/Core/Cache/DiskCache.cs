using System.Text.Json;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Platform;

namespace ZalvoVo.Desktop.Core.Cache;

/// <summary>
/// Small offline-readable disk cache keyed by simple string keys. One namespace per signed-in
/// user: switching accounts reads only the new user's files, and a failed read just renders
/// the empty state.
///
/// <para><b>At rest</b> every entry is confidential (timetable, people, directory, profile) but
/// not secret-grade — the recovery path is re-fetching it from the server. So the desktop seals it
/// with the OS per-user data-protection API (Windows DPAPI; on Linux/macOS it stays in the
/// per-user cache dir, which is tightened to 0700 since some distros have no user
/// keyring to tie it to). Two rules follow:</para>
/// <list type="bullet">
///   <item><b>Missing ≠ corrupt.</b> An empty signed-out shell is legitimate; a ciphertext that no
///   longer decrypts (new machine, re-imaged profile, …) is healthy data we can no longer read.
///   <see cref="TryLoad{T}"/> reports both as null.</item>
///   <item><b>Legacy plaintext is purged, never migrated.</b> Caches are re-fetchable, so an old
///   plaintext <c>.json</c> is just deleted on first contact.</item>
/// </list>
/// Writes stay atomic (<c>.tmp</c> + rename) so a crash can't leave a truncated cache behind.
/// </summary>
public sealed class DiskCache
{
    /// <summary>Entropy for the per-user seal. Not a secret — what makes it non-portable is that
    /// DPAPI binds it to the user's login — but it keeps another app from unwrapping our blobs.</summary>
    private static readonly byte[] Entropy = "ZalvoVo.cache.v1"u8.ToArray();

    private static string Dir(string? userId)
    {
        var d = Directory.CreateDirectory(Path.Combine(AppPaths.CacheDir, userId ?? "anon")).FullName;
        // On POSIX the directory gets whatever `umask` hands mkdir (often 0755).
        if (!OperatingSystem.IsWindows())
        {
            try { File.SetUnixFileMode(d, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); }
            catch { /* tightening is belt-and-braces; a failure here must not break caching */ }
        }
        return d;
    }

    /// <summary>
    /// Characters other than letters, digits, '-' and '.' become '_', so "people:list" is stored as
    /// "people_list.bin"; keys that differ only in such characters share one file.
    /// </summary>
    private static string SafeName(string key) => string.Concat(key.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' ? c : '_'));

    /// <summary>
    /// With no signed-in user the path falls under "anon". Every call goes through Dir, so it also
    /// creates the directory.
    /// </summary>
    private static string FileFor(string key) => Path.Combine(Dir(Svc.Auth?.UserId), SafeName(key) + ".bin");

    public void Save<T>(string key, T value)
    {
        var auth = Svc.Auth;
        if (auth is null || auth.UserId is null || auth.State == AuthState.SignedOut)
            return; // never write the signed-out user's cache
        try
        {
            // Resolved per call, so a save made after an account switch lands in the new user's
            // directory.
            var file = FileFor(key);
            var bytes = Protect(JsonSerializer.SerializeToUtf8Bytes(value, Json.Snake));
            var tmp = file + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            // The rename replaces the old entry in a single step. Readers see either the old or
            // the new snapshot, never a partial write.
            File.Move(tmp, file, overwrite: true);
            // Runs only after the sealed copy is in place, so a failed write never loses the
            // legacy copy without a replacement.
            TryDeleteLegacy(key);
        }
        catch (Exception ex) { Log.Warn($"cache save {key} failed: {ex.Message}"); }
    }

    public T? TryLoad<T>(string key)
    {
        try
        {
            TryDeleteLegacy(key); // also the migration path: a pre-upgrade copy must not linger in cleartext
            var file = FileFor(key);
            if (!File.Exists(file))
                return default; // perfectly normal: never fetched / nothing cached under this account yet
            var plain = Unprotect(File.ReadAllBytes(file));
            // Must use the same serializer options as Save. A JSON literal null also comes back as
            // default.
            return plain is null ? default : JsonSerializer.Deserialize<T>(plain, Json.Snake);
        }
        catch (Exception ex)
        {
            // The file couldn't be read or the shape changed. Not the same as "never cached",
            // and not worth propagating either.
            Log.Warn($"cache load {key} failed: {ex.Message}");
            // For value-type T this is the type's zero value, so callers can't tell a failure from
            // a stored default.
            return default;
        }
    }

    /// <summary>When this snapshot was written, or null if never. UI shows an "offline · as of" tag.</summary>
    public DateTime? SavedAt(string key)
    {
        var f = FileFor(key);
        // Local time from the file system. It is reported even when the file no longer decrypts.
        return File.Exists(f) ? File.GetLastWriteTime(f) : null;
    }

    /// <summary>Drops the current user's cache directory (scoped sign-out / account change).</summary>
    public void ClearForCurrentUser()
    {
        // Dir recreates the directory just before deleting it, so the delete runs even if nothing
        // was ever cached.
        try { Directory.Delete(Dir(Svc.Auth?.UserId), recursive: true); } catch { /* nothing to clear */ }
    }

    // --- sealing -------------------------------------------------------------------------------

    /// <summary>
    /// Seals <paramref name="plain"/> with the per-user data-protection API on Windows. On
    /// Linux/macOS the bytes are stored as they are in the per-user cache dir, which is
    /// tightened to 0700.
    /// </summary>
    private static byte[] Protect(byte[] plain)
    {
        // Returns the same array, unchanged.
        if (!OperatingSystem.IsWindows()) return plain;
        return System.Security.Cryptography.ProtectedData.Protect(plain, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
    }

    /// <summary>Null when the bytes don't decrypt (another account's / another machine's cache).</summary>
    private static byte[]? Unprotect(byte[] stored)
    {
        if (!OperatingSystem.IsWindows()) return stored;
        // Entropy and scope must match Protect. Changing either makes every existing entry return
        // null, which forces a re-fetch.
        try { return System.Security.Cryptography.ProtectedData.Unprotect(stored, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser); }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }

    private static void TryDeleteLegacy(string key)
    {
        // Removes a legacy plaintext `.json` copy of this key, if one is still around.
        try
        {
            var legacy = Path.Combine(Dir(Svc.Auth?.UserId), SafeName(key) + ".json");
            if (File.Exists(legacy)) File.Delete(legacy);
        }
        catch { /* benign */ }
    }
}
