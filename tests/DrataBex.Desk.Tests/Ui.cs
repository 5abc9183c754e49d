using System.Diagnostics;
using Timer = System.Windows.Forms.Timer;

namespace DrataBex.Desk.Tests;

/// <summary>Drives real forms on this thread's message loop, as a user would.</summary>
internal static class Ui
{
    /// <summary>Installs a Windows Forms context, so awaits in the forms resume on this thread.</summary>
    public static void Start() => SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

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

    public static void Wait(Task task) => Wait(() => task.IsCompleted);

    public static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? [t] : Array.Empty<T>()).Concat(All<T>(c)));

    public static Button Button(Control root, string text) => All<Button>(root).First(b => b.Text == text);

    public static void Click(Control root, string text) => Button(root, text).PerformClick();
}
