using System.Runtime.InteropServices;

/// <summary>
/// Under Xvfb a new X connection is now and then refused, and Windows Forms under Mono opens its
/// one connection per process without retrying: a refusal there leaves the whole test run without
/// forms. Open retries its own connection until the display answers and keeps it open for the
/// process, so Windows Forms connects to a display that has just answered.
/// </summary>
internal static class XDisplay
{
    private static IntPtr _held;

    public static void Open()
    {
        for (var attempt = 0; _held == IntPtr.Zero && attempt < 100; attempt++)
        {
            _held = XOpenDisplay(IntPtr.Zero);
            if (_held == IntPtr.Zero) Thread.Sleep(20);
        }
    }

    [DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(IntPtr name);
}
