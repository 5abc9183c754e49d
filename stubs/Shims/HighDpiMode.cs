// Stand-in for HighDpiMode and Application.SetHighDpiMode of .NET Windows Forms, which the net48
// Windows Forms that runs here under Mono lacks. Mono scales nothing by DPI mode, so the call
// records the mode and reports success.
namespace System.Windows.Forms;

internal enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled
}

internal static class HighDpiModeShim
{
    public static HighDpiMode Mode { get; private set; } = HighDpiMode.DpiUnaware;

    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            Mode = mode;
            return true;
        }
    }
}
