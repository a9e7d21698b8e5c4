/*
 * Runs code conversions from the UI. ConvertSample and ConvertCode first check the shared
 * AppShell.IsBusy flag and return early if it is set. They then prepare the input and UI state and
 * hand the work to RunConversion. RunConversion loads framework assemblies and extracts project
 * type info. It then runs the converter on a worker task while keeping the message loop alive.
 * ConvertCode does not call RunConversion itself; it passes it as a callback to
 * SnippetConverter.Convert. IsBusy is set for the length of RunConversion, so a request dispatched
 * during DoEvents returns early instead of nesting.
 */
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class ConversionRunner {
	public static void RunConversion(FileConversionTask converter) {
		AppShell.IsBusy = true;
		string errorText;
		// Assembly-loading errors are only shown as a warning, and conversion goes on either way.
		SymbolTables.Instance.FrameworkTypesLoader.LoadFrameworkAssemblies(out errorText);
		if (errorText.Length > 0) {
			Messages.ShowWarning(errorText);
		}

		ProjectConversion.ExtractProjectTypeInfo();

		try {
			// The task runs on the thread pool while this loop polls every 10 ms and calls
			// DoEvents so the window keeps handling input. GetResult then rethrows any exception
			// from the worker, and the finally block still clears IsBusy.
			var task = new Task(converter.FinishConversionSynchronously);
			task.Start();
			while (!task.IsCompleted) {
				Application.DoEvents();
				System.Threading.Thread.Sleep(10);
			}
			task.GetAwaiter().GetResult();
		}
		finally {
			AppShell.IsBusy = false;
		}
	}

	public static void ConvertSample(bool showResult, Sample sample) {
		if (AppShell.IsBusy) {
			return;
		}

		Samples.GetSourceAndTarget(sample, out string source, out var targetName, ConversionFlags.SkipCodeFormatting);

		CodePostProcessor.Reset();

		// IsSnippet stays true for the whole conversion and is reset in finally even if the
		// conversion throws.
		ConversionState.IsSnippet = true;
		try {
			FileConversionTask converter = new FileConversionTask(source, true, "", "", !ConversionFlags.SkipCodeFormatting);

			RunConversion(converter);

			string programText = SnippetConverter.JoinResults(converter.ConvertedCode, converter.HeaderResult);

			if (showResult) {
				AppShell.MainWindow.SourceCode = source;
				AppShell.MainWindow.ShowConvertedCode(programText);
			}
		}
		finally {
			ConversionState.IsSnippet = false;
		}
	}

	public static void ConvertCode(string source, string sourceName, string targetName, bool showMessages) {
		if (AppShell.IsBusy) {
			return;
		}

		// Whitespace-only input is rejected before the window is changed; with showMessages false
		// this returns without any message.
		if (source.Trim().Length == 0) {
			if (showMessages) {
				Messages.ShowWarning("Enter some " + App.ProductNameForProject + " code to convert.");
				AppShell.MainWindow.FocusSourceCode();
			}

			return;
		}

		// Conversion controls are disabled for the whole call and re-enabled in the finally block.
		AppShell.MainWindow.CodeConversionEnabled = false;
		try {
			SnippetConverter.Convert(source, sourceName, targetName, RunConversion, out string convertedPrograms, out string messages, out bool recursionLimitExceeded);

			if (recursionLimitExceeded) {
				AppShell.MainWindow.ShowRecursionLimitWarning();
			}

			if (messages.Length > 0 && showMessages) {
				Messages.ShowWarning(AppShell.MainWindow, messages);
			}

			// An empty result clears the output pane rather than leaving the previous output
			// visible.
			if (convertedPrograms.Length > 0) {
				AppShell.MainWindow.ShowConvertedCode(convertedPrograms);
			}
			else {
				AppShell.MainWindow.ConvertedCode = "";
			}

			if (App.IsFreeEdition && EditionLimits.TryGetNotice(out string notice)) {
				Messages.ShowWarning(notice);
			}
		}
		finally {
			AppShell.MainWindow.CodeConversionEnabled = true;
		}
	}
}
