/*
 * Runs the whole batch on one background task. Partial types across all inputs are merged first,
 * then files are converted in list order, each using the merged text when there is one and
 * otherwise the file on disk, and each producing a header and source pair. Cancellation is checked
 * only between files. A failure in one file is reported to the status bar and to progress and does
 * not stop the loop. TargetFilesSavedCount grows only after both outputs of a file have been
 * written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// Converts a list of code files on a background task and writes X.h and X.cpp for each X.cs
/// under the target folder, at the file's relative path or, for a linked file, its linked path.
/// </summary>
internal sealed class ConversionsTasker
{
    private readonly List<string> _files;
    private readonly string _sourceFolder;
    private readonly string _targetFolder;
    private readonly List<string> _targetRelativePaths;
    private readonly bool _format;
    private Task _task;
    /// <summary>
    /// Merged sources keyed by the combined source path; filled at the start of the task, before
    /// any file is converted.
    /// </summary>
    private Dictionary<string, SourceFile> _codeFiles;

    public ConversionsTasker(List<string> files, string sourceFolder, string targetFolder, List<string> targetRelativePaths, bool format, bool isFolder)
    {
        _files = files;
        _sourceFolder = sourceFolder;
        _targetFolder = targetFolder;
        _targetRelativePaths = targetRelativePaths;
        _format = format;
    }

    public int TargetFilesSavedCount { get; private set; }

    /// <summary>
    /// fileDone, when given, gets the index of each file converted; finished runs at the end.
    /// </summary>
    public void StartConversion(IProgress<string> progress, Action<int> fileDone, Action finished, Encoding encoding)
    {
        App.Canceled = false;
        TargetFilesSavedCount = 0;
        _task = Task.Run(() =>
        {
            // Merging happens before the loop so each file sees every part of its partial types.
            _codeFiles = PartialTypes.Merge(_files.ConvertAll(f => Path.Combine(_sourceFolder, f)));
            for (int i = 0; i < _files.Count && !App.Canceled; i++)
            {
                ConvertFile(i, progress, encoding);
                // Called even when the file's conversion failed.
                fileDone?.Invoke(i);
            }
            finished?.Invoke();
        });
    }

    /// <summary>
    /// Needs StartConversion first, since _task is unset before that.
    /// </summary>
    public void FinishConversionSynchronously()
    {
        _task.Wait();
    }

    private void ConvertFile(int index, IProgress<string> progress, Encoding encoding)
    {
        string sourcePath = Path.Combine(_sourceFolder, _files[index]);
        string relativePath = _targetRelativePaths[index];
        if (string.IsNullOrEmpty(relativePath))
            relativePath = FileSystem.GetRelativePath(_sourceFolder, sourcePath);
        // The extension is dropped, so "a/B.cs" gives the base "a/B" under the target folder, to
        // which ".h" and ".cpp" are appended.
        string targetBase = Path.Combine(_targetFolder, Path.ChangeExtension(relativePath, null));
        string baseName = Path.GetFileName(targetBase);
        progress?.Report("Converting " + relativePath);
        try
        {
            string sourceCode;
            Encoding fileEncoding;
            SourceFile file;
            if (_codeFiles.TryGetValue(sourcePath, out file))
            {
                sourceCode = file.Text;
                fileEncoding = file.Encoding;
            }
            else
                fileEncoding = FileSystem.ReadFileText(sourcePath, out sourceCode);
            var task = new FileConversionTask(sourceCode, true, baseName + ".cpp", baseName + ".h", _format);
            task.FinishConversionSynchronously();
            // Creates the output's parent folders, which may not exist yet for nested relative
            // paths.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetBase)));
            // An explicit encoding overrides the one the source file was read with.
            File.WriteAllText(targetBase + ".h", task.HeaderResult, encoding ?? fileEncoding);
            File.WriteAllText(targetBase + ".cpp", task.ConvertedCode, encoding ?? fileEncoding);
            TargetFilesSavedCount++;
            StatusBarWin.AddConvertedFile();
        }
        catch (Exception ex)
        {
            StatusBarWin.AddError(relativePath + ": " + ex.Message);
            progress?.Report("Error converting " + relativePath + ": " + ex.Message);
        }
    }
}
