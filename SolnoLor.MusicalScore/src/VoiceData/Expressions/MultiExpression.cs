/*
 * Groups the non-tempo expressions that sit at one timestamp of a source measure. addExpression
 * files each expression by type: one instantaneous dynamic, one starting continuous dynamic, and
 * any number of mood and unknown expressions. It also appends an entry to EntriesList, so the list
 * keeps the order in which expressions were added. The first-entry queries read that list to pick
 * placement, font style and the graphical object used for layout. Ending dynamics and octave
 * shifts are set directly through their properties rather than through addExpression.
 */
using SolnoLor.Common.DataObjects;
using System;
using System.Collections.Generic;
using SolnoLor.MusicalScore.Graphical.Expressions;
using SolnoLor.MusicalScore.Graphical.Expressions.ContinuousExpressions;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.Graphical;
using SolnoLor.Common.Enums;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;

namespace SolnoLor.MusicalScore.VoiceData.Expressions
{
	public class MultiExpression : IComparable<MultiExpression>
	{
		public List<MoodExpression> MoodList { get; } = new List<MoodExpression>();
		public List<UnknownExpression> UnknownList { get; } = new List<UnknownExpression>();
		public List<MultiExpressionEntry> EntriesList { get; } = new List<MultiExpressionEntry>();

		/// <summary>
		/// Constructor of MultiExpressions.
		/// </summary>
		/// <param name="sourceMeasure">The parent source measure</param>
		/// <param name="timestamp">The timestamp of the MultiExpression</param>
		public MultiExpression(SourceMeasure sourceMeasure, Common.DataObjects.Fraction timestamp)
		{
			ParentSourceMeasure = sourceMeasure;
			Timestamp = timestamp;
		}
		public SourceMeasure ParentSourceMeasure { get; set; }
		public int StaffNumber { get; set; }
		public Common.DataObjects.Fraction Timestamp { get; set; }
		/// <summary>
		/// Timestamp is relative to the measure, so the sum gives the position in the score; for
		/// example, a measure starting at 3 with a timestamp of 1/2 gives 7/2. ParentSourceMeasure
		/// must be set.
		/// </summary>
		public Common.DataObjects.Fraction AbsoluteTimestamp { get { return Common.DataObjects.Fraction.plus(Timestamp, ParentSourceMeasure.AbsoluteTimestamp); } }
		public InstantaniousDynamicExpression InstantaniousDynamic { get; set; }
		public ContinuousDynamicExpression EndingContinuousDynamic { get; set; }
		public ContinuousDynamicExpression StartingContinuousDynamic { get; set; }
		public OctaveShift OctaveShiftStart { get; set; }
		public OctaveShift OctaveShiftEnd { get; set; }

		/// <summary>
		/// Falls back to Above when the list is empty or when the first entry is none of the four
		/// types checked.
		/// </summary>
		public PlacementEnum getPlacementOfFirstEntry()
		{
			PlacementEnum placement = ScoreIO.MusicSymbolModules.PlacementEnum.Above;

			if (EntriesList.Count > 0)
			{
				if (EntriesList[0].Expression is InstantaniousDynamicExpression)
				{
					placement = ((InstantaniousDynamicExpression)EntriesList[0].Expression).Placement;
				}
				else if (EntriesList[0].Expression is ContinuousDynamicExpression)
				{
					placement = ((ContinuousDynamicExpression)EntriesList[0].Expression).Placement;
				}
				else if (EntriesList[0].Expression is MoodExpression)
				{
					placement = ((MoodExpression)EntriesList[0].Expression).Placement;
				}
				else if (EntriesList[0].Expression is UnknownExpression)
				{
					placement = ((UnknownExpression)EntriesList[0].Expression).Placement;
				}
			}

			return placement;
		}

		/// <summary>
		/// Continuous dynamics and moods give Italic; an instantaneous dynamic, an unknown
		/// expression or an empty list gives Regular.
		/// </summary>
		public Common.Enums.FontStyles getFontstyleOfFirstEntry()
		{
			Common.Enums.FontStyles fontStyles = Common.Enums.FontStyles.Regular;

			if (EntriesList.Count > 0)
			{
				if (EntriesList[0].Expression is ContinuousDynamicExpression)
				{
					fontStyles = Common.Enums.FontStyles.Italic;
				}
				else if (EntriesList[0].Expression is MoodExpression)
				{
					fontStyles = Common.Enums.FontStyles.Italic;
				}
				else if (EntriesList[0].Expression is UnknownExpression)
				{
					fontStyles = Common.Enums.FontStyles.Regular;
				}
			}

			return fontStyles;
		}

		/// <summary>
		/// Returns the first entry of the MultiExpression. This is used for getting the appropriate symbol for a starting continuous expression (e.g. cresc or text wedge).
		/// </summary>
		/// <param name="graphLabel">The graphical label of the expression</param>
		/// <returns></returns>
		public AbstractGraphicalExpression getFirstEntry(StaffLine staffLine, GraphicalSheetLabel graphLabel)
		{
			// A leading instantaneous dynamic is skipped so that the text after it is drawn;
			// entries [p, cresc.] return the cresc. entry, while [p] alone returns null.
			int position = 0;
			if (EntriesList.Count > 0 && EntriesList[0].Expression is InstantaniousDynamicExpression)
			{
				position = 1;
			}
			if (EntriesList.Count > position)
				if (EntriesList[position].Expression is ContinuousDynamicExpression)
				{
					return new GraphicalContinuousDynamicExpression((ContinuousDynamicExpression)EntriesList[position].Expression, graphLabel);
				}
				else if (EntriesList[position].Expression is MoodExpression)
				{
					return new GraphicalMoodExpression((MoodExpression)EntriesList[position].Expression, graphLabel);
				}
				else if (EntriesList[position].Expression is UnknownExpression)
				{
					return new GraphicalUnknownExpression((UnknownExpression)EntriesList[position].Expression, graphLabel);
				}
				else
				{
					return null;
				}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Stores an AbstractExpression according to its type and adds it to the entry list.
		/// </summary>
		/// <param name="abstractExpression">The AbstractExpression</param>
		/// <param name="prefix">The prefix of the entry</param>
		public void addExpression(AbstractExpression abstractExpression, string prefix)
		{
			// A second instantaneous dynamic replaces the first, and the old entry is taken out of
			// EntriesList so that only one stays listed.
			if (abstractExpression is InstantaniousDynamicExpression)
			{
				if (InstantaniousDynamic != null)
				{
					removeExpressionFromEntryList(InstantaniousDynamic);
				}

				InstantaniousDynamic = (InstantaniousDynamicExpression)abstractExpression;
				// The back link lets the dynamic reach this multi-expression.
				InstantaniousDynamic.ParentMultiExpression = this;
			}
			else if (abstractExpression is ContinuousDynamicExpression)
			{
				// A later continuous dynamic replaces the property, and the earlier one's entry
				// stays in EntriesList.
				StartingContinuousDynamic = (ContinuousDynamicExpression)abstractExpression;
			}
			else if (abstractExpression is MoodExpression)
			{
				MoodList.Add((MoodExpression)abstractExpression);
			}
			else if (abstractExpression is UnknownExpression)
			{
				UnknownList.Add((UnknownExpression)abstractExpression);
			}
			// Every expression gets an entry, including types that match none of the branches
			// above.
			addExpressionToEntryList(abstractExpression, prefix);
		}

		public int CompareTo(MultiExpression other)
		{
			// Compares only the measure-relative Timestamp, so expressions at the same position in
			// different measures compare equal; the order is meaningful within one measure.
			if (Timestamp.RealValue > other.Timestamp.RealValue)
				return 1;
			else if (Timestamp.RealValue < other.Timestamp.RealValue)
				return -1;
			else
				return 0;
		}
		/// <summary>
		/// Adds the Expression to the Entry List.
		/// </summary>
		/// <param name="expression">Expression to be added.</param>
		/// <param name="prefix">Prefix of the entry.</param>
		private void addExpressionToEntryList(AbstractExpression expression, string prefix)
		{
			MultiExpressionEntry entry = new MultiExpressionEntry();
			entry.Prefix = prefix;
			entry.Expression = expression;

			// Get the label of the expression if available
			if (expression is ContinuousDynamicExpression)
				entry.Label = ((ContinuousDynamicExpression)expression).Label;
			else if (expression is MoodExpression)
				entry.Label = ((MoodExpression)expression).Label;
			else if (expression is UnknownExpression)
				entry.Label = ((UnknownExpression)expression).Label;
			else
				entry.Label = "";

			// Add the entry to the entry list
			EntriesList.Add(entry);
		}
		/// <summary>
		/// Remove an expression from the Entry List.
		/// </summary>
		/// <param name="expression">Expression to be removed.</param>
		private void removeExpressionFromEntryList(AbstractExpression expression)
		{
			// Removes the first entry holding this exact object, compared by reference, and
			// returns at once, so the cached length is never used after the list shrinks; nothing
			// happens if no entry holds it.
			for (int i = 0, length = EntriesList.Count; i < length; ++i)
			{
				MultiExpressionEntry entry = EntriesList[i];
				if (entry.Expression == expression)
				{
					EntriesList.Remove(entry);
					return;
				}
			}
		}
	}
	/// <summary>
	/// Pairs an expression with its prefix and the label copied from it when the entry was made; a
	/// label assigned to the expression later is not reflected here.
	/// </summary>
	public class MultiExpressionEntry
	{
		public string Prefix;
		public AbstractExpression Expression;
		public string Label;
	}
}
