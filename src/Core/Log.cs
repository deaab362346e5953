/*
 * Appends one timestamped line per call to a daily log file; Info, Warn and Error all route
 * through Write, which holds a single lock for the append and swallows any failure.
 */
using System;
using System.IO;
using ZalvoVo.Desktop.Core.Platform;

namespace ZalvoVo.Desktop.Core;

/// <summary>
/// Plain-text daily file logger. Never crashes the caller: logging is best-effort.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    /// <summary>
    /// Recomputed on every write, so the file rolls over at UTC midnight.
    /// </summary>
    private static string FilePath =>
        Path.Combine(AppPaths.LogDir, $"zalvovo-{DateTime.UtcNow:yyyy-MM-dd}.log");

    public static void Info(string m) => Write("INFO", m);
    public static void Warn(string m) => Write("WARN", m);
    public static void Error(string m, Exception? ex = null) => Write("ERROR", ex is null ? m : $"{m} :: {ex}");

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.UtcNow:O} [{level}] {message}";
        try
        {
            lock (Gate) File.AppendAllText(FilePath, line + Environment.NewLine);
        }
        catch { /* logging must never throw */ }
    }
}
