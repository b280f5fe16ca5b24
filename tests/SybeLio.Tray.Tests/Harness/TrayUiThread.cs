using System.Collections.Concurrent;
using System.Reflection;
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

    /// <summary>True once the tray's message loop has ended, waiting up to timeoutMs for it.</summary>
    public bool Ended(int timeoutMs) => _ended.Wait(timeoutMs);

    /// <summary>A private field of the tray, read on the UI thread.</summary>
    public T Field<T>(string name) => Invoke(() => (T)typeof(TrayApplicationContext)
        .GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(_context));

    /// <summary>The tray's notification icon.</summary>
    public NotifyIcon Icon => Field<NotifyIcon>("_notifyIcon");

    /// <summary>
    /// Clicks the tray menu item whose text starts with text from a timer on the message loop, so
    /// a modal dialog the click opens runs there while the caller goes on. The event is set when
    /// the click's handler returns; a caller that opened a modal dialog waits for it before the tray
    /// is ended, since ending the tray inside a modal loop ends only that loop.
    /// </summary>
    public ManualResetEventSlim ClickMenu(string text)
    {
        var item = Icon.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(i => i.Text.StartsWith(text));
        var clicked = new ManualResetEventSlim();
        Invoke(() =>
        {
            var timer = new System.Windows.Forms.Timer { Interval = 1 };
            timer.Tick += (_, _) =>
            {
                timer.Dispose();
                item.PerformClick();
                clicked.Set();
            };
            timer.Start();
        });
        return clicked;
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
        // A tray that ended on its own has disposed its forms, and its thread no longer pumps.
        if (_ended.IsSet)
            return;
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
