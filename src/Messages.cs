using System.Windows.Forms;

/// <summary>
/// Message boxes over the main window.
/// </summary>
internal static class Messages
{
	public static void ShowWarning(string message)
	{
		ShowWarning(AppShell.MainWindow, message);
	}

	public static void ShowWarning(IWin32Window owner, string message)
	{
		MessageBox.Show(owner, message, App.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
	}

	public static void ShowInfo(string message)
	{
		MessageBox.Show(AppShell.MainWindow, message, App.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
	}
}
