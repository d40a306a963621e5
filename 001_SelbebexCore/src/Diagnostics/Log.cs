// Plain line logging, always on: the log file is the diagnostic channel, so check results become
// captured lines.

using System.Text;

namespace Selbebex.Core.Diagnostics;

public sealed class Log : IDisposable
{
    private readonly StreamWriter _writer;
    private readonly object _gate = new();

    public Log(string path)
    {
        Path = path;
        // FileMode.Create truncates any existing file at this path, and FileShare.ReadWrite lets
        // other processes open the log while it is being written.
        _writer = new StreamWriter(
            new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite),
            Encoding.UTF8) { AutoFlush = true };
    }

    public string Path { get; }

    public void Line(string message)
    {
        // One lock serializes lines written from several threads, so lines never interleave.
        lock (_gate)
        {
            _writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff}  {message}");
        }
    }

    public void Section(string title) => Line("===== " + title + " =====");

    /// <summary>
    /// For example, Result("auth", false, "timeout") writes "[FAIL] auth — timeout"; an empty
    /// detail drops the dash.
    /// </summary>
    public void Result(string check, bool ok, string detail = "")
        => Line($"[{(ok ? "PASS" : "FAIL")}] {check}{(detail.Length > 0 ? " — " + detail : "")}");

    public void Error(string check, Exception ex)
        => Line($"[FAIL] {check} — {ex.GetType().Name}: {ex.Message}");

    public void Dispose()
    {
        // Uses the same lock, so Dispose waits for any line already being written.
        lock (_gate)
        {
            _writer.Flush();
            _writer.Dispose();
        }
    }
}
