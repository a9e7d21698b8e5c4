using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Lists the references of a project that could not be resolved and asks whether to convert
/// anyway; types of those assemblies are then unknown to the conversion.
/// </summary>
internal sealed class ResolutionFailuresDialog : Form
{
	public ResolutionFailuresDialog(string projectFolder, string projectFileName, List<UnresolvedAssembly> failures, out bool nothingToShow)
	{
		nothingToShow = failures.Count == 0;
		Text = "Unresolved References";
		StartPosition = FormStartPosition.CenterParent;
		ClientSize = new Size(560, 300);
		Controls.Add(new Label { Text = "These references of " + projectFileName + " (" + projectFolder + ") could not be resolved. Continue the conversion?", Bounds = new Rectangle(12, 12, 536, 36) });
		var list = new ListBox { Bounds = new Rectangle(12, 52, 536, 196) };
		foreach (UnresolvedAssembly failure in failures)
			list.Items.Add(failure.Name + (failure.HintPath.Length > 0 ? " (hint path: " + failure.HintPath + ")" : ""));
		Controls.Add(list);
		var continueButton = new Button { Text = "Continue", DialogResult = DialogResult.OK, Bounds = new Rectangle(368, 260, 86, 28) };
		var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(462, 260, 86, 28) };
		Controls.Add(continueButton);
		Controls.Add(cancelButton);
		AcceptButton = continueButton;
		CancelButton = cancelButton;
	}

	public bool ContinueConversion => DialogResult == DialogResult.OK;
}
