/*
 * Builds every control at a fixed position in the constructor and hands each button's work to
 * ProjectConversion, ConversionRunner or Migrations. Those classes reach back through
 * AppShell.MainWindow. They read paths and code through the properties here and write results,
 * status and button states through them. Command-line arguments run only once the window has been
 * shown.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace CSharptoCPlus
{
	/// <summary>
	/// The main window: a C# project, source folder or project group converted into a target
	/// folder, and pasted code or a sample converted into the converted-code box. It sits in a
	/// namespace because ProjectConversion's "MainWindow" (through "using static AppShell") must
	/// find AppShell.MainWindow, not this type.
	/// </summary>
	internal sealed class MainWindow : Form
	{
		private readonly TextBox projectBox = new TextBox();
		private readonly TextBox folderBox = new TextBox();
		private readonly TextBox targetBox = new TextBox();
		private readonly TextBox groupBox = new TextBox();
		/// <summary>
		/// AcceptsReturn and AcceptsTab let Enter and Tab type into the code instead of moving
		/// focus.
		/// </summary>
		private readonly TextBox sourceBox = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, AcceptsReturn = true, AcceptsTab = true, Font = new Font(FontFamily.GenericMonospace, 9) };
		private readonly TextBox convertedBox = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, ReadOnly = true, Font = new Font(FontFamily.GenericMonospace, 9) };
		private readonly Button projectButton = new Button { Text = "Convert Project" };
		private readonly Button folderButton = new Button { Text = "Convert Folder" };
		private readonly Button codeButton = new Button { Text = "Convert Code" };
		private readonly ListBox samplesList = new ListBox();
		private readonly ListBox resultsList = new ListBox();
		private readonly Label statusLabel = new Label { Dock = DockStyle.Bottom, Height = 22 };
		private bool hasResults;

		public MainWindow(string[] args)
		{
			// Set before anything else, so handlers and command-line runs that go through
			// AppShell.MainWindow find this instance.
			AppShell.MainWindow = this;
			Text = App.ProductName + " - C# to C++";
			ClientSize = new Size(900, 660);
			var browseButton = new Button { Text = "Browse…" };
			var groupButton = new Button { Text = "Convert Project Group" };

			// Rows sit 32 pixels apart; text boxes span x 110 to 580, and action buttons start at
			// x 690.
			AddLabeled("C# project:", projectBox, 10);
			Add(browseButton, 590, 10, 90);
			Add(projectButton, 690, 10, 200);
			AddLabeled("Source folder:", folderBox, 42);
			Add(folderButton, 690, 42, 200);
			AddLabeled("Target folder:", targetBox, 74);
			AddLabeled("Project group:", groupBox, 106);
			Add(groupButton, 690, 106, 200);
			Add(new Label { Text = "Samples" }, 10, 142, 150);
			Add(new Label { Text = "C# code" }, 170, 142, 350);
			Add(new Label { Text = "C++ code" }, 530, 142, 360);
			Add(samplesList, 10, 162, 150, 300);
			Add(sourceBox, 170, 162, 350, 300);
			Add(convertedBox, 530, 162, 360, 300);
			Add(codeButton, 170, 470, 150);
			Add(new Label { Text = "Converted files" }, 10, 500, 300);
			Add(resultsList, 10, 525, 880, 105);
			Controls.Add(statusLabel);

			samplesList.Items.AddRange(Samples.All);
			browseButton.Click += (s, e) =>
			{
				// An empty path from the browser leaves the current project path unchanged.
				string path = ProjectConversion.BrowseForProject(SourceProjectPath);
				if (path.Length > 0)
					SourceProjectPath = path;
			};
			projectButton.Click += (s, e) => ProjectConversion.ConvertProject(SourceProjectPath, TargetPath, false);
			folderButton.Click += (s, e) => ProjectConversion.ConvertFolder(SourceFolderPath, TargetPath, false);
			groupButton.Click += (s, e) =>
			{
				string group = groupBox.Text.Trim();
				// The trimmed group name must exist before any conversion starts; otherwise only a
				// warning is shown.
				if (Migrations.ProjectGroupExists(group))
					ProjectConversion.ConvertProjectGroup(group);
				else
					Messages.ShowWarning("The project group specified does not exist.");
			};
			codeButton.Click += (s, e) => ConversionRunner.ConvertCode(SourceCode, "", "", true);
			samplesList.SelectedIndexChanged += (s, e) =>
			{
				// A cleared selection gives null, which the pattern skips.
				if (samplesList.SelectedItem is Sample sample)
					ConversionRunner.ConvertSample(true, sample);
			};
			if (args.Length > 0)
				Shown += (s, e) => ProjectConversion.RunCommandLine(args, false);
		}

		/// <summary>
		/// The default height of 24 fits a single-line control; lists and code boxes pass their own
		/// height.
		/// </summary>
		private void Add(Control control, int x, int y, int width, int height = 24)
		{
			control.Bounds = new Rectangle(x, y, width, height);
			Controls.Add(control);
		}

		private void AddLabeled(string label, TextBox box, int y)
		{
			Add(new Label { Text = label, TextAlign = ContentAlignment.MiddleLeft }, 10, y, 100);
			Add(box, 110, y, 470);
		}

		// Text boxes show line breaks only as "\r\n".
		private static string BoxText(string text)
		{
			// For example "a\nb\r\nc" becomes "a\r\nb\r\nc". Turning CRLF into LF first keeps the
			// second step from producing "\r\r\n".
			return text.Replace("\r\n", "\n").Replace("\n", "\r\n");
		}

		public string SourceProjectPath
		{
			// Paths are trimmed on read, so spaces typed around them in the box never reach the
			// conversion.
			get { return projectBox.Text.Trim(); }
			set { projectBox.Text = value; }
		}

		public string SourceFolderPath
		{
			get { return folderBox.Text.Trim(); }
			set { folderBox.Text = value; }
		}

		public string TargetPath
		{
			get { return targetBox.Text.Trim(); }
			set { targetBox.Text = value; }
		}

		public string SourceCode
		{
			// Returned untrimmed, unlike the paths, so the code's own whitespace is kept.
			get { return sourceBox.Text; }
			set { sourceBox.Text = BoxText(value); }
		}

		public string ConvertedCode
		{
			get { return convertedBox.Text; }
			set { convertedBox.Text = BoxText(value); }
		}

		public string StatusText
		{
			// Write-only; nothing reads the status back.
			set { statusLabel.Text = value; }
		}

		public bool ProjectConversionEnabled
		{
			get { return projectButton.Enabled; }
			set { projectButton.Enabled = value; }
		}

		public bool FolderConversionEnabled
		{
			get { return folderButton.Enabled; }
			set { folderButton.Enabled = value; }
		}

		public bool CodeConversionEnabled
		{
			get { return codeButton.Enabled; }
			set { codeButton.Enabled = value; }
		}

		/// <summary>
		/// Whether the last project or folder conversion wrote files; clearing it clears the list
		/// of converted files.
		/// </summary>
		public bool HasResults
		{
			get { return hasResults; }
			set
			{
				// Setting it to true leaves the list as it is; ShowResults fills it.
				hasResults = value;
				if (!value)
					resultsList.Items.Clear();
			}
		}

		/// <summary>
		/// Lists the .h and .cpp files under the last run's target folder.
		/// </summary>
		public void ShowResults()
		{
			resultsList.Items.Clear();
			// Searches every subfolder. Directory.GetFiles throws if RecentPaths.TargetPath does
			// not name an existing folder, so a run must have created it first.
			foreach (string file in Directory.GetFiles(RecentPaths.TargetPath, "*", SearchOption.AllDirectories))
			{
				// The suffix test is case-sensitive, so .H or .CPP files are not listed. Entries
				// are paths relative to the target folder.
				if (file.EndsWith(".h") || file.EndsWith(".cpp"))
					resultsList.Items.Add(FileSystem.GetRelativePath(RecentPaths.TargetPath, file));
			}
		}

		public void ShowConvertedCode(string code)
		{
			ConvertedCode = code;
		}

		public void ShowRecursionLimitWarning()
		{
			Messages.ShowWarning("The code is nested too deeply to be converted.");
		}

		public void FocusSourceProject()
		{
			projectBox.Focus();
		}

		public void FocusSourceFolder()
		{
			folderBox.Focus();
		}

		public void FocusTarget()
		{
			targetBox.Focus();
		}

		public void FocusSourceCode()
		{
			sourceBox.Focus();
		}
	}
}
