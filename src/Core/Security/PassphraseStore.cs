using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalvoVo.Desktop.Core.Platform;

namespace ZalvoVo.Desktop.Core.Security;

/// <summary>
/// Local app passphrase. PBKDF2-SHA256 (iteration count stored per record, so a future count is an
/// additive change) with a 16-byte random salt and a 32-byte hash. Stored in the config folder as
/// reauth-&lt;hash&gt;.json — small JSON, written atomically; the raw passphrase is never persisted.
/// Account-scoped by hashing the user id into the filename.
/// </summary>
public static class PassphraseStore
{
    public const int Iterations = 210_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    // Minimum passphrase length — the single definition of the rule.
    public const int MinLength = 8;

    private static string FileFor(string userId)
    {
        // Keeps the first 24 hex characters of the 64 that make up the SHA-256 digest. The same
        // user id always maps to the same file, and the id itself never appears in the filename.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("eltador.reauth:" + userId))).ToLowerInvariant()[..24];
        return Path.Combine(AppPaths.ConfigDir, $"reauth-{key}.json");
    }

    private static Record? Read(string userId)
    {
        try
        {
            var path = FileFor(userId);
            if (!File.Exists(path)) return null;
            var r = JsonSerializer.Deserialize<Record>(File.ReadAllText(path));
            // A record lacking salt, hash or a positive iteration count is treated as no
            // passphrase at all, so Has is false and Verify fails.
            return r is { Salt.Length: > 0, Hash.Length: > 0, Iterations: > 0 } ? r : null;
        }
        catch (Exception ex) { Log.Warn("reauth passphrase unreadable: " + ex.GetType().Name); return null; }
    }

    /// <summary>
    /// A null id has no passphrase.
    /// </summary>
    public static bool Has(string userId) => userId is not null && Read(userId) != null;
    public static DateTimeOffset? SetAt(string userId) => userId is null ? null : Read(userId)?.SetAt;

    public static void Set(string userId, string passphrase)
    {
        // A fresh salt on every Set, so setting the same passphrase twice stores different hashes.
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Derive(passphrase, salt, Iterations);
        // The iteration count is stored with the record and Verify uses that stored value, so
        // raising Iterations leaves older records verifiable.
        var rec = new Record { Salt = Convert.ToBase64String(salt), Hash = Convert.ToBase64String(hash), Iterations = Iterations, SetAt = DateTimeOffset.UtcNow };
        // Only the Base64 copy in rec is kept; the raw derived bytes are cleared.
        CryptographicOperations.ZeroMemory(hash);
        var path = FileFor(userId);
        var tmp = path + ".tmp";
        // Owner-only on Unix, so the passphrase hash is not readable by other local users.
        if (OperatingSystem.IsWindows())
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(rec));
        }
        else
        {
            using (var stream = new FileStream(tmp, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            using (var sw = new StreamWriter(stream)) sw.Write(JsonSerializer.Serialize(rec));
            // Set explicitly as well, because UnixCreateMode applies only when the file is newly
            // created; an existing .tmp would keep its old mode.
            File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        // The move replaces the previous record in one step, so a failed write never leaves a
        // half-written passphrase file.
        File.Move(tmp, path, true);
    }

    /// <summary>
    /// A missing or invalid record fails exactly as a wrong passphrase does.
    /// </summary>
    public static bool Verify(string userId, string passphrase)
    {
        var r = Read(userId);
        if (r is null) return false;
        try
        {
            var salt = Convert.FromBase64String(r.Salt);
            var expected = Convert.FromBase64String(r.Hash);
            var actual = Derive(passphrase, salt, r.Iterations);
            // Runs in time independent of where the bytes differ, and is false when the lengths
            // differ.
            var ok = CryptographicOperations.FixedTimeEquals(actual, expected);
            CryptographicOperations.ZeroMemory(actual);
            return ok;
        }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// A null id is ignored, and deleting a file that does not exist does not throw.
    /// </summary>
    public static void Clear(string userId)
    {
        if (userId is null) return;
        try { File.Delete(FileFor(userId)); } catch (Exception ex) { Log.Warn("reauth passphrase not cleared: " + ex.Message); }
    }

    /// <summary>
    /// The passphrase is encoded as UTF-8, giving a 32-byte PBKDF2-SHA256 output.
    /// </summary>
    private static byte[] Derive(string passphrase, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase), salt, iterations, HashAlgorithmName.SHA256, HashBytes);

    private sealed class Record
    {
        public int V { get; set; } = 1;
        public string Salt { get; set; } = "";
        public string Hash { get; set; } = "";
        public int Iterations { get; set; }
        public DateTimeOffset SetAt { get; set; }
    }
}
