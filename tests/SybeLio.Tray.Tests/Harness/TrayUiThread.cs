using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

// The tray's pipe name is fixed and all trays share one UI thread, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SybeLio.Tray.Tests;

/// <summary>
/// The tray joined as Program joins it: ApplicationConfiguration.Initialize once, then
/// Application.Run(new TrayApplicationContext()) for each instance, in turn, on one STA thread.
/// Under Mono only the first thread that uses Windows Forms gets a working message loop (timers
/// and the end of Application.Run), so that thread is started when this assembly loads, before any
/// test code. Tests run code on it with Invoke and wait on it with WaitFor; Dispose disposes the
/// forms open on it and ends the tray's message loop.
/// </summary>
internal sealed class TrayUiThread : IDisposable
{
    private static readonly BlockingCollection<TrayUiThread> Pending = new();
    private static readonly ConcurrentQueue<Exception> UiErrors = new();
    private static Control? _invoker;

    private readonly ManualResetEventSlim _started = new();
    private readonly ManualResetEventSlim _ended = new();
    private TrayApplicationContext? _context;
    private Exception? _startError;

    [ModuleInitializer]
    internal static void StartSharedThread()
    {
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            ApplicationConfiguration.Initialize();
            // Exceptions thrown in event handlers land here instead of in a dialog.
            Application.ThreadException += (_, e) => UiErrors.Enqueue(e.Exception);
            _invoker = new Control();
            _ = _invoker.Handle;
            ready.Set();
            foreach (var tray in Pending.GetConsumingEnumerable())
                tray.Run();
        }) { IsBackground = true, Name = "tray-ui" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
    }

    public TrayUiThread()
    {
        while (UiErrors.TryDequeue(out _))
        {
        }
        Pending.Add(this);
        _started.Wait();
        if (_startError is not null)
            throw new InvalidOperationException("The tray did not start.", _startError);
    }

    private void Run()
    {
        try
        {
            _context = new TrayApplicationContext();
        }
        catch (Exception ex)
        {
            _startError = ex;
        }
        _started.Set();
        if (_context is not null)
        {
            Application.Run(_context);
            _context.Dispose();
        }
        _ended.Set();
    }

    public T Invoke<T>(Func<T> func) => (T)_invoker!.Invoke(func);

    public void Invoke(Action action) => _invoker!.Invoke(action);

    /// <summary>
    /// Evaluates probe on the UI thread every 50 ms, while the message loop runs between calls,
    /// until it returns non-null; a timeout fails with the UI thread's exceptions, if any.
    /// </summary>
    public T WaitFor<T>(Func<T?> probe, string what, int timeoutMs = 15000) where T : class
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            if (Invoke(probe) is { } found)
                return found;
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("Timed out waiting for " + what + string.Concat(UiErrors.Select(e => "\nUI thread: " + e)));
            Thread.Sleep(50);
        }
    }

    public void WaitUntil(Func<bool> condition, string what, int timeoutMs = 15000) =>
        WaitFor(() => condition() ? (object)true : null, what, timeoutMs);

    public void Dispose()
    {
        Invoke(() =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => !f.InvokeRequired).ToArray())
                form.Dispose();
            _context!.ExitThread();
        });
        if (!_ended.Wait(10000))
            throw new TimeoutException("The tray's message loop did not end.");
    }
}
