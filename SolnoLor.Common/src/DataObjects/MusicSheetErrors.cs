/*
 * Collects reading errors for a score, grouped by measure number. Messages found before their
 * measure is known go into a pending list; transferTempErrorsToDict then files all of them under
 * one measure and empties the list. printErroneousMeasuresNumbers builds a translated report that
 * lists each measure in ascending order with its messages.
 */
using System.Collections.Generic;
using System.Linq;
using SolnoLor.Common.Strings;

namespace SolnoLor.Common.DataObjects
{
	public class MusicSheetErrors
	{
		private List<string> tempErrors;

		public MusicSheetErrors()
		{
			Errors = new List<string>();
			MeasureErrors = new Dictionary<int, List<string>>();
			tempErrors = new List<string>();
		}

		public List<string> Errors { get; set; }

		public Dictionary<int, List<string>> MeasureErrors { get; set; }

		public void addErrorMessageInTempList(string error)
		{
			tempErrors.Add(error);
		}

		public void transferTempErrorsToDict(int measureNumber)
		{
			foreach (var error in tempErrors)
			{
				addErrorMessageAtIndex(measureNumber, error);
			}
			// Clearing keeps the pending messages from being filed again under the next measure.
			tempErrors.Clear();
		}

		public string printErroneousMeasuresNumbers()
		{
			var erroneousMeasures = MeasureErrors.Keys.ToList();
			if (erroneousMeasures.Count == 0)
			{
				// With no measure errors the result is an empty string, without even the heading.
				return "";
			}
			var erroneousMeasuresNumbersString = TextTranslation.translateText("ReaderErrorMessages/GeneralErrorMessage", "This file contains errors") + ":\n";
			erroneousMeasures.Sort();
			foreach (var measureNumber in erroneousMeasures)
			{
				var measureString = TextTranslation.translateText("ReaderErrorMessages/Measure", "Measure");
				// Measure 3 with two messages adds "Measure 3:", then each message on its own
				// line, then "---".
				erroneousMeasuresNumbersString += measureString + " " + measureNumber + ":\n" + printMeasureErrors(measureNumber);
				erroneousMeasuresNumbersString += "---\n";
			}
			return erroneousMeasuresNumbersString;
		}

		public string printMeasureErrors(int index)
		{
			var measureErrorsString = "";
			// Throws KeyNotFoundException for a measure with no entry, so pass only keys taken
			// from MeasureErrors.
			foreach (var error in MeasureErrors[index])
			{
				measureErrorsString += error + "\n";
			}
			return measureErrorsString;
		}

		private void addErrorMessageAtIndex(int measureNumber, string error)
		{
			// The list for a measure is created on its first error, so every key holds at least
			// one message.
			if (MeasureErrors.ContainsKey(measureNumber))
			{
				MeasureErrors[measureNumber].Add(error);
			}
			else
			{
				MeasureErrors.Add(measureNumber, new List<string>());
				MeasureErrors[measureNumber].Add(error);
			}
		}
	}
}
