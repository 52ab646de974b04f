/*
 * Defines an error type and a minimal static logger. Each log line is timestamped, raised through
 * the LineWritten event, then appended under a lock to a per-day file in the log directory. Init
 * sets that directory, creates it and trims old files, so it should run before logging; until the
 * directory exists, file writes fail silently while subscribers still get every line.
 */
using System.IO;
using System.Text;

namespace LanLink.Core;

/// <summary>权威错误类型（shared/schema.ts）。</summary>
public sealed class FileNotFoundError : Exception
{
    public FileNotFoundError(string message) : base(message) { }
}

/// <summary>最小日志（带滚动文件）。</summary>
public static class Log
{
    public static event Action<string>? LineWritten;

    private static readonly object Gate = new();
    private static StreamWriter? _writer;
    /// <summary>
    /// Default directory is the user's roaming application data folder plus LanLink\logs; Init
    /// replaces it only when given a non-blank path.
    /// </summary>
    private static string _dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanLink", "logs");
    private static DateTime _writerDate = DateTime.MinValue;

    public static void Init(string? dir = null)
    {
        if (!string.IsNullOrWhiteSpace(dir)) _dir = dir;
        Directory.CreateDirectory(_dir);
        Cleanup();
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);
    public static void Debug(string message) { /* 调试日志默认关闭，避免刷屏 */ }

    public static void Exception(string context, Exception ex)
    {
        var sb = new StringBuilder();
        sb.Append(" | ").Append(ex.GetType().Name).Append(": ").Append(ex.Message).AppendLine().Append(ex.StackTrace);
        var inner = ex.InnerException;
        // Follows at most five nested inner exceptions, labelled INNER1 to INNER5; deeper ones are
        // dropped.
        for (int i = 1; inner != null && i <= 5; i++, inner = inner.InnerException)
            sb.AppendLine().Append("INNER").Append(i).Append(" | ").Append(inner.GetType().Name).Append(": ").Append(inner.Message).AppendLine().Append(inner.StackTrace);
        // The builder starts with " | ", so the line reads as context, separator, type name,
        // message and stack trace.
        Write("ERROR", context + sb);
    }

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
        // Subscribers run before the lock and outside the try, so they receive the line even when
        // the file write fails.
        LineWritten?.Invoke(line);
        lock (Gate)
        {
            try
            {
                var today = DateTime.Today;
                // Rolls over on the first write of a new local day: the old writer is closed and a
                // new file named lanlink-yyyyMMdd.log is opened.
                if (_writer == null || _writerDate != today)
                {
                    _writer?.Dispose();
                    _writer = null;
                    _writerDate = today;
                    // Append mode keeps earlier lines of the same day; FileShare.Read lets other
                    // readers open the file; AutoFlush writes each line through immediately; UTF-8
                    // is written without a BOM.
                    _writer = new StreamWriter(new FileStream(Path.Combine(_dir, $"lanlink-{today:yyyyMMdd}.log"), FileMode.Append, FileAccess.Write, FileShare.Read), new UTF8Encoding(false)) { AutoFlush = true };
                }
                _writer.WriteLine(line);
            }
            catch
            {
                // 日志失败绝不能影响主流程。
            }
        }
    }

    private static void Cleanup()
    {
        try
        {
            // Keeps the five most recently written log files and deletes the rest; any IO error
            // stops cleanup silently.
            var files = new DirectoryInfo(_dir).GetFiles("lanlink-*.log").OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
            foreach (var f in files.Skip(5)) f.Delete();
        }
        catch { }
    }
}
