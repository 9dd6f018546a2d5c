using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions
{
	public class ContinuousTempoExpression : AbstractTempoExpression
	{

        #region Constructor
        public ContinuousTempoExpression(string label,PlacementEnum placement, int staffNumber, MultiTempoExpression parentMultiTempoExpression)
        {
            this.label = label;
            this.placement = placement;
            this.staffNumber = staffNumber;
            this.parentMultiTempoExpression = parentMultiTempoExpression;

            // An unknown label yields a null factor, which the cast turns into an exception;
            // callers should test isInputStringContinuousTempo first.
            TempoFactor = (float)getTempoFactor(Label);
        }
        #endregion

        #region Properties
        public float StartTempo { get; set; }
		public float TempoFactor { get; private set; }
		public float EndTempo { get; set; }
		/// <summary>
		/// Kept in sync only by the AbsoluteEndTimestamp setter; it stays 0 until an end is
		/// assigned.
		/// </summary>
		public float AbsoluteTimeSpan { get; private set; }
		private Fraction absoluteEndTimestamp;

		/// <summary>
		/// Beginning timestamp of the the continuous expression
		/// </summary>
		private Fraction AbsoluteStartTimestamp { get { return Fraction.plus(parentMultiTempoExpression.SourceMeasureParent.AbsoluteTimestamp, parentMultiTempoExpression.Timestamp); } }
		/// <summary>
		/// End timestamp of the continuous expression
		/// </summary>
		public Fraction AbsoluteEndTimestamp 
		{
			get { return absoluteEndTimestamp; }
			set
			{
				absoluteEndTimestamp = value;
				AbsoluteTimeSpan = Fraction.minus(AbsoluteEndTimestamp, AbsoluteStartTimestamp).RealValue;
			}

		}

		/// <summary>
		/// Positive values speed up, negative slow down, 0 is neutral; keys are lower-case with no
		/// trailing dot to match the normalised input.
		/// </summary>
		private static readonly Dictionary<string, float> Decoder = new Dictionary<string, float>()
		{
			{ "acc", 1 },
			{ "accelerando", 1 },
			{ "piu mosso", 1 },
			{ "poco piu", 1 },
			{ "stretto", 1 },

			{ "rubato", 0 },
			{ "precipitando", 0 },

			{ "poco meno", -1 },
			{ "meno mosso", -1 },
			{ "piu lento", -1 },
			{ "calando", -1 },
			{ "allargando", -1 },
			{ "rall", -1 },
			{ "rallentando", -1 },
			{ "rit", -1 },
			{ "ritard", -1 },
			{ "ritardando", -1 },
			{ "riten", -1 },
			{ "ritenuto", -1 },
			{ "molto rit", -1.1f },
			{ "poco rit", -0.9f },
		};
		#endregion

		/// <summary>
		/// Checks if the string is a continuous tempo expression.
		/// </summary>
		/// <param name="inputString">Expression Label.</param>
		/// <returns>True if a tempo factor is known for the string.</returns>
		public static bool isInputStringContinuousTempo(string inputString)
		{
			return getTempoFactor(inputString) != null;
		}

		private static float? getTempoFactor(string inputString)
		{
			if (string.IsNullOrEmpty(inputString))
			{
				return null;
			}

			string inputTrimmed = inputString.Trim().ToLower();
			// Only one trailing dot is removed, so "rit." matches "rit".
			if (inputTrimmed.EndsWith("."))
			{
				inputTrimmed = inputTrimmed.Substring(0, inputTrimmed.Length - 1);
			}

			bool found = Decoder.TryGetValue(inputTrimmed, out float value);

			if (found)
			{
				return value;
			}
			else
			{
				// Falls back to a whole-word search, so "poco rit e dim" is found, but the first
				// match in dictionary order wins, so a longer key can lose to a shorter one it
				// contains. Keys are used as regex patterns unescaped.
				foreach (KeyValuePair<string, float> pair in Decoder)
				{
					if (Regex.IsMatch(inputTrimmed, $@"\b{pair.Key}\b"))
					{
						return pair.Value;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Returns the interpolated tempo, to create a smooth change between the two end points.
		/// Based upon a linear function, using the t = current position of playback.
		/// </summary>
		/// <param name="currentAbsoluteTimestamp"></param>
		/// <returns></returns>
		public float getInterpolatedTempo(Fraction currentAbsoluteTimestamp)
		{
			// Outside the range the start tempo is returned truncated to an integer, while inside
			// it the value keeps its fraction.
			if (currentAbsoluteTimestamp < AbsoluteStartTimestamp || currentAbsoluteTimestamp > AbsoluteEndTimestamp)
			{
				return (int)StartTempo;
			}
			else
			{
				//Function for a straight line: y = mx + b ;
				float valueDifference = Fraction.minus(currentAbsoluteTimestamp, AbsoluteStartTimestamp).RealValue;
				// Example: span 2, current 0.5 past start, tempo 120 to 80 gives 120 + 0.25 * -40
				// = 110. A zero span divides by zero.
				float ratio = valueDifference / AbsoluteTimeSpan;
				float changeInTempo = EndTempo - StartTempo;
				float tempoIncrement = ratio * changeInTempo;
				return StartTempo + tempoIncrement;
			}
		}
    }
}
