using Serilog.Core;
using Serilog.Events;

namespace Frontend.Shared;

/// <summary>
/// The bot's latest log lines in memory, for the activity log on the pages: a Serilog sink that the
/// start adds to the logger. Keeps the last <see cref="CAPACITY"/> lines.
/// </summary>
public sealed class RecentLog : ILogEventSink
{
    public const int CAPACITY = 500;

    public static readonly RecentLog Shared = new();

    private readonly Queue<string> lines = new();

    /// <summary>Raised after each new line, on the logging thread.</summary>
    public event Action? Changed;

    public void Emit(LogEvent logEvent)
    {
        string line = $"{logEvent.Timestamp.LocalDateTime:HH:mm:ss} {Level(logEvent.Level)} {logEvent.RenderMessage()}";
        if (logEvent.Exception != null) line += " - " + logEvent.Exception.Message;
        lock (lines)
        {
            lines.Enqueue(line);
            if (lines.Count > CAPACITY) lines.Dequeue();
        }
        Changed?.Invoke();
    }

    /// <summary>The last <paramref name="count"/> lines, oldest first.</summary>
    public string[] Last(int count)
    {
        lock (lines)
            return lines.Skip(Math.Max(0, lines.Count - count)).ToArray();
    }

    private static string Level(LogEventLevel level) => level switch
    {
        LogEventLevel.Warning => "[WRN]",
        LogEventLevel.Error or LogEventLevel.Fatal => "[ERR]",
        LogEventLevel.Debug or LogEventLevel.Verbose => "[DBG]",
        _ => "[INF]",
    };
}
