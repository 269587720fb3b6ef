using System.Collections.Concurrent;

namespace WelneLix.Core.Logging;

public sealed record LogEntry(DateTime Time, Protocols.LogLevel Level, string Source, string Message)
{
    /// <summary>
    /// Level is padded to 8 so messages line up. "Warning" is the longest name at 7.
    /// </summary>
    public override string ToString() => $"{Time:yyyy-MM-dd HH:mm:ss.fff} [{Level,-8}] {Source}: {Message}";
}

/// <summary>
/// App-wide logger. Raises <see cref="Written"/> for the UI log window and, when
/// a level passes the filter, writes a daily log file under the log directory.
/// Daily files older than the retention period are removed at startup.
/// </summary>
public static class Log
{
    // Bounded so the queue cannot grow forever if the writer stalls;
    // TryAdd fails when full, so new entries are dropped instead.
    private static readonly BlockingCollection<LogEntry> Pending = new(new ConcurrentQueue<LogEntry>(), 10_000);
    /// <summary>
    /// This single background thread is the only one touching log files, so no locking is needed.
    /// Entries still queued at process exit may be lost.
    /// </summary>
    private static readonly Thread Writer;

    public static event Action<LogEntry>? Written;
    public static Protocols.LogLevel FileLevel { get; set; } = Protocols.LogLevel.Info;
    public static int RetentionDays { get; set; } = 30;

    static Log()
    {
        Writer = new Thread(WriteLoop) { IsBackground = true, Name = "WelneLix log writer" };
        Writer.Start();
    }

    public static void Write(Protocols.LogLevel level, string source, string message)
    {
        // Local time, so the daily file follows the local date.
        var entry = new LogEntry(DateTime.Now, level, source, message);
        try
        {
            // Written fires for every level before the file filter, on the caller's thread.
            Written?.Invoke(entry);
        }
        catch
        {
            /* a broken UI subscriber must not break file logging */
        }

        // This relies on LogLevel declaration order. The default Info keeps everything except
        // Debug.
        if (level < FileLevel)
            return;
        // With no timeout, TryAdd returns false immediately once 10,000 entries are pending.
        Pending.TryAdd(entry);
    }

    public static void Info(string source, string msg) => Write(Protocols.LogLevel.Info, source, msg);
    public static void Warn(string source, string msg) => Write(Protocols.LogLevel.Warning, source, msg);
    public static void Error(string source, string msg) => Write(Protocols.LogLevel.Error, source, msg);

    /// <summary>PASS lines carry the password — never persist or display them raw.</summary>
    public static string Redact(string line)
    {
        // Only lines that start with PASS are masked. Leading whitespace and case are ignored.
        if (line.TrimStart().StartsWith("PASS ", StringComparison.OrdinalIgnoreCase))
            return "PASS ********";
        return line;
    }

    private static void WriteLoop()
    {
        string? currentFile = null;
        StreamWriter? writer = null;
        try
        {
            // Runs once on the writer thread before any entry is written. A failure here only
            // skips cleanup.
            Cleanup();
        }
        catch
        {
        }

        foreach (var entry in Pending.GetConsumingEnumerable())
        {
            try
            {
                // The date comes from the entry's own time, so entries after midnight roll over to
                // a new file.
                var file = Path.Combine(AppPaths.LogDirectory, $"welnelix-{entry.Time:yyyyMMdd}.log");
                if (file != currentFile)
                {
                    writer?.Dispose();
                    // Append keeps earlier runs from the same day. ReadWrite sharing lets viewers
                    // open the file while it is written, and AutoFlush pushes out each line.
                    writer = new StreamWriter(new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        AutoFlush = true
                    };
                    currentFile = file;
                }

                writer.WriteLine(entry.ToString());
            }
            catch
            {
                /* logging must never take the app down */
            }
        }
    }

    private static void Cleanup()
    {
        foreach (var file in Directory.GetFiles(AppPaths.LogDirectory, "welnelix-*.log"))
        {
            // Age is judged by last write time, not by the date in the file name.
            if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-RetentionDays))
                File.Delete(file);
        }
    }
}
