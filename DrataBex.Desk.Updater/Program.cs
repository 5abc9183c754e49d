/*
 * Entry point that configures Windows Forms, parses the arguments into an UpdateCommand and runs
 * the update, returning 0 on success.
 */
namespace DrataBex.Desk.Updater;

internal static class Program
{
	[STAThread]
	private static int Main(string[] args)
	{
		ApplicationConfiguration.Initialize();
		// Any exception, parse errors and the exit timeout included, shows an error box and
		// returns 1.
		try
		{
			UpdateCommand command = UpdateCommand.Parse(args);
			DesktopUpdater.Execute(command);
			return 0;
		}
		catch (Exception exception)
		{
			MessageBox.Show(
				$"DrataBex Desk could not be updated. The existing installation was left in place or restored.\r\n\r\n{exception.Message}",
				"DrataBex Desk Updater",
				MessageBoxButtons.OK,
				MessageBoxIcon.Error);
			return 1;
		}
	}
}
