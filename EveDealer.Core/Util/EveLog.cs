/*
 * Logs to memory, to a daily file and to subscribers. Write formats a timestamped, tagged line,
 * adds it to a bounded ring under Gate, appends it to disk under FileGate unless disk writing is
 * off, and then raises Message. Dump reads the ring back. Debug lines are dropped before
 * formatting unless Verbose is set.
 */
using System.Text;

namespace EveDealer.Core.Util;

/// <summary>日志级别。<see cref="Debug"/> 仅在开启详细日志时写出。</summary>
public enum EveLogLevel
{
    Debug,
    Info,
    Warn,
    Error,
}

/// <summary>
/// 轻量写日志。内存环形缓冲 + 按天命名的文件日志。
/// 文件日志失败不影响主流程。
/// </summary>
public static class EveLog
{
    private static readonly object Gate = new();
    private static readonly object FileGate = new();
    /// <summary>
    /// Kept at 500 lines; when a 501st line arrives, the oldest one is removed.
    /// </summary>
    private static readonly List<string> Ring = new(512);
    private static string? _logFile;
    /// <summary>
    /// Set after the first failed append, which stops disk logging for the rest of the process; the
    /// ring and the Message event keep working.
    /// </summary>
    private static bool _fileUnavailable;

    /// <summary>是否落盘（默认开启）。</summary>
    public static bool WriteToDisk { get; set; } = true;

    /// <summary>详细日志。关闭时 <see cref="Debug"/> 直接丢弃。</summary>
    public static bool Verbose { get; set; }

    public static string? CurrentLogFile => _logFile;

    public static event Action<EveLogLevel, string>? Message;

    public static void Debug(string message) => Write(EveLogLevel.Debug, message);
    public static void Info(string message) => Write(EveLogLevel.Info, message);
    public static void Warn(string message) => Write(EveLogLevel.Warn, message);
    public static void Error(string message) => Write(EveLogLevel.Error, message);
    public static void Error(string message, Exception ex) =>
        Write(EveLogLevel.Error, $"{message} :: {ex.GetType().Name}: {ex.Message}");

    public static void Write(EveLogLevel level, string message)
    {
        if (level == EveLogLevel.Debug && !Verbose) return;

        var line = $"[{DateTime.Now:HH:mm:ss}] {Tag(level)} {message}";
        lock (Gate)
        {
            Ring.Add(line);
            if (Ring.Count > 500) Ring.RemoveRange(0, Ring.Count - 500);
        }
        if (WriteToDisk) AppendToFile(line);
        // Subscriber exceptions are swallowed so a failing handler cannot break the code that
        // logged.
        try { Message?.Invoke(level, line); } catch { }
    }

    private static void AppendToFile(string line)
    {
        if (_fileUnavailable) return;
        try
        {
            // The file name is fixed at the first write with that day's date, so a process running
            // past midnight keeps appending to the first day's file.
            if (_logFile == null)
            {
                AppPaths.EnsureCreated();
                _logFile = Path.Combine(AppPaths.LogsDir, $"eve-dealer-{DateTime.Now:yyyyMMdd}.log");
                // Old files are pruned only once, when the log file is first chosen.
                CleanupOldLogs();
            }
            lock (FileGate)
            {
                File.AppendAllText(_logFile, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            _fileUnavailable = true;
        }
    }

    /// <summary>清理超过 7 天的旧日志。</summary>
    private static void CleanupOldLogs()
    {
        try
        {
            var cutoff = DateTime.Now.AddDays(-7);
            foreach (var file in Directory.EnumerateFiles(AppPaths.LogsDir, "eve-dealer-*.log"))
            {
                if (File.GetLastWriteTime(file) < cutoff) File.Delete(file);
            }
        }
        catch { }
    }

    public static string Dump(int max = 500)
    {
        lock (Gate)
        {
            var sb = new StringBuilder();
            // Returns the newest max lines; a max larger than the count returns all of them.
            foreach (var line in Ring.TakeLast(max)) sb.AppendLine(line);
            return sb.ToString();
        }
    }

    /// <summary>
    /// Any level not listed maps to ERR.
    /// </summary>
    private static string Tag(EveLogLevel level) => level switch
    {
        EveLogLevel.Debug => "DBG",
        EveLogLevel.Info => "INF",
        EveLogLevel.Warn => "WRN",
        _ => "ERR",
    };
}
