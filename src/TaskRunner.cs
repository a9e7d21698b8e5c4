using System;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Runs the conversion of a project's or folder's files while the window keeps handling events.
/// </summary>
internal static class TaskRunner
{
	public static void Run(ConversionsTasker tasker)
	{
		AppShell.IsBusy = true;
		try
		{
			bool finished = false;
			tasker.StartConversion(new Progress<string>(message => AppShell.MainWindow.StatusText = message), null, () => finished = true, null);
			while (!Volatile.Read(ref finished))
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
			tasker.FinishConversionSynchronously();
		}
		finally
		{
			AppShell.IsBusy = false;
		}
	}
}
