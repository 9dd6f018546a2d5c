using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Expressions;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using static SolnoLor.MusicalScore.VoiceData.Expressions.InstantaniousTempoExpression;

using System;

namespace SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules
{

	/// <summary>
	/// This class analyzes the Tempo Expression attached to the measures of the
	/// sheet (Source Measures).
	/// 
	/// It assigns the right Bpm Value for Instantaneous Tempo Expressions and
	/// calculates the Bpm Values at begin and end of the Continuous tempo Expressions.
	/// 
	/// It also finishes the MultiTempoExpression by pointing to the NoteList at the timestamp
	/// of the Expression. This is needed in the next stage of calculations.
	/// After calling this method for all SourceMeasures, the pulse timeframe for each note
	/// and with respect to the tempo in the measure can be calculated
	/// 
	/// </summary>
	public class TemposCalculator : IAfterSheetReadingModule
	{
		public void calculate(MusicSheet musicSheet)
		{
			processTempoExpressions(musicSheet);
		}


		static void processTempoExpressions(MusicSheet musicSheet)
		{
			var expressions = new List<MultiTempoExpression>();

			foreach (var sourceMeasure in musicSheet.SourceMeasures)
			{
				// first resort tempos within the measures. Because of repetition sections
				// an expression can be added later and must be sorted in.
				sourceMeasure.TempoExpressions.Sort(new myTempoSorter());
				foreach (var entry in sourceMeasure.TempoExpressions)
				{
					// next exchange tempos of undefined type to instantaneous 
					// this lines are added for implementation of editing GUI 
					if ((entry.InstantaniousTempo != null)
						&& (entry.InstantaniousTempo.TempoType == TempoEnum.none))
					{
						entry.InstantaniousTempo.TempoType = TempoEnum.inst;
					}
					expressions.Add(entry);
				}
			}

			// full sort tempo list
			expressions.Sort(new myTempoSorter());


			// put in a default, if entry is missing and then
			// return the tempo for the first entry
			var defaultTempo = cleanExpListStartingEntry(musicSheet, expressions);

			var timestampSortedTempoExpressionsList = musicSheet.TimestampSortedTempoExpressionsList;
			timestampSortedTempoExpressionsList.Clear();

			MultiTempoExpression lastExpression = null;
			// currentBaseTempo specifies the currently valid tempo in bpm
			var currentBaseTempo = defaultTempo;
			foreach (var expr in expressions)
			{
				// Expressions sharing a timestamp were sorted by priority, so the first one seen
				// at a timestamp is the one whose instantaneous tempo counts; later ones are
				// merged into it in the else branch.
				if (lastExpression == null || expr.AbsoluteTimestamp != lastExpression.AbsoluteTimestamp)
				{
					// A non-zero QuarterBpm is taken as given; only zero means the value still has
					// to be derived from the running tempo.
					if (expr.InstantaniousTempo != null && expr.InstantaniousTempo.QuarterBpm == 0f)
					{

						var instTempo = expr.InstantaniousTempo;

						// calculate the tempo based on the last tempo and the tempo specification:
						// metronome-mark:	new tempo is specified directly
						// inst:			inst-tempos are vague and internally defined. They are defined with respect to the last tempo
						// change:			mathematical calculation using the last tempo
						if (instTempo.TempoType == TempoEnum.metronomeMark)
						{
							// A metronome mark that arrives with zero bpm simply keeps the current
							// tempo.
							instTempo.QuarterBpm = currentBaseTempo;
						}

						if (instTempo.TempoType == TempoEnum.inst)
						{
							instTempo.QuarterBpm = DefaultValues[instTempo.InstSubType];
						}

						if (instTempo.TempoType == TempoEnum.change)
						{
							switch (instTempo.ChangeSubType)
							{
								case ChangeTempoEnum.atempo:
									instTempo.QuarterBpm = currentBaseTempo;
									break;
								case ChangeTempoEnum.doppioMovimento:
									// Example: at 60 bpm, doppio movimento gives 120 bpm.
									instTempo.QuarterBpm = currentBaseTempo * 2;
									break;
								case ChangeTempoEnum.tempoprimo:
									// Tempo primo returns to the start tempo worked out by
									// cleanExpListStartingEntry, not to the previous tempo.
									instTempo.QuarterBpm = defaultTempo; // start tempo
									break;
							}
						}


						// Every later instantaneous or change tempo is derived from this value, so
						// it must be updated before the next expression.
						currentBaseTempo = instTempo.QuarterBpm;
					}
				}
				else
				{
					// if two tempo entries are on the same measure then
					// expression 1				expression 2
					// ------------------		->	inst->cont			-> // take its instan. tempo
					// continous-pair				continous-pair		-> // take its ones continous tempo
					//
					// ------------------		->	inst->inst			-> // clear one of them
					//
					// ------------------		->	continous-pair		-> // clear one of them

					if (lastExpression != null && expr.AbsoluteTimestamp == lastExpression.AbsoluteTimestamp)
					{
						if (lastExpression.InstantaniousTempo != null && expr.InstantaniousTempo != null)
						{
							expr.clearInstantaniousTempo();
						}

						if (expr.ContinuousTempo != null)
						{
							if (lastExpression.ContinuousTempo == null)
							{
								// The continuous tempo is moved onto the expression that is kept,
								// and only when that one has none, so at most one continuous tempo
								// exists per timestamp.
								lastExpression.addExpression(expr.ContinuousTempo);
							}
							expr.clearContinuousTempo();
						}
					}
				}

				// An expression left with nothing after merging is removed from its measure and is
				// not added to the sorted list.
				if (expr.InstantaniousTempo == null && expr.ContinuousTempo == null)
				{
					expr.SourceMeasureParent.TempoExpressions.Remove(expr);
				}
				else
				{
					timestampSortedTempoExpressionsList.Add(expr);
					lastExpression = expr;
				}
			}
			// The second pass starts again from the default tempo, because the first pass left
			// currentBaseTempo at the last tempo in the piece.
			currentBaseTempo = defaultTempo;

			// calculate tempos at begin and end of the continous tempo expressions using the
			// bpm values of the instantaneous tempo expressions
			for (int i = 0; i < timestampSortedTempoExpressionsList.Count; i++)
			{
				var expr = timestampSortedTempoExpressionsList[i];
				if (expr.InstantaniousTempo != null)
				{
					var inst = expr.InstantaniousTempo;
					currentBaseTempo = inst.QuarterBpm;
				}

				if (expr.ContinuousTempo != null)
				{
					var cont = expr.ContinuousTempo;
					cont.StartTempo = currentBaseTempo;

					// calculate the tempo increase during the measure

					// calc the ending timestamp of the continuous expression by looking
					// the start of the next tempo expression
					var PosEndMeasure = expr.SourceMeasureParent.MeasureListIndex;
					var PosEndRepetitionSection = PosEndMeasure;
					// The search looks at most TempoChangeMeasureValidity measures ahead and never
					// past the last measure.
					var EndPos = Math.Min(PosEndMeasure + musicSheet.Rules.TempoChangeMeasureValidity, musicSheet.SourceMeasures.Count - 1);

					for (; PosEndRepetitionSection <= EndPos; PosEndRepetitionSection++)
					{
						var m = musicSheet.SourceMeasures[PosEndRepetitionSection];
						if ((m.endsWithRepetition() || m.EndsPiece) || (PosEndRepetitionSection == musicSheet.SourceMeasures.Count - 1))
						{
							break;
						}
						// A repeat start or key change in a later measure ends the change at the
						// measure before it; the starting measure itself is not checked.
						if ((PosEndRepetitionSection > PosEndMeasure) && (m.beginsWithRepetition() || m.beginsWithKeyChange()))
						{
							PosEndRepetitionSection -= 1;
							break;
						}
					}
					var EndMeasure = musicSheet.SourceMeasures[PosEndRepetitionSection];

					// next line is untidy: ( 1 / 64. Dann dauert der Tempowechsel selbst
					// bei 128stel-Viertel bloß 2 Noten, was viel zu schnell ist. Bedingt durch
					// den gekrümmten Abfall dauert
					// der Tempowechsel um so länger, je schneller der Zieltempo ist,
					// d.h. Musik kommt automatisch nie auf Hirnriss-Tempi.
					//
					// ist Absicht.. dass endet der tempowechsel vorm naechsten tempowechsel ende
					// nur bei 128tel tempo
					var end = Fraction.plus(EndMeasure.AbsoluteTimestamp, Fraction.minus(EndMeasure.Duration, new Fraction(1, 64)));
					// The change is also cut short at the next tempo expression if that one starts
					// earlier, so two tempo changes never overlap.
					if (i < timestampSortedTempoExpressionsList.Count - 1)
					{
						var nextTempoEntry = timestampSortedTempoExpressionsList[i + 1].AbsoluteTimestamp;
						if (nextTempoEntry.RealValue < end.RealValue)
						{
							end = nextTempoEntry;
						}
					}
					cont.AbsoluteEndTimestamp = end;

					// Example: start 100 bpm, TempoContinousFactor 0.8, TempoFactor 1 gives a
					// change of 20 bpm before scaling.
					var deltaInMeasurePerMeasure = cont.StartTempo * (1 - musicSheet.Rules.TempoContinousFactor) * cont.TempoFactor;

					// Temporary rule - factor: 2 -> 128 / 2 = 64; touches 64th-notes. Prohibit ridiculous speed up.
					deltaInMeasurePerMeasure *= (float)Math.Pow(Math.Max(0.6, Math.Min(cont.AbsoluteTimeSpan, 2) / 2), 0.25);
					cont.EndTempo = cont.StartTempo + deltaInMeasurePerMeasure;
				}
			}
			// This depends on cleanExpListStartingEntry having given the first entry an
			// instantaneous tempo at timestamp 0.
			musicSheet.DefaultStartTempoInBpm = timestampSortedTempoExpressionsList[0].InstantaniousTempo.QuarterBpm;
		}


		/// <summary>
		/// Makes sure the list starts at timestamp 0 with an instantaneous tempo that has a
		/// non-zero bpm. That bpm comes from the entry itself, then the sheet default, then
		/// moderato.
		/// </summary>
		private static float cleanExpListStartingEntry(MusicSheet ms, List<MultiTempoExpression> ExpList)
		{
			if (ExpList.Count == 0 || !ExpList[0].AbsoluteTimestamp.equals(new Fraction(0)))
			{
				var newMultiTempo = new MultiTempoExpression(ms.SourceMeasures[0], new Fraction(0));
				// If the list is empty or starts later than 0, a generated entry for the first
				// measure goes in front, which keeps the sort order.
				ExpList.Insert(0, newMultiTempo);
			}

			if (ExpList[0].InstantaniousTempo == null)
			{

				var newInstTempo = new InstantaniousTempoExpression(ExpList[0], 0, PlacementEnum.Above, 1, "*generated*")
				{
					TempoType = TempoEnum.metronomeMark
				};

				ExpList[0].addExpression(newInstTempo);
			}


			var instTempo = ExpList[0].InstantaniousTempo;
			if (instTempo.QuarterBpm != 0)
			{
				return instTempo.QuarterBpm;
			}


			if (instTempo.QuarterBpm == 0f && ms.DefaultStartTempoInBpm > 0f)
			{
				instTempo.QuarterBpm = ms.DefaultStartTempoInBpm;           // take second chance from DefaultStartTempo
			}

			if (instTempo.QuarterBpm == 0)
			{
				instTempo.QuarterBpm = DefaultValues[InstTempoEnum.moderato];
			}


			return instTempo.QuarterBpm;
		}

	}


	//////////////////////////////////////////////////////////////////////////
	//
	// sortieren der Tempo-Expressions
	// zuerst sortiert mit alter Methode (Zeitstempelvergleich)
	// dann aber, falls gleiche Zeitpunkte existieren, nach InstantaniousTempo, ContinousTempo
	//
	//////////////////////////////////////////////////////////////////////////

	public class myTempoSorter : IComparer<MultiTempoExpression>
	{
		public int Compare(MultiTempoExpression x, MultiTempoExpression y)
		{
			// zunaechst der Zeitstempel
			var retval = x.AbsoluteTimestamp.RealValue.CompareTo(y.AbsoluteTimestamp.RealValue);

			// Without this tiebreak, the order at a shared timestamp would decide which expression
			// survives the merge.
			if (retval == 0)
			{
				// dann Sort-Prioritaet. Until here: instantaneous before continuous
				var PX = calcSortPriority(x);
				var PY = calcSortPriority(y);
				retval = PX.CompareTo(PY);
			}
			return retval;
		}

		private int calcSortPriority(MultiTempoExpression z)
		{
			if (z.InstantaniousTempo != null) //instant
			{
				switch (z.InstantaniousTempo.TempoType)
				{
					case TempoEnum.metronomeMark:
						return 1;
					case TempoEnum.inst:
						return 2;
					case TempoEnum.change:
						switch (z.InstantaniousTempo.ChangeSubType)
						{
							case ChangeTempoEnum.accelerando:
							case ChangeTempoEnum.calando:
								return 3;
							case ChangeTempoEnum.tempoprimo:
								return 4;
						};
						return 5;
				}
				return 5;
			}
			// Entries with only a continuous tempo sort after every instantaneous one at the same
			// time.
			return 9; // undefined
		}
	}
}
