using System.Diagnostics;
using Timer = System.Windows.Forms.Timer;

// Windows Forms under Mono drives one display: the forms of these tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrataBex.Desk.Tests;

/// <summary>Drives real forms on this thread's message loop, as a user would.</summary>
internal static class Ui
{
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = [];

    /// <summary>
    /// The one thread that makes and drives every form of these tests: Windows Forms under Mono
    /// delivers a thread's posted work only on that thread.
    /// </summary>
    private static readonly Thread UiThread = StartUiThread();

    private static Thread StartUiThread()
    {
        var thread = new Thread(() =>
        {
            XDisplay.Open();
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var work in Work.GetConsumingEnumerable()) work();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    public static void Run(Action test) => Run(() =>
    {
        test();
        return Task.CompletedTask;
    });

    /// <summary>
    /// Runs a test on the forms' thread, pumping its messages until the test is done, so awaits in
    /// the forms and in the test resume there.
    /// </summary>
    public static void Run(Func<Task> test)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try
            {
                var task = test();
                Wait(() => task.IsCompleted);
                task.GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                error = exception;
            }
            finally
            {
                done.Set();
            }
        });
        done.Wait();
        if (error is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
    }

    private static Timer? _script;

    /// <summary>Runs each step on the next modal window that opens, in order; a new script replaces the last.</summary>
    public static void OnDialogs(params Action<Form>[] steps)
    {
        var queue = new Queue<Action<Form>>(steps);
        Form? last = null;
        _script?.Dispose();
        var timer = _script = new Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
            if (top is null || ReferenceEquals(top, last)) return;
            last = top;
            var step = queue.Dequeue();
            if (queue.Count == 0) timer.Dispose();
            step(top);
        };
        timer.Start();
    }

    public static void Wait(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException("The form did not get there.");
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    public static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? [t] : Array.Empty<T>()).Concat(All<T>(c)));

    public static Button Button(Control root, string text) => All<Button>(root).First(b => b.Text == text);

    public static void Click(Control root, string text) => Button(root, text).PerformClick();
}
