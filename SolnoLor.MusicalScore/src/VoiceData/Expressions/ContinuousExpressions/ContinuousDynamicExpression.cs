using System;
using System.Collections.Generic;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions
{
	/// <summary>
	/// StartVolume and EndVolume start at -1, meaning not yet set.
	/// </summary>
	public class ContinuousDynamicExpression : AbstractExpression
	{
		/// <summary>
		/// Creates continuous dynamic expressions
		/// </summary>
		/// <param name="placement">Placement of the expression, e.g. Below Above</param>
		/// <param name="staffNumber">Staff number of the expression</param>
		/// <param name="label">Contains the original label, e.g. cresc. crec.</param>
		public ContinuousDynamicExpression(PlacementEnum placement, int staffNumber, string label)
		{
			Label = label;
			Placement = placement;
			StaffNumber = staffNumber;
			StartVolume = -1;
			EndVolume = -1;
			// Only labelled expressions derive DynamicType from the word lists; a label in neither
			// list leaves the enum default.
			setType();
		}
		/// <summary>
		/// To create WedgeExpressions, which do not possess a label
		/// </summary>
		/// <param name="dynamicType">The type of ContinuousDynamicExpression to create</param>
		/// <param name="placement">Placement of the expression, e.g. Below Above</param>
		/// <param name="staffNumber">Staff number of the expression</param>
		public ContinuousDynamicExpression(ContDynamicEnum dynamicType, PlacementEnum placement, int staffNumber)
		{
			DynamicType = dynamicType;
			Label = null;
			Placement = placement;
			StaffNumber = staffNumber;
			StartVolume = -1;
			EndVolume = -1;
		}

		public ContDynamicEnum DynamicType { get; set; }
		public MultiExpression StartMultiExpression { get; set; }
		public MultiExpression EndMultiExpression { get; set; }
		public PlacementEnum Placement { get; set; }
		public float StartVolume { get; set; }
		public float EndVolume { get; set; }
		public int StaffNumber { get; set; }
		/// <summary>
		/// Contains the original label, e.g. cresc. crec.
		/// </summary>
		public string Label { get; set; }

		private static List<string> listContinuousDynamicIncreasing = new List<string>()
		{
			"crescendo", "cresc", "cresc.", "cres."
		};

		private static List<string> listContinuousDynamicDecreasing = new List<string>()
		{
			"decrescendo", "decresc", "decr.", "diminuendo", "dim.", "dim"
		};

		/// <summary>
		/// This general list is not consulted by isInputStringContinuousDynamic or setType.
		/// </summary>
		private static List<string> listContinuousDynamicGeneral = new List<string>()
		{
			"subito", "al niente", "piu", "meno"
		};

		/// <summary>
		/// Checks if the given string is an increasing or decreasing continuous dynamic.
		/// </summary>
		/// <param name="inputString">The string to check</param>
		/// <returns>Returns true if the string is in one of the lists, false otherwise.</returns>
		public static bool isInputStringContinuousDynamic(string inputString)
		{
			if (inputString == null)
				return false;
			else if (isStringInStringList(listContinuousDynamicIncreasing, inputString))
				return true;
			else if (isStringInStringList(listContinuousDynamicDecreasing, inputString))
				return true;
			else
				return false;
		}

		/// <summary>
		/// Returns the interpolated dynamic based on timing
		/// </summary>
		/// <param name="currentAbsoluteTimestamp">Current absolute timestamp</param>
		/// <returns></returns>
		public float getInterpolatedDynamic(Fraction currentAbsoluteTimestamp)
		{
			// StartMultiExpression must be set before calling; with no end expression the range
			// ends at the close of the start measure.
			Fraction start = this.StartMultiExpression.AbsoluteTimestamp;
			Fraction end;
			if (EndMultiExpression != null)
				end = EndMultiExpression.AbsoluteTimestamp;
			else
				end = Fraction.plus(StartMultiExpression.ParentSourceMeasure.AbsoluteTimestamp, StartMultiExpression.ParentSourceMeasure.Duration);

			// Returns -1 before the range and -2 after it, both outside the 0..1 result range, so
			// callers can tell the cases apart.
			if (currentAbsoluteTimestamp < start)
			{
				return -1;
			}
			else if (currentAbsoluteTimestamp > end)
			{
				return -2;
			}

			else
			{
				// Example: start 0, end 1, current 1/4, volumes 0.2 to 0.6 gives 0.2 + 0.4 * 0.25
				// = 0.3. A zero-length range divides by zero.
				float interpolationFactor = Fraction.minus(currentAbsoluteTimestamp, start).RealValue / Fraction.minus(end, start).RealValue;
				float interpolation = this.StartVolume + (EndVolume - StartVolume) * interpolationFactor;
				float clamp = Math.Max(0, Math.Min(1, interpolation));
				return clamp;
			}
		}

		/// <summary>
		/// A null Label marks a wedge, as made by the label-less constructor.
		/// </summary>
		public bool isWedge()
		{
			if (Label != null)
			{
				return false;
			}
			else
			{
				return true;
			}
		}

		private void setType()
		{
			if (isStringInStringList(listContinuousDynamicIncreasing, Label)) DynamicType = ContDynamicEnum.crescendo;
			else if (isStringInStringList(listContinuousDynamicDecreasing, Label)) DynamicType = ContDynamicEnum.diminuendo;
		}
	}
}
