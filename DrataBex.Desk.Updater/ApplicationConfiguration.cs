/*
 * Applies Windows Forms visual styles, text rendering and system-aware DPI settings before any
 * window appears.
 */
namespace DrataBex.Desk.Updater;

internal static class ApplicationConfiguration
{
	public static void Initialize()
	{
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		Application.SetHighDpiMode(HighDpiMode.SystemAware);
	}
}
