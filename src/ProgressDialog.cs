using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// A modal box that runs a loading action in the background and closes itself when it is done.
/// </summary>
internal sealed class ProgressDialog : Form
{
	public ProgressDialog(string title, string message, Action load)
	{
		Text = title;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		StartPosition = FormStartPosition.CenterParent;
		ControlBox = false;
		ClientSize = new Size(420, 80);
		Controls.Add(new Label { Text = message, Bounds = new Rectangle(12, 12, 396, 20) });
		Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Bounds = new Rectangle(12, 40, 396, 20) });
		var timer = new Timer { Interval = 50 };
		Shown += (sender, e) =>
		{
			Task task = Task.Run(load);
			timer.Tick += (s, a) =>
			{
				if (task.IsCompleted)
				{
					timer.Dispose();
					Close();
				}
			};
			timer.Start();
		};
	}
}
