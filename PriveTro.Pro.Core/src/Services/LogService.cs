/*
 * Writes timestamped lines to two files under AppPaths.DataDir through one shared lock. The full
 * log persists across runs and is rotated; the session log is emptied when the class is first
 * used. The static constructor resolves both paths, rotates an oversized full log and clears the
 * session log before any write happens. LogInfo, LogError and LogThrottled all end in WriteLine,
 * which also triggers a size check after every 256 KiB of appended text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace PriveTro.Pro.Core.Services;

// Two append-only log files in the data directory: the full log with rotation,
// plus a session-only log that starts empty on every launch.
public static class LogService
{
    /// <summary>
    /// 3 × 1024 × 1024 = 3,145,728 bytes of full log before it is rotated.
    /// </summary>
    const long MaxLogBytes = 3 * 1024 * 1024; // ~3 MB
    /// <summary>
    /// The file size is checked only after this many characters have been appended, not on every
    /// line.
    /// </summary>
    const long PruneCheckBytes = 256 * 1024;

    static readonly object _lock = new();
    static long _bytesSinceCheck;
    /// <summary>
    /// Maps each throttle key to the earliest UTC time it may log again; entries are never removed.
    /// </summary>
    static readonly Dictionary<string, DateTime> _throttle = new();

    public static string FullLogFilePath { get; }

    public static string SessionLogFilePath { get; }

    static LogService()
    {
        var dir = AppPaths.DataDir;
        FullLogFilePath = Path.Combine(dir, parameters.ik.Cm());
        SessionLogFilePath = Path.Combine(dir, parameters.ik.CN());

        PruneOversizedLog();
        InitializeSessionLog();
    }

    public static void LogInfo(string message) => WriteLine(parameters.ik.Cn() + message);

    public static void LogError(string message, Exception? ex = null)
    {
        var details = parameters.ik.CO() + message;
        if (ex is not null)
        {
            details += Environment.NewLine + parameters.ik.Co() + ex.GetType().Name;
            details += Environment.NewLine + parameters.ik.CP() + ex.Message;
            details += Environment.NewLine + parameters.ik.Cp() + ex.StackTrace;
            // Only one level of inner exception is written; deeper inner exceptions are not
            // expanded.
            if (ex.InnerException is not null)
            {
                details += Environment.NewLine + parameters.ik.CQ() + ex.InnerException.GetType().Name;
                details += Environment.NewLine + parameters.ik.Cq() + ex.InnerException.Message;
                details += Environment.NewLine + parameters.ik.CR() + ex.InnerException.StackTrace;
            }
        }
        WriteLine(details);
    }

    public static void LogThrottled(string key, string message, int minIntervalSeconds)
    {
        lock (_lock)
        {
            // A suppressed call leaves the stored time unchanged. With 30 seconds, a call at t
            // logs, one at t+10 is dropped and one at t+30 logs again. Zero or negative intervals
            // never suppress.
            if (_throttle.TryGetValue(key, out var next) && DateTime.UtcNow < next)
                return;
            _throttle[key] = DateTime.UtcNow.AddSeconds(minIntervalSeconds);
        }
        // This runs outside the lock because WriteLine takes the same lock itself.
        LogInfo(message);
    }

    static void WriteLine(string line)
    {
        // Single-writer-at-a-time across both logs keeps ordering identical.
        lock (_lock)
        {
            var text = DateTime.Now.ToString(parameters.ik.Cr(), CultureInfo.InvariantCulture) + parameters.ik.aM() + line + Environment.NewLine;
            try
            {
                File.AppendAllText(FullLogFilePath, text);
                File.AppendAllText(SessionLogFilePath, text);

                // This counts characters rather than encoded bytes, so the prune cadence is
                // approximate for non-ASCII text.
                _bytesSinceCheck += text.Length;
                if (_bytesSinceCheck >= PruneCheckBytes)
                {
                    _bytesSinceCheck = 0;
                    PruneOversizedLog();
                }
            }
            catch (Exception writeEx)
            {
                // Never let logging break the main flow.
                Console.Error.WriteLine(parameters.ik.CS() + writeEx.Message);
                Console.Error.WriteLine(line);
            }
        }
    }

    static void PruneOversizedLog()
    {
        try
        {
            var full = new FileInfo(FullLogFilePath);
            if (!full.Exists || full.Length <= MaxLogBytes)
                return;

            // Rotate into a single backup file.
            var backupPath = FullLogFilePath + parameters.ik.Cs();
            try
            {
                if (File.Exists(backupPath))
                    File.Delete(backupPath);
            }
            catch { }

            // If the old backup could not be deleted, Move throws because the destination exists.
            // The outer catch then leaves the full log unrotated until the next check.
            File.Move(FullLogFilePath, backupPath);
        }
        catch
        {
            // not worth breaking the caller
        }
    }

    static void InitializeSessionLog()
    {
        try
        {
            // Creates or truncates the file, so each process start begins with an empty session
            // log. The session log itself is never rotated.
            File.WriteAllText(SessionLogFilePath, string.Empty);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(parameters.ik.CT() + ex.Message);
        }
    }
}
