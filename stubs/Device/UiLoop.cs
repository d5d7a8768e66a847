// Stand-in for the phone (stubs/Device): the device's UI thread, one queue of posted work.
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Obrilia.Device;

public sealed class UiLoop : SynchronizationContext
{
    readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();
    readonly Thread _thread;
    int _busy;
    long _lastWork = Environment.TickCount64;

    public UiLoop()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    public bool IsUiThread => Thread.CurrentThread == _thread;

    public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (IsUiThread)
        {
            d(state);
            return;
        }

        using var done = new ManualResetEventSlim();
        Exception? error = null;
        Post(_ =>
        {
            try { d(state); }
            catch (Exception ex) { error = ex; }
            finally { done.Set(); }
        }, null);
        done.Wait();
        if (error is not null)
            throw error;
    }

    public override SynchronizationContext CreateCopy() => this;

    // Waits until the UI thread has had nothing to do, and the app no HTTP request under way, for quietMs (or maxMs has passed);
    // while the thread pool lags, work the app queued there (a request about to start) may not have run yet, so quiet counts again.
    public void Settle(int quietMs = 400, int maxMs = 8000)
    {
        var start = Environment.TickCount64;
        while (Environment.TickCount64 - start < maxMs)
        {
            if (HttpWatch.InFlight > 0)
                Interlocked.Exchange(ref _lastWork, Environment.TickCount64);
            else if (_queue.Count == 0 && Volatile.Read(ref _busy) == 0 && Environment.TickCount64 - Interlocked.Read(ref _lastWork) >= quietMs)
            {
                var probe = new ManualResetEventSlim();
                ThreadPool.QueueUserWorkItem(_ => probe.Set());
                if (probe.Wait(100))
                    return;
                Interlocked.Exchange(ref _lastWork, Environment.TickCount64);
            }
            Thread.Sleep(25);
        }
    }

    void Run()
    {
        SetSynchronizationContext(this);
        foreach (var (callback, state) in _queue.GetConsumingEnumerable())
        {
            Interlocked.Exchange(ref _busy, 1);
            try { callback(state); }
            catch (Exception ex) { Console.Error.WriteLine($"! UI thread: {ex.GetType().Name}: {ex.Message}"); }
            finally
            {
                Interlocked.Exchange(ref _lastWork, Environment.TickCount64);
                Interlocked.Exchange(ref _busy, 0);
            }
        }
    }
}

// Counts the HTTP requests under way in this process (HttpClient's diagnostic events).
sealed class HttpWatch : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>
{
    static readonly ConcurrentDictionary<Activity, byte> UnderWay = new();

    static HttpWatch() => DiagnosticListener.AllListeners.Subscribe(new HttpWatch());

    public static int InFlight => UnderWay.Count;

    public void OnNext(DiagnosticListener listener)
    {
        if (listener.Name == "HttpHandlerDiagnosticListener")
            listener.Subscribe(this);
    }

    public void OnNext(KeyValuePair<string, object?> e)
    {
        if (Activity.Current is not { } request)
            return;
        if (e.Key == "System.Net.Http.HttpRequestOut.Start")
            UnderWay.TryAdd(request, 0);
        else if (e.Key == "System.Net.Http.HttpRequestOut.Stop")
            UnderWay.TryRemove(request, out _);
    }

    public void OnCompleted() { }

    public void OnError(Exception error) { }
}
