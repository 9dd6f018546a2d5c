/*
 * Base for score expressions, offering a case-insensitive whole-string match of an input against a
 * word list.
 */
using System.Collections.Generic;

namespace SolnoLor.MusicalScore.VoiceData.Expressions {

	public abstract class AbstractExpression {

		protected AbstractExpression() {
		}

		protected static bool isStringInStringList(List<string> stringList, string inputString) {
			for (int i = 0, len = stringList.Count; i < len; i++) {
				string s = stringList[i];
				// List entries are trimmed but the input is not.
				if (inputString.ToLower().Equals(s.ToLower().Trim())) {
					return true;
				}
			}

			return false;
		}
	}
}
