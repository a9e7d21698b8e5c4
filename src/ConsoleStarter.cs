/*
 * Runs conversions from the command line in four modes: a project file, a source folder, a single
 * source file, or a named project group. The mode is chosen from the argument count and the form
 * of the first argument. Project and folder modes validate the target path, clear the shared error
 * and warning totals, load framework types and then project types into SymbolTables (polling until
 * each finishes), and hand the file list to a ConversionsTasker that is run to completion
 * synchronously. Group mode calls the project path once per project. Cancellation is read from
 * App.Canceled after the long steps, and every result and message goes to the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using CSharptoCPlus;

internal static class ConsoleStarter
{
    #region ProjectSourceFile

    /// <summary>
    /// Returns false with a console message when the project is missing, the target is rejected,
    /// the project is legacy, or the run was cancelled; otherwise it returns true even if no file
    /// was saved. The totals are cleared here, so each call starts its counts from zero, including
    /// each project of a group.
    /// </summary>
    public static bool ConsoleConvertProject(string projectFile, string targetFile, bool logRunTimeData)
    {
        if (!File.Exists(projectFile))
        {
            Console.WriteLine("The " + App.ProductNameForProject + " project specified does not exist.");
            return false;
        }

        var projectFileInfo = new FileInfo(projectFile);
        string sourceFolder = projectFileInfo.DirectoryName;

        string exceptionMessage;
        if (!FileSystem.ValidateTargetPath(targetFile, sourceFolder, out exceptionMessage))
        {
            Console.WriteLine(exceptionMessage);
            return false;
        }

        StatusBarWin.ClearErrorAndWarningTotals();

        int totalFiles;
        bool isLegacyProject;
        // isLegacyProject is set while the project file is read, before references or types are
        // loaded, so a legacy project is reported without converting anything.
        ConvertProject(sourceFolder, projectFile, targetFile, out totalFiles, true, out isLegacyProject);

        if (isLegacyProject)
        {
            Console.WriteLine(LegacyProjectError);
            return false;
        }

        if (App.Canceled)
        {
            Console.WriteLine("The project conversion was cancelled.");
            return false;
        }

        string errorDescriptions;
        if (App.ShouldShowConversionOutcomeDescriptions && ConversionOutcomes.TryGetErrorAndWarningDescriptions(out errorDescriptions))
            Console.WriteLine(errorDescriptions);

        Console.WriteLine(StatusBarWin.FilesConvertedMessage);
        return true;
    }

    /// <summary>
    /// Reads the project's item lists, loads references and types, checks linked files against the
    /// target depth, then converts. LinkedFilesFitTargetFolder reads entry i of
    /// compileItemRelativePaths together with entry i of linkedCompileItemRelativePaths, so both
    /// lists must stay in the same order.
    /// </summary>
    private static void ConvertProject(string sourceFolder, string projectFile, string targetFile, out int filesConverted, bool asynchronous, out bool isLegacyProject)
    {
        filesConverted = 0;

        // These run before the project is read, so a group conversion, which calls this once per
        // project, resets between projects.
        CodePostProcessor.Reset();
        ProjectFile.Instance.ResetConversionData();

        var compileItemRelativePaths = new List<string>();
        var linkedCompileItemRelativePaths = new List<string>();
        var sourceItemRelativePaths = new List<string>();
        var sourceItemExcludeFlags = new List<string>();
        var propertySettings = new List<string>();
        var additionalDirSettings = new List<string>();
        Encoding encoding;

        ProjectFile.Instance.GetDataFromProjectFile(sourceFolder, projectFile,
            out string projectFileText, out string projectDir, out encoding,
            compileItemRelativePaths,
            linkedCompileItemRelativePaths,
            sourceItemRelativePaths,
            sourceItemExcludeFlags,
            propertySettings,
            additionalDirSettings,
            out isLegacyProject);

        if (isLegacyProject)
            return;

        // The per-user settings file is the project path with ".user" appended; a project at X
        // gives X.user, and it is read only if it exists.
        string projectUserFile = projectFile + ".user";
        bool canceled;
        LoadProjectReferences(sourceFolder, projectDir, projectUserFile, asynchronous, projectFile, out canceled);
        if (canceled)
            return;

        // A false result has already printed its reason; returning here skips conversion and
        // leaves filesConverted at 0.
        if (LinkedFilesFitTargetFolder(targetFile, compileItemRelativePaths, sourceFolder, linkedCompileItemRelativePaths) is false)
            return;

        try
        {
            if (ProjectFile.Instance.HasSharedFiles)
                SharedFiles.SetStartingSharedFilesNumber(projectFileText);
            int errorsBeforeConversion, warningsBeforeConversion, completionLogMessagesBeforeConversion;
            // Totals are recorded before conversion and again afterwards, and only the differences
            // are logged, so counts recorded before this point are excluded; for example, 2 errors
            // before and 7 after logs 5.
            StatusBarWin.RecordErrorTotals(out errorsBeforeConversion, out warningsBeforeConversion, out completionLogMessagesBeforeConversion);
            if (compileItemRelativePaths.Count > 0)
            {
                // The linked-paths list fills the per-file slot that folder mode fills with a list
                // of nulls.
                var conversionsTasker = new ConversionsTasker(
                    compileItemRelativePaths, sourceFolder, targetFile, linkedCompileItemRelativePaths,
                    !ConversionFlags.SkipCodeFormatting, false);
                conversionsTasker.StartConversion(new Progress<string>(ConsoleCommon.ConsoleProgressMessage), null, null, null);
                conversionsTasker.FinishConversionSynchronously();
                filesConverted = conversionsTasker.TargetFilesSavedCount;
                // A cancelled run skips the unconverted-file log and the outcome log; the finally
                // block still runs.
                if (App.Canceled)
                {
                    return;
                }
            }
            else
                Console.WriteLine("No " + App.ProductFileExtension + " code files were found for the project (" + Path.GetFileName(projectFile) + ").");

            if (Options.SettingsVar.UnconvertedFilesLoggingOn)
                FileSystem.LogUnconvertedFiles(sourceFolder, targetFile, compileItemRelativePaths);

            StatusBarWin.RecordErrorTotals(out int errorsAfterconversion, out int warningsAfterConversion, out int completionLogMessagesAfterConversion);
            Logger.LogConversionOutcomes(projectFile, targetFile,
                errorsAfterconversion - errorsBeforeConversion, warningsAfterConversion - warningsBeforeConversion, completionLogMessagesAfterConversion - completionLogMessagesBeforeConversion);
        }
        finally
        {
            // Runs on every exit from the try block, including cancellation and exceptions.
            ProjectFile.Instance.ClearConversionData();
        }
    }

    /// <summary>
    /// Rebuilds ProjectFile.Instance.ReferencedAssemblies from the project's references and prints
    /// messages and resolution failures. It then loads framework types and project types, waiting
    /// for each, so the method returns only after type loading is complete. Reference paths from
    /// the .user file, when it exists, are passed to the resolver with the folders.
    /// </summary>
    public static void LoadProjectReferences(
        string sourceFolder,
        string projectDir,
        string projectUserFile,
        bool asynchronous,
        string projectFile,
        out bool canceled)
    {
        canceled = false;
        bool userFileExists = File.Exists(projectUserFile);
        var unresolvedAssemblies = new List<UnresolvedAssembly>();
        var userFileReferencePaths = new List<string>();
        if (userFileExists)
            ProjectFile.Instance.LoadReferencePathsFromUserFile(projectUserFile, userFileReferencePaths);

        try
        {
            // The list is cleared first so references from a previously loaded project are not
            // carried over.
            ProjectFile.Instance.ReferencedAssemblies.Clear();
            string resolutionMessage;
            AssemblyResolver.ResolveProjectReferences(sourceFolder, projectDir, unresolvedAssemblies, userFileReferencePaths, out resolutionMessage);
            if (resolutionMessage.Length > 0)
                Console.WriteLine(resolutionMessage);

            // System.Core is added unless the project opts out of the standard library; the
            // Contains check keeps it from appearing twice.
            if (!ProjectFile.Instance.NoStandardLibrary && !ProjectFile.Instance.ReferencedAssemblies.Contains("System.Core"))
                ProjectFile.Instance.ReferencedAssemblies.Add("System.Core");

            if (unresolvedAssemblies.Count > 0)
                DisplayAssemblyResolutionFailures(unresolvedAssemblies);

            if (ProjectFile.Instance.HasSharedFiles)
            {
                string sharedAssembliesMessage;
                ProjectFile.Instance.LoadAssemblyGroup("Default Shared Assemblies", out sharedAssembliesMessage);
                if (sharedAssembliesMessage.Length > 0)
                    Console.WriteLine(sharedAssembliesMessage);
            }
        }
        finally
        {
            // Type loading sits in finally, so it also runs when resolution or message display
            // throws. Framework types are waited for before project types start loading.
            if (!canceled)
            {
                string loadingMessage;
                SymbolTables.Instance.FrameworkTypesLoader.LoadProjectAssemblies(out loadingMessage);
                if (loadingMessage.Length > 0)
                    Console.WriteLine(loadingMessage);
                WaitForFrameworkTypesLoading();
                SymbolTables.Instance.ProjectTypesLoader.StartLoading();
                WaitForProjectTypesLoading();
            }
        }
    }

    /// <summary>
    /// An exception while printing replaces the rest of the output with one generic line, so
    /// failures after the one that threw are not shown.
    /// </summary>
    private static void DisplayAssemblyResolutionFailures(List<UnresolvedAssembly> unresolvedAssemblies)
    {
        try
        {
            foreach (UnresolvedAssembly unresolvedAssembly in unresolvedAssemblies)
            {
                unresolvedAssembly.DisplayToConsole();
            }
        }
        catch
        {
            Console.WriteLine("Error displaying assembly resolution failure messages to console.");
        }
    }

    #endregion

    #region SourceFolder

    /// <summary>
    /// Converts every file under sourceFolder that matches the product extension. Unlike the
    /// project path, it returns false when no file was saved, and it logs the full totals since the
    /// clear below rather than before-and-after differences.
    /// </summary>
    public static bool ConsoleConvertFolder(string sourceFolder, string targetFolder, bool logRunTimeData, bool silent = false)
    {
        if (!Directory.Exists(sourceFolder))
        {
            Console.WriteLine("The " + App.ProductNameForProject + " source folder specified was not found.");
            return false;
        }

        string exceptionMessage;
        if (!FileSystem.ValidateTargetPath(targetFolder, sourceFolder, out exceptionMessage))
        {
            Console.WriteLine(exceptionMessage);
            return false;
        }

        StatusBarWin.ClearErrorAndWarningTotals();
        CodePostProcessor.Reset();

        var files = new List<string>();
        FileSystem.GetFilesFromProjectSourceFilesFolder(sourceFolder, "*" + App.ProductFileExtension, files);

        if (files.Count == 0)
        {
            Console.WriteLine("No " + App.ProductNameForProject + " source files were found in the folder specified.");
            return false;
        }

        string progressMsg;
        SymbolTables.Instance.FrameworkTypesLoader.LoadFrameworkAssemblies(out progressMsg);
        if (progressMsg.Length > 0)
            Console.WriteLine(progressMsg);
        // Folder mode has no project references, so framework assemblies and then the folder's own
        // types are loaded before conversion.
        WaitForFrameworkTypesLoading();
        SymbolTables.Instance.ProjectTypesLoader.StartLoading(files);
        WaitForProjectTypesLoading();

        var includedFilesRelativePaths = new List<string>();
        // This list is computed before conversion and is used only by the empty-folder cleanup at
        // the end.
        FileSystem.GetIncludedFilesRelativePaths(sourceFolder, targetFolder, sourceFolder, targetFolder, includedFilesRelativePaths);

        var targetFilesRelativePaths = new List<string>();
        // The list is filled with files.Count nulls so it has one slot per source file in step
        // with files; for example, 3 files give [null, null, null].
        targetFilesRelativePaths.AddRange(new string[files.Count]);

        var conversionsTasker = new ConversionsTasker(
            files, sourceFolder, targetFolder, targetFilesRelativePaths, !ConversionFlags.SkipCodeFormatting, true);
        conversionsTasker.StartConversion(new Progress<string>(ConsoleCommon.ConsoleProgressMessage), null, null, null);
        conversionsTasker.FinishConversionSynchronously();

        var filesConverted = conversionsTasker.TargetFilesSavedCount;
        // A cancelled folder run returns before any logging or target-folder cleanup.
        if (App.Canceled)
        {
            Console.WriteLine("The folder conversion was cancelled.");

            return false;
        }

        string errorDescriptions;
        if (App.ShouldShowConversionOutcomeDescriptions && ConversionOutcomes.TryGetErrorAndWarningDescriptions(out errorDescriptions))
            Console.WriteLine(errorDescriptions);

        StatusBarWin.RecordErrorTotals(out int errorsForLogging, out int warningsForLogging, out int completionLogMessagesForLogging);
        Logger.LogConversionOutcomes(sourceFolder, targetFolder,
            errorsForLogging, warningsForLogging, completionLogMessagesForLogging);

        if (Options.SettingsVar.UnconvertedFilesLoggingOn)
            FileSystem.LogUnconvertedFiles(sourceFolder, targetFolder, files);

        FileSystem.RemoveEmptyUnlinkedUserInFolders(targetFolder, includedFilesRelativePaths);

        Console.WriteLine(StatusBarWin.FilesConvertedMessage);

        return filesConverted > 0;
    }

    /// <summary>
    /// Polls every 200 ms only when the framework loader works asynchronously; otherwise it returns
    /// at once.
    /// </summary>
    public static void WaitForFrameworkTypesLoading()
    {
        if (SymbolTables.Instance.FrameworkTypesLoader.LoadsAsynchronously)
        {
            while (!SymbolTables.Instance.FrameworkTypesLoader.IsLoadingCompleted())
                Thread.Sleep(200);
        }
    }

    /// <summary>
    /// Polls every 200 ms with no timeout or cancellation check, so the caller blocks until the
    /// project loader reports completion.
    /// </summary>
    public static void WaitForProjectTypesLoading()
    {
        while (!SymbolTables.Instance.ProjectTypesLoader.IsLoadingCompleted())
            Thread.Sleep(200);
    }

    #endregion

    #region Group

    /// <summary>
    /// Converts each project of a named group in listed order into its own target path.
    /// ConsoleConvertProject's result is ignored, so a failed project does not stop the loop; only
    /// App.Canceled ends it early. A null project list ends the call with no message, unlike an
    /// empty one.
    /// </summary>
    public static void ConvertProjectGroup(string projectGroup)
    {
        var projectsInGroup = Migrations.GetProjectPaths(projectGroup);
        if (projectsInGroup == null)
            return;

        int n = projectsInGroup.Count;
        if (n == 0)
        {
            Console.WriteLine("The project group " + projectGroup + " has no projects.");
            return;
        }

        for (int i = 0; i < n; i++)
        {
            string projectFile = projectsInGroup[i].ProjectFilePath;
            string targetFile = projectsInGroup[i].TargetPath;
            ConsoleConvertProject(projectFile, targetFile, true);
            if (App.Canceled)
            {
                Console.WriteLine("The group conversion was cancelled.");
                return;
            }
            if (App.ShouldShowConversionOutcomeDescriptions && ConversionOutcomes.TryGetErrorAndWarningDescriptions(out string errorDescriptions))
                Console.WriteLine(errorDescriptions);
        }
    }

    #endregion

    #region Operation

    /// <summary>
    /// Fails when a linked path has more ".." segments than the target path has separators, or when
    /// a linked file uses ".." while the source and target share a path. If the target contains any
    /// '/', only '/' is counted; otherwise '\\' is counted. For example, C:\out\lib splits into 3
    /// parts, giving a depth of 2, so two ".." pass and three fail; a trailing separator adds one.
    /// </summary>
    public static bool LinkedFilesFitTargetFolder(string targetFolder, List<string> compileItemRelativePaths, string sourceFolder, List<string> linkedCompileItemRelativePaths)
    {
        int n = targetFolder.IndexOf('/');
        int targetFolderDepth;
        if (n > -1)
            targetFolderDepth = targetFolder.Split('/').Length - 1;
        else
            targetFolderDepth = targetFolder.Split('\\').Length - 1;

        // Entries with no ".." are skipped, so with no linked files the method returns true.
        for (int i = 0; i < compileItemRelativePaths.Count; i++)
        {
            int prefixCount = TextUtil.CountOf(linkedCompileItemRelativePaths[i], "..");
            if (prefixCount > 0)
            {
                if (prefixCount > targetFolderDepth)
                {
                    Console.WriteLine("The target path must be deep enough to contain the relative paths of the converted files (original file: " + compileItemRelativePaths[i] + ").");
                    return false;
                }
                // The common-path check applies only to files that reach upward, and the first
                // offending file stops the scan.
                if (FileSystem.AreOnCommonPath(sourceFolder, targetFolder))
                {
                    Console.WriteLine("The target folder cannot have any path in common with the source project folder when the source project has linked files.");
                    return false;
                }
            }
        }

        return true;
    }

    public static string LegacyProjectError => "Legacy pre-MSBuild projects are not converted by " + App.ProductName + ". Upgrade this project before converting.";

    #endregion

    #region Arguments

    /// <summary>
    /// Dispatches on the argument count after excluding a switch argument. Two arguments mean
    /// source and target: a project-extension path, then an existing folder, then an existing file
    /// with the product extension. One argument names a project group. For example, {"a", "b",
    /// "/x"} with hasSwitchArgument counts as 2, which is why the fallback message allows up to 3
    /// raw arguments.
    /// </summary>
    public static void ConsoleConvert(string[] args, bool hasSwitchArgument)
    {
        int argumentCount;
        if (hasSwitchArgument)
            argumentCount = args.Length - 1;
        else
            argumentCount = args.Length;

        if (argumentCount == 2)
        {
            // The extension test comes before the folder test, so a folder whose name ends with
            // the project extension is handled as a project file.
            if (TextUtil.MatchesEndingAt(args[0], args[0].Length - 1, App.ProjectFileExtension, true, false))
            {
                string projectFile = Path.GetFullPath(args[0].Trim());
                string targetFolder = Path.GetFullPath(args[1].Trim());
                ConsoleConvertProject(projectFile, targetFolder, false);
                return;
            }
            if (Directory.Exists(args[0].Trim()))
            {
                string sourceFolder = Path.GetFullPath(args[0].Trim());
                string targetFolder = Path.GetFullPath(args[1].Trim());
                ConsoleConvertFolder(sourceFolder, targetFolder, false, false);
                return;
            }
            if (File.Exists(args[0].Trim()))
            {
                string fullPath = Path.GetFullPath(args[0].Trim());
                if (TextUtil.MatchesEndingAt(fullPath, fullPath.Length - 1, App.ProductFileExtension, false, false))
                {
                    string sourceFile = Path.GetFullPath(args[0].Trim());
                    string targetFile = Path.GetFullPath(args[1].Trim());
                    RecentPaths.FileFolder = Path.GetDirectoryName(sourceFile);
                    string sourceCode;
                    FileSystem.ReadFileText(sourceFile, out sourceCode);
                    string convertedCode;
                    string conversionMessages;
                    bool conversionFlag;
                    // FinishFileConversion is given to SnippetConverter to complete any
                    // FileConversionTask it creates; messages come back through the out string and
                    // are printed before the result is checked.
                    SnippetConverter.Convert(sourceCode, Path.GetFileName(sourceFile), Path.GetDirectoryName(sourceFile), new SnippetConverter.FileConversionCallback(FinishFileConversion), out convertedCode, out conversionMessages, out conversionFlag);
                    if (conversionMessages.Length > 0)
                        Console.WriteLine(conversionMessages);
                    // Output that is only whitespace counts as empty, so nothing is written to
                    // targetFile.
                    if (convertedCode.Trim().Length == 0)
                    {
                        Console.WriteLine("There are no conversion results to save at this time.");
                        return;
                    }
                    string codeToSave;
                    string conversionLoggingError;
                    if (ConversionFlags.SkipCodeFormatting)
                    {
                        codeToSave = convertedCode;
                        conversionLoggingError = "";
                    }
                    else
                    {
                        // With formatting on, a FileConversionTask is built from the original
                        // sourceCode in single-file mode, and its ConvertedCode and HeaderResult
                        // replace the snippet result and the empty logging error.
                        ConversionState.SingleFileMode = true;
                        string relativeTargetPath = FileSystem.GetRelativeTargetPath(targetFile);
                        var fileConversionTask = new FileConversionTask(sourceCode, false, relativeTargetPath, "", true);
                        fileConversionTask.FinishConversionSynchronously();
                        codeToSave = fileConversionTask.ConvertedCode;
                        conversionLoggingError = fileConversionTask.HeaderResult;
                    }
                    // Single-file mode is switched back off on both branches before the save.
                    ConversionState.SingleFileMode = false;
                    SnippetConverter.SaveResult(targetFile, codeToSave, conversionLoggingError, !ConversionFlags.SkipCodeFormatting);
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
            string projectGroup = args[0].Trim();
            if (Migrations.ProjectGroupExists(projectGroup))
            {
                ConvertProjectGroup(projectGroup);
                return;
            }
            Console.WriteLine("The project group specified does not exist.");
        }
        else
        {
            Console.WriteLine("Expected 1, 2, or 3 arguments.");
        }
    }

    /// <summary>
    /// Matches SnippetConverter.FileConversionCallback and blocks until the task completes before
    /// returning to the converter.
    /// </summary>
    private static void FinishFileConversion(FileConversionTask fileConversionTask)
    {
        fileConversionTask.FinishConversionSynchronously();
    }

    #endregion
}
