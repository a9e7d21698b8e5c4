/*
 * Drives conversions from the UI and command line: a single project file, a source folder, a named
 * group of projects, or a single code file. Each entry point returns at once if IsBusy, validates
 * the paths and warns (moving focus to the bad field), then clears status totals and
 * post-processor state before handing the file list to a ConversionsTasker run by TaskRunner. The
 * project path reads the project data, resolves references and waits for type information through
 * ResolveReferences, and checks linked-file depth before converting. After a run, App.Canceled is
 * checked, edition notices are shown, and a report, a completion signal and the results view
 * follow when files were saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using static AppShell;
using static Messages;

internal static class ProjectConversion
{
	/// <summary>
	/// Returns the chosen path, or "" when the conversion mode has no project filter and no dialog
	/// is shown.
	/// </summary>
	public static string BrowseForProject(string currentPath)
	{
		string InitialDirectory;
		string FileName;
		if (currentPath.Length > 0 && File.Exists(currentPath))
		{
			FileName = currentPath;
			InitialDirectory = "";
		}
		else
		{
			FileName = "";
			if (currentPath.Length > 0 && Directory.Exists(currentPath))
				InitialDirectory = currentPath;
			else if (RecentPaths.ProjectFolder.Length > 0 && Directory.Exists(RecentPaths.ProjectFolder))
				InitialDirectory = RecentPaths.ProjectFolder;
			else if (RecentPaths.SourceFolder.Length > 0 && Directory.Exists(RecentPaths.SourceFolder))
				InitialDirectory = RecentPaths.SourceFolder;
			else
				InitialDirectory = "";
		}

		string Title;
		string Filter;
		// Filters use the WinForms "description|patterns" form; "*.vb*proj" also matches
		// ".vbproj".
		if (App.IsVbToCSharp)
		{
			Filter = "VB Project or Solution Files (*.vbproj;*.sln)|*.vb*proj;*.sln";
			Title = "Select the VB Project or Solution File";
		}
		else if (App.IsCSharpToVb)
		{
			Filter = "C# Project or Solution Files (*.csproj;*.sln)|*.cs*proj;*.sln";
			Title = "Select the C# Project or Solution File";
		}
		else if (App.IsCSharpToCpp || App.IsCSharpToJava || App.IsCSharpToPython)
		{
			Filter = "C# Project Files (*.csproj)|*.cs*proj";
			Title = "Select the C# Project File";
		}
		else
			return "";

		return BrowseForFile(Title, Filter, App.ProjectFileExtension, InitialDirectory, FileName, MainWindow);
	}

	/// <summary>
	/// Returns false when busy, when a path is invalid, for a legacy project, when the run stopped
	/// early, or on cancel; otherwise true, even if no file was saved.
	/// </summary>
	public static bool ConvertProject(string projectPath, string targetPath, bool isBatch)
	{
		if (IsBusy)
			return false;

		if (projectPath.Length == 0)
		{
			ShowWarning("Select a " + App.ProductNameForProject + " project to convert.");
			MainWindow.FocusSourceProject();
			return false;
		}

		if (!File.Exists(projectPath))
		{
			ShowWarning("The " + App.ProductNameForProject + " project specified does not exist.");
			MainWindow.FocusSourceProject();
			return false;
		}

		var projectFile = new FileInfo(projectPath);
		var projectFolder = projectFile.DirectoryName;

		if (!FileSystem.ValidateTargetPath(targetPath, projectFolder, out string ErrorMessage))
		{
			ShowWarning(ErrorMessage);
			MainWindow.FocusTarget();
			return false;
		}

		// Re-enabled in the finally block, so every early return below restores the command.
		MainWindow.ProjectConversionEnabled = false;
		try
		{
			MainWindow.HasResults = false;

			// Start tick passed to ReportConversion to time the whole run.
			int HiResTimingStart = Environment.TickCount;
			StatusBarWin.ClearErrorAndWarningTotals();

			RunProjectConversion(projectFolder, projectPath, targetPath, out var ConversionResult, isBatch, out var isLegacyProject);
			if (isLegacyProject)
			{
				ShowWarning(LegacyProjectMessage);
				return false;
			}

			// A negative count means RunProjectConversion stopped early; it has already warned or
			// the user cancelled.
			if (ConversionResult < 0)
				return false;

			if (App.Canceled)
			{
				ShowInfo("The project conversion was cancelled.");
				return false;
			}

			if (App.IsFreeEdition && EditionLimits.TryGetNotice(out string notice))
				ShowWarning(notice);

			if (!isBatch)
				ReportConversion(HiResTimingStart, ConversionResult);

			// Results and the completion signal need at least one saved file.
			if (ConversionResult > 0)
			{
				if (Session.NotifyWhenDone)
					SignalCompletion();

				MainWindow.HasResults = true;

				if (!isBatch)
					MainWindow.ShowResults();
			}

			return true;
		}
		finally
		{
			MainWindow.ProjectConversionEnabled = true;
		}
	}

	/// <summary>
	/// Runs one project conversion and reports counts through out parameters. It returns early with
	/// convertedCount left at -1 when the project is legacy, reference resolution is cancelled or
	/// the linked-file depth check fails, so the caller must check isLegacyProject, the count and
	/// App.Canceled itself.
	/// </summary>
	private static void RunProjectConversion(string projectFolder, string projectPath, string targetPath, out int convertedCount, bool isBatch, out bool isLegacyProject)
	{
		// Stays -1 on every early return before the checks pass; set to 0 once they do.
		convertedCount = -1;

		RecentPaths.TargetPath = targetPath;
		RecentPaths.ProjectFolder = projectFolder;

		StatusBarWin.ClearErrorAndWarningTotals();

		CodePostProcessor.Reset();

		ProjectFile.Instance.ResetConversionData();

		var codeFiles = new List<string>();
		var relativePaths = new List<string>();
		var thirdList = new List<string>();
		var fourthList = new List<string>();
		var fifthList = new List<string>();
		var sixthList = new List<string>();

		ProjectFile.Instance.GetDataFromProjectFile(projectFolder, projectPath, out var sharedAssemblyInfo, out var referenceInfo, out var encoding, codeFiles, relativePaths, thirdList, fourthList, fifthList, sixthList, out isLegacyProject);
		if (isLegacyProject)
			return;

		// For "App.csproj" this gives "App.csproj.user", read only if it exists.
		var userFilePath = projectPath + ".user";
		ResolveReferences(projectFolder, referenceInfo, userFilePath, isBatch, projectPath, out bool cancelled);
		if (cancelled)
			return;

		if (!CheckLinkedFileDepth(targetPath, codeFiles, projectFolder, relativePaths))
			return;
		convertedCount = 0;

		try
		{
			BeginWait();

			if (ProjectFile.Instance.HasSharedFiles)
				SharedFiles.SetStartingSharedFilesNumber(sharedAssemblyInfo);

			// Totals are snapshotted before and after, and their differences are logged as this
			// project's counts.
			StatusBarWin.RecordErrorTotals(out int filesBefore, out int linesBefore, out int issuesBefore);

			if (codeFiles.Count > 0)
			{
				var task = new ConversionsTasker(codeFiles, projectFolder, targetPath, relativePaths, !ConversionFlags.SkipCodeFormatting, false);
				TaskRunner.Run(task);
				convertedCount = task.TargetFilesSavedCount;
				// Returning here skips the file copy and the log, but the finally block still
				// clears the project data and ends the wait.
				if (App.Canceled)
					return;
			}
			else
				ShowWarning("No " + App.ProductFileExtension + " code files were found for the project (" + Path.GetFileName(projectPath) + ").");

			if (Options.General.CopyOtherFiles)
				FileSystem.CopyNonCodeFiles(projectFolder, targetPath, codeFiles);

			StatusBarWin.RecordErrorTotals(out int filesAfter, out int linesAfter, out int issuesAfter);
			Logger.LogConversionOutcomes(projectPath, targetPath, filesAfter - filesBefore, linesAfter - linesBefore, issuesAfter - issuesBefore);
		}
		finally
		{
			ProjectFile.Instance.ClearConversionData();

			EndWait();
		}
	}

	/// <summary>
	/// Unlike ConvertProject, returns true only when at least one file was saved; isSilent also
	/// suppresses the report and the results view.
	/// </summary>
	public static bool ConvertFolder(string sourceFolder, string targetPath, bool isBatch, bool isSilent = false)
	{
		if (IsBusy)
			return false;

		if (sourceFolder.Length == 0)
		{
			ShowWarning("Select a folder for the " + App.ProductNameForProject + " source files.");
			MainWindow.FocusSourceFolder();
			return false;
		}

		if (!Directory.Exists(sourceFolder))
		{
			ShowWarning("The " + App.ProductNameForProject + " source folder specified was not found.");
			MainWindow.FocusSourceFolder();
			return false;
		}

		if (!FileSystem.ValidateTargetPath(targetPath, sourceFolder, out string targetError))
		{
			ShowWarning(targetError);
			MainWindow.FocusTarget();
			return false;
		}

		try
		{
			MainWindow.FolderConversionEnabled = false;
			BeginWait();

			MainWindow.HasResults = false;

			int HiResTimingStart = Environment.TickCount;
			StatusBarWin.ClearErrorAndWarningTotals();

			CodePostProcessor.Reset();

			RecentPaths.TargetPath = targetPath;
			RecentPaths.SourceFolder = sourceFolder;

			var codeFiles = new List<string>();
			// The pattern is "*" plus the product extension, for example "*.cs".
			FileSystem.GetFilesFromProjectSourceFilesFolder(sourceFolder, "*" + App.ProductFileExtension, codeFiles);

			var count = codeFiles.Count;
			if (count == 0)
			{
				ShowWarning("No " + App.ProductNameForProject + " source files were found in the folder specified.");
				MainWindow.FocusSourceFolder();
				return false;
			}

			// Framework assemblies load first, then the waits and the project types loading on the
			// collected files, the same order ResolveReferences uses for projects.
			SymbolTables.Instance.FrameworkTypesLoader.LoadFrameworkAssemblies(out string prepareError);
			if (prepareError.Length > 0)
				ShowWarning(prepareError);
			ExtractProjectTypeInfo();
			SymbolTables.Instance.ProjectTypesLoader.StartLoading(codeFiles);
			ExtractFrameworkTypeInfo();

			var folders = new List<string>();

			// Collects target folders that are used later to remove empty ones after conversion.
			FileSystem.GetIncludedFilesRelativePaths(sourceFolder, targetPath, sourceFolder, targetPath, folders);

			var relativePaths = new List<string>();
			// One null per code file keeps the list index-aligned with codeFiles; folder files
			// carry no linked relative path.
			for (var i = 1; i <= count; i++)
				relativePaths.Add(null);

			var task = new ConversionsTasker(codeFiles, sourceFolder, targetPath, relativePaths, !ConversionFlags.SkipCodeFormatting, true);
			TaskRunner.Run(task);
			var convertedCount = task.TargetFilesSavedCount;
			if (App.Canceled)
			{
				ShowInfo("The folder conversion was cancelled.");
				return false;
			}

			if (App.IsFreeEdition && EditionLimits.TryGetNotice(out string notice))
				ShowWarning(notice);

			// Totals were cleared at the start of this run, so they are logged directly rather
			// than as differences.
			StatusBarWin.RecordErrorTotals(out int files, out int lines, out int issues);
			Logger.LogConversionOutcomes(sourceFolder, targetPath, files, lines, issues);

			if (Options.General.CopyOtherFiles)
				FileSystem.CopyNonCodeFiles(sourceFolder, targetPath, codeFiles);

			FileSystem.RemoveEmptyUnlinkedUserInFolders(targetPath, folders);

			if (!isSilent && !isBatch)
				ReportConversion(HiResTimingStart, convertedCount);

			if (convertedCount > 0)
			{
				if (Session.NotifyWhenDone)
					SignalCompletion();

				if (!isSilent)
				{
					if (!isBatch)
						MainWindow.ShowResults();
					MainWindow.HasResults = true;
				}
			}

			return convertedCount > 0;
		}
		finally
		{
			EndWait();
			MainWindow.FolderConversionEnabled = true;
		}
	}

	/// <summary>
	/// Shows a modal dialog that runs the framework-types wait, but only when the framework loader
	/// loads asynchronously; otherwise it returns at once.
	/// </summary>
	public static void ExtractProjectTypeInfo()
	{
		if (SymbolTables.Instance.FrameworkTypesLoader.LoadsAsynchronously)
		{
			var title = "Extracting .NET Type Information...";
			var message = "Please wait for the extraction of .NET type information";

			using (var dialog = new ProgressDialog(title, message, ConsoleStarter.WaitForFrameworkTypesLoading))
			{
				dialog.ShowDialog(MainWindow);
			}
		}
	}

	/// <summary>
	/// Always shows a modal dialog running the project-types wait, so callers start
	/// ProjectTypesLoader before calling it.
	/// </summary>
	public static void ExtractFrameworkTypeInfo()
	{
		var title = "Extracting .NET Type Information...";
		var message = "Please wait for the extraction of .NET type information";

		using (var dialog = new ProgressDialog(title, message, ConsoleStarter.WaitForProjectTypesLoading))
		{
			dialog.ShowDialog(MainWindow);
		}
	}

	/// <summary>
	/// A null project list returns silently, and an empty one only warns.
	/// </summary>
	public static void ConvertProjectGroup(string groupName)
	{
		var projects = Migrations.GetProjectPaths(groupName);
		if (projects == null)
			return;

		var projectCount = projects.Count;
		if (projectCount == 0)
		{
			ShowWarning("The project group " + groupName + " has no projects.");
			return;
		}

		// Each project runs in batch mode with the UI fields set first; a failed project does not
		// stop the loop, only cancellation does.
		for (var index = 0; index < projectCount; index++)
		{
			var projectPath = projects[index].ProjectFilePath;
			var targetPath = projects[index].TargetPath;

			MainWindow.SourceProjectPath = projectPath;
			MainWindow.TargetPath = targetPath;

			ConvertProject(projectPath, targetPath, true);
			if (App.Canceled)
			{
				ShowInfo("The group conversion was cancelled.");
				return;
			}

			if (App.IsFreeEdition && EditionLimits.TryGetNotice(out string notice))
				ShowWarning(notice);
		}

		// The signal and the completion message follow even if some projects failed.
		if (Session.NotifyWhenDone)
			SignalCompletion();

		ShowInfo("The conversion of the project group " + groupName + " is complete.");
	}

	/// <summary>
	/// Returns false with a warning at the first linked file that cannot be placed; relativePaths
	/// must be index-aligned with codeFiles.
	/// </summary>
	public static bool CheckLinkedFileDepth(string targetPath, List<string> codeFiles, string sourceFolder, List<string> relativePaths)
	{
		int targetDepth;
		// Depth is the separator count: "C:\Out\App" splits into three parts, giving depth 2. If
		// the path contains any '/', only '/' is counted.
		if (targetPath.IndexOf('/') > -1)
			targetDepth = targetPath.Split('/').Length - 1;
		else
			targetDepth = targetPath.Split('\\').Length - 1;

		for (var index = 0; index < codeFiles.Count; index++)
		{
			// For "..\..\Shared\A.cs" the count is 2, which fits a target of depth 2 but not depth
			// 1.
			var parentSteps = TextUtil.CountOf(relativePaths[index], "..");

			if (parentSteps > 0)
			{
				if (parentSteps > targetDepth)
				{
					ShowWarning("The target path must be deep enough to contain the relative paths of the converted files (original file: " + codeFiles[index] + ").");
					return false;
				}

				// Checked only when some file has parent steps; a linked project must not share
				// any path with its target.
				var sharesPath = FileSystem.AreOnCommonPath(sourceFolder, targetPath);
				if (sharesPath)
				{
					ShowWarning("The target folder cannot have any path in common with the source project folder when the source project has linked files.");
					return false;
				}
			}
		}

		return true;
	}

	public static string LegacyProjectMessage => "Legacy pre-MSBuild projects are not converted by " + App.ProductName + ". Upgrade this project before converting.";

	/// <summary>
	/// cancelled is true only when the user declines to continue from the failures dialog.
	/// </summary>
	public static void ResolveReferences(string projectFolder, string referenceInfo, string userFilePath, bool isBatch, string projectPath, out bool cancelled)
	{
		cancelled = false;
		var userFileExists = File.Exists(userFilePath);

		var failures = new List<UnresolvedAssembly>();
		var userReferencePaths = new List<string>();
		if (userFileExists)
		{
			ProjectFile.Instance.LoadReferencePathsFromUserFile(userFilePath, userReferencePaths);
		}

		try
		{
			// Cleared first so assemblies from a previously converted project do not carry over.
			ProjectFile.Instance.ReferencedAssemblies.Clear();
			AssemblyResolver.ResolveProjectReferences(projectFolder, referenceInfo, failures, userReferencePaths, out string ErrorMessage);

			if (ErrorMessage.Length > 0)
				ShowWarning(ErrorMessage);
			// System.Core is always added unless the project opts out of the standard library.
			if (!ProjectFile.Instance.NoStandardLibrary && !ProjectFile.Instance.ReferencedAssemblies.Contains("System.Core"))
				ProjectFile.Instance.ReferencedAssemblies.Add("System.Core");

			// The dialog appears only for interactive runs with failures when hiding is off, and
			// only if it reports something to show.
			if (failures.Count > 0 && !isBatch && !Options.Warnings.HideResolutionFailures)
			{
				var projectFileName = Path.GetFileName(projectPath);
				using (var dialog = new ResolutionFailuresDialog(projectFolder, projectFileName, failures, out bool nothingToShow))
				{
					if (!nothingToShow)
					{
						dialog.ShowDialog(MainWindow);
						cancelled = !dialog.ContinueConversion;
						// This return still runs the finally block, which skips loading because
						// cancelled is set.
						if (cancelled)
							return;
					}
				}
			}

			if (ProjectFile.Instance.HasSharedFiles)
			{
				ProjectFile.Instance.LoadAssemblyGroup("Default Shared Assemblies", out string loadError);
				if (loadError.Length > 0)
					ShowWarning(loadError);
			}
		}
		finally
		{
			// Runs even if resolution throws: loads the project assemblies, then waits for both
			// type sets while the project types load.
			if (!cancelled)
			{
				SymbolTables.Instance.FrameworkTypesLoader.LoadProjectAssemblies(out var ErrorMessage);
				if (ErrorMessage.Length > 0)
					ShowWarning(ErrorMessage);
				ExtractProjectTypeInfo();

				SymbolTables.Instance.ProjectTypesLoader.StartLoading();
				ExtractFrameworkTypeInfo();
			}
		}
	}

	private static void WriteResolutionFailures(List<UnresolvedAssembly> failures)
	{
		try
		{
			// Any exception replaces the rest of the output with one generic line, so later
			// failures are not written.
			foreach (var failure in failures)
				failure.DisplayToConsole();
		}
		catch
		{
			Console.WriteLine("Error displaying assembly resolution failure messages to console.");
		}
	}

	public static void RunCommandLine(string[] args, bool hasExtraArgument)
	{
		int argumentCount;
		// With the extra argument set, the last element is not counted.
		if (hasExtraArgument)
			argumentCount = args.Length - 1;
		else
			argumentCount = args.Length;

		// Two arguments mean source and target. The first is tried as a project file by extension,
		// then as an existing folder, then as an existing file with the product extension.
		if (argumentCount == 2)
		{
			if (TextUtil.MatchesEndingAt(args[0], args[0].Length - 1, App.ProjectFileExtension, true, false))
			{
				var projectPath = Path.GetFullPath(args[0].Trim());
				var targetPath = Path.GetFullPath(args[1].Trim());

				MainWindow.SourceProjectPath = projectPath;
				MainWindow.TargetPath = targetPath;

				ConvertProject(projectPath, targetPath, false);
				return;
			}

			if (Directory.Exists(args[0].Trim()))
			{
				var sourceFolder = Path.GetFullPath(args[0].Trim());
				var targetFolder = Path.GetFullPath(args[1].Trim());

				MainWindow.SourceFolderPath = sourceFolder;
				MainWindow.TargetPath = targetFolder;

				ConvertFolder(sourceFolder, targetFolder, false);
				return;
			}

			if (File.Exists(args[0].Trim()))
			{
				var filePath = Path.GetFullPath(args[0].Trim());
				if (TextUtil.MatchesEndingAt(filePath, filePath.Length - 1, App.ProductFileExtension, false, false))
				{
					var sourcePath = Path.GetFullPath(args[0].Trim());
					var outputPath = Path.GetFullPath(args[1].Trim());

					RecentPaths.FileFolder = Path.GetDirectoryName(sourcePath);

					FileSystem.ReadFileText(sourcePath, out string sourceCode);

					MainWindow.SourceCode = sourceCode;
					// The conversion result is read from MainWindow.ConvertedCode; whitespace
					// alone counts as no result.
					ConversionRunner.ConvertCode(MainWindow.SourceCode, Path.GetFileName(sourcePath), Path.GetDirectoryName(sourcePath), false);
					if (MainWindow.ConvertedCode.Trim().Length == 0)
					{
						Console.WriteLine("There are no conversion results to save at this time.");
						return;
					}

					string convertedCode, headerCode;
					// Without formatting the raw output is saved with no header; otherwise a
					// FileConversionTask finishes synchronously in single-file mode.
					if (ConversionFlags.SkipCodeFormatting)
					{
						convertedCode = MainWindow.ConvertedCode;
						headerCode = "";
					}
					else
					{
						ConversionState.SingleFileMode = true;
						var baseName = FileSystem.GetRelativeTargetPath(outputPath);
						var task = new FileConversionTask(MainWindow.SourceCode, false, baseName, "", true);
						task.FinishConversionSynchronously();
						convertedCode = task.ConvertedCode;
						headerCode = task.HeaderResult;
					}
					// Reset on both branches, after the task has finished.
					ConversionState.SingleFileMode = false;

					SnippetConverter.SaveResult(outputPath, convertedCode, headerCode, !ConversionFlags.SkipCodeFormatting);
					Console.WriteLine(StatusBarWin.FilesConvertedMessage);
					return;
				}
			}
			else
			{
				Console.WriteLine("The first argument should be a project, folder, or file.");
				return;
			}
		}
		else if (argumentCount == 1)
		{
			// One argument ending in the project extension only fills the UI path and converts
			// nothing; any other value is taken as a group name.
			var argument = args[0].Trim();

			if (TextUtil.EndsWithText(argument, App.ProjectFileExtension))
			{
				MainWindow.SourceProjectPath = Path.GetFullPath(argument);
				return;
			}

			var groupName = argument;
			if (Migrations.ProjectGroupExists(groupName))
				ConvertProjectGroup(groupName);
			else
				ShowWarning("The project group specified does not exist.");
		}
		else
			Console.WriteLine("Expected 1, 2, or 3 arguments.");
	}
}
