using System.IO;
using System.IO.Pipes;
using System.Text;

namespace Selbebex.App;

/// <summary>
/// Keeps one running instance per user. The first launch owns a named mutex. Any later
/// launch writes its arguments to a named pipe and exits. The owner then raises
/// <see cref="Activated"/> so it can bring itself to the foreground.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    // The pipe and the mutex share one name. The user-name suffix keeps a second
    // signed-in user from being read as "already running".
    private static string Key => @"Selbebex.SingleInstance." + Environment.UserName;

    private readonly Mutex _mutex;
    private readonly Action<string> _log;
    private readonly CancellationTokenSource _stop = new();

    public Action<string[]>? Activated { get; set; }

    private SingleInstance(Mutex mutex, Action<string> log)
    {
        _mutex = mutex;
        _log = log;
    }

    /// <summary>True when this process now owns the instance; false when one is already
    /// running (take the hand-off path, then exit).</summary>
    public static bool TryAcquire(Action<string> log, out SingleInstance? owner)
    {
        // The name is per user, so a second signed-in user gets a separate instance rather than
        // being handed off.
        var mutex = new Mutex(false, Key, out _);
        bool owned;
        try
        {
            // A zero timeout means a later launch never blocks here; it either owns the mutex at
            // once or takes the hand-off path.
            owned = mutex.WaitOne(TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // The owner died without releasing; ownership is nevertheless ours.
            log("single_instance: previous owner died, taking over");
            owned = true;
        }
        if (!owned)
        {
            // The losing launch drops its handle right away so only the owner keeps the mutex
            // alive.
            mutex.Dispose();
            owner = null;
            return false;
        }
        owner = new SingleInstance(mutex, log);
        return true;
    }

    /// <summary>Send this launch's arguments to the running instance, one per line.
    /// False when the owner did not answer in time.</summary>
    public static bool TryHandOff(IReadOnlyList<string> args, Action<string> log)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(
                ".", Key, PipeDirection.Out);
            // Waits at most 3 seconds; if the owner is not listening yet, this throws and the
            // hand-off reports false.
            pipe.Connect(3000);
            using var writer = new StreamWriter(pipe, Encoding.UTF8);
            foreach (var a in args)
                writer.WriteLine(a);
            writer.Flush();
            return true;
        }
        catch (Exception ex)
        {
            log("single_instance_handoff_failed " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>Start answering later launches. Call after the owner is fully up.</summary>
    public void StartListening() => Task.Run(ListenAsync);

    private async Task ListenAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // A fresh server per connection with one allowed instance, so launches are served
                // one after another.
                using var server = new NamedPipeServerStream(
                    Key, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(_stop.Token);
                using var reader = new StreamReader(server, Encoding.UTF8);
                // Reads to the end, so a message is complete only when the client closes its end
                // of the pipe.
                var text = await reader.ReadToEndAsync(_stop.Token);
                // Empty lines are dropped, so an empty argument does not arrive; the '\r' is
                // stripped because WriteLine may end lines with CRLF.
                var args = text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                               .Select(a => a.TrimEnd('\r')).ToArray();
                _log($"single_instance: activated by a later launch, args={args.Length}");
                // Raised on the listener's pool thread, not the UI thread.
                Activated?.Invoke(args);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                _log("single_instance_listen_failed " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    public void Dispose()
    {
        // Cancelling ends the wait or read in ListenAsync through OperationCanceledException.
        _stop.Cancel();
        try
        {
            // ReleaseMutex throws ApplicationException when this thread does not own the mutex;
            // that case is ignored so disposal still completes.
            _mutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
        }
        _mutex.Dispose();
        _stop.Dispose();
    }
}
