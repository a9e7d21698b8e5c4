using System;
using System.Media;
using System.Windows.Forms;

/// <summary>
/// The window side's shared state and services: the main window, the busy flag, the file dialog,
/// the wait cursor and the report shown after a conversion.
/// </summary>
internal static class AppShell
{
	public static CSharptoCPlus.MainWindow MainWindow { get; set; }

	/// <summary>
	/// True while a conversion runs; the window's events are still pumped meanwhile.
	/// </summary>
	public static bool IsBusy { get; set; }

	/// <summary>
	/// Returns the chosen file, or "" when the dialog is cancelled.
	/// </summary>
	public static string BrowseForFile(string title, string filter, string defaultExtension, string initialDirectory, string fileName, IWin32Window owner)
	{
		using (var dialog = new OpenFileDialog { Title = title, Filter = filter, DefaultExt = defaultExtension.TrimStart('.'), InitialDirectory = initialDirectory, FileName = fileName })
		{
			return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : "";
		}
	}

	public static void BeginWait()
	{
		MainWindow.UseWaitCursor = true;
		Cursor.Current = Cursors.WaitCursor;
	}

	public static void EndWait()
	{
		MainWindow.UseWaitCursor = false;
		Cursor.Current = Cursors.Default;
	}

	/// <summary>
	/// Shows the number of files converted, the time since startTicks (an Environment.TickCount)
	/// and the errors and notes of the run.
	/// </summary>
	public static void ReportConversion(int startTicks, int convertedCount)
	{
		StatusBarWin.RecordErrorTotals(out int errors, out int warnings, out int files);
		double seconds = (Environment.TickCount - startTicks) / 1000.0;
		string report = convertedCount + (convertedCount == 1 ? " file" : " files") + " converted in " + seconds.ToString("0.0") + " seconds (" + errors + " errors, " + warnings + " notes).";
		MainWindow.StatusText = report;
		Messages.ShowInfo(report);
	}

	public static void SignalCompletion()
	{
		SystemSounds.Asterisk.Play();
	}
}
