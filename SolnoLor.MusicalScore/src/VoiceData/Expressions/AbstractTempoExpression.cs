/*
 * Shared base for tempo markings, holding label, placement, staff number and parent group. It also
 * offers a loose word search for finding tempo words inside a longer label.
 */
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using System.Collections.Generic;

namespace SolnoLor.MusicalScore.VoiceData.Expressions {

	public abstract class AbstractTempoExpression {
		protected string label;
		protected PlacementEnum placement;
		protected int staffNumber;
		protected MultiTempoExpression parentMultiTempoExpression;

		public string Label { get => label; set => label = value; }

		public PlacementEnum Placement { get => placement; set => placement = value; }

		public int StaffNumber { get => staffNumber; set => staffNumber = value; }

		public MultiTempoExpression ParentMultiTempoExpression => parentMultiTempoExpression;

		protected static bool isStringInStringList(List<string> wordsToFind, string inputString) {
			for (int i = 0, len = wordsToFind.Count; i < len; i++) {
				string s = wordsToFind[i];
				if (stringContainsSeparatedWord(inputString.ToLower().Trim(), s.ToLower().Trim())) {
					return true;
				}
			}

			return false;
		}

		private static bool stringContainsSeparatedWord(string str, string word) {
			// A word counts when it equals the whole input or has a space next to it on either
			// side, so "rit." is found in "poco rit." but "rit" is not found in "ritardando".
			if (str == word || str.Contains(" " + word) || str.Contains(word + " ")) {
				return true;
			}

			return false;
		}

		protected AbstractTempoExpression() {
		}
	}
}
