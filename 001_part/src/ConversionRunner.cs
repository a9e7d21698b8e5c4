using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Runs conversions from the UI thread while keeping the window responsive, and refuses to start a
/// new conversion while one is still in progress.
/// </summary>
internal static class ConversionRunner {
	public static void RunConversion(_g4219 converter) {
		// The busy flag is raised before any work starts, so ConvertSample and ConvertCode return
		// at once if they are re-entered through Application.DoEvents below.
		Copyright_Dorbevo_Software_Solutions_g3961._g3974 = true;
		string errorText;
		_g4198._g4199._g108.Copyright_Dorbevo_Software_Solutions_g276(out errorText);
		if (errorText.Length > 0) {
			_g3982._g3983(errorText);
		}

		_g813._g818();

		// Polls the background task instead of waiting on it, pumping messages every 10 ms so the
		// window keeps repainting and handling input. The finally block clears the busy flag even
		// if the conversion throws.
		try {
			var task = new Task(converter.Copyright_Dorbevo_Software_Solutions_g4176);
			task.Start();
			while (!task.IsCompleted) {
				Application.DoEvents();
				System.Threading.Thread.Sleep(10);
			}
		}
		finally {
			Copyright_Dorbevo_Software_Solutions_g3961._g3974 = false;
		}
	}

	public static void ConvertSample(bool showResult, Sample sample) {
		if (Copyright_Dorbevo_Software_Solutions_g3961._g3974) {
			return;
		}

		Samples.GetSourceAndTarget(sample, out string source, out var targetName, _g333.Copyright_Dorbevo_Software_Solutions_g341);

		_g1092._g53();

		// This flag stays set for the whole sample conversion and is cleared in finally, so an
		// exception cannot leave it set.
		_g83._g87 = true;
		try {
			_g4219 converter = new _g4219(source, true, "", "", !_g333.Copyright_Dorbevo_Software_Solutions_g341);

			RunConversion(converter);

			string programText = _g333._g348(converter._g4222, converter._g4223);

			if (showResult) {
				Copyright_Dorbevo_Software_Solutions_g3961._g3965._g2514 = source;
				Copyright_Dorbevo_Software_Solutions_g3961._g3965._g2467(programText);
			}
		}
		finally {
			_g83._g87 = false;
		}
	}

	public static void ConvertCode(string source, string sourceName, string targetName, bool showMessages) {
		if (Copyright_Dorbevo_Software_Solutions_g3961._g3974) {
			return;
		}

		// Input that is empty or only whitespace is rejected before any conversion work is done; a
		// message is shown only when showMessages is true.
		if (source.Trim().Length == 0) {
			if (showMessages) {
				_g3982._g3983("Enter some " + App._g75 + " code to convert.");
				Copyright_Dorbevo_Software_Solutions_g3961._g3965._g2497();
			}

			return;
		}

		// Turned off for the duration of the conversion and always turned back on in finally.
		Copyright_Dorbevo_Software_Solutions_g3961._g3965._g2438 = false;
		try {
			// RunConversion is passed as the callback that performs each conversion.
			_g437._g439(source, sourceName, targetName, RunConversion, out string convertedPrograms, out string messages, out bool recursionLimitExceeded);

			if (recursionLimitExceeded) {
				Copyright_Dorbevo_Software_Solutions_g3961._g3965._g2583();
			}

			if (messages.Length > 0 && showMessages) {
				_g3982._g3983(Copyright_Dorbevo_Software_Solutions_g3961._g3965, messages);
			}

			if (convertedPrograms.Length > 0) {
				Copyright_Dorbevo_Software_Solutions_g3961._g3965._g2467(convertedPrograms);
			}
			else {
				Copyright_Dorbevo_Software_Solutions_g3961._g3965._g2515 = "";
			}

			if (_g83.Copyright_Dorbevo_Software_Solutions_g86) {
				_g3982._g3988();
			}
		}
		finally {
			Copyright_Dorbevo_Software_Solutions_g3961._g3965._g2438 = true;
		}
	}
}
