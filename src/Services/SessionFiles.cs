using System.IO;
using System.Text;

namespace FendeDor.Services;

/// <summary>
/// This run's log: one file in the Logs folder beside the executable, the same lines in memory for
/// the window, and an event per line. log may be called from any thread.
/// </summary>
public sealed class SessionFiles : IDisposable
{
    private readonly object gate = new();
    private readonly StringBuilder text = new();
    private readonly StreamWriter writer;
    private bool disposed;

    public event Action<string>? LogLineAdded;

    /// <summary>
    /// Throws when the Logs folder can't be created or written, e.g. in a read-only program folder.
    /// The file name carries the start time and process id, e.g. "20261215-231055-123-4711.log".
    /// </summary>
    public SessionFiles()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "Logs");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Environment.ProcessId}.log");
        writer = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read), new UTF8Encoding(false));
    }

    /// <summary>
    /// The line is stamped, written through to the file, kept in memory and announced under one lock,
    /// so the file, the text and the event see lines in the same order. After Dispose it does
    /// nothing.
    /// </summary>
    public void log(string message)
    {
        lock (gate)
        {
            if (disposed) return;
            var line = $"[{DateTime.Now:HH:mm:ss.fff}] {message}";
            writer.WriteLine(line);
            writer.Flush();
            text.AppendLine(line);
            LogLineAdded?.Invoke(line);
        }
    }

    public string getLogText()
    {
        lock (gate) return text.ToString();
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            writer.Dispose();
        }
    }
}
