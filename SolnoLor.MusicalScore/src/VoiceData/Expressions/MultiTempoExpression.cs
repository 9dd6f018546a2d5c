/*
 * Collects the tempo expressions at one timestamp of a source measure. addExpression skips labels
 * that are already present and keeps at most one instantaneous tempo and one continuous tempo in
 * their properties. Every accepted expression is recorded in EntriesList, where a metronome mark
 * at the end stays last. The clear methods drop only the properties, not the entries, and
 * CompareTo orders instances across the whole score by absolute position.
 */
using System;
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.Common.Enums;

namespace SolnoLor.MusicalScore.VoiceData.Expressions
{
    public class MultiTempoExpression : IComparable<MultiTempoExpression>
    {
        public List<TempoExpressionEntry> EntriesList { get; } = new List<TempoExpressionEntry>();

        /// <summary>
        /// Creates a multi tempo expression.
        /// </summary>
        /// <param name="sourceMeasure">The source measure of the expressions.</param>
        /// <param name="timestamp">The timestamp of the expressions.</param>
        public MultiTempoExpression(SourceMeasure sourceMeasure, Fraction timestamp)
        {
            SourceMeasureParent = sourceMeasure;
            Timestamp = timestamp;
        }
        public Fraction Timestamp { get; }
        /// <summary>
        /// Measure start plus the measure-relative Timestamp, for example 2 + 3/4 = 11/4;
        /// SourceMeasureParent must be set.
        /// </summary>
        public Fraction AbsoluteTimestamp { get { return Fraction.plus(SourceMeasureParent.AbsoluteTimestamp, Timestamp); } }
        public SourceMeasure SourceMeasureParent { get; set; }

        /// <summary>
        /// Contains the label, e.g. Allegro, Andante, etc.
        /// </summary>
        public InstantaniousTempoExpression InstantaniousTempo { get; private set; }
        /// <summary>
        /// Contains either accelerando or ritardando.
        /// </summary>
        public ContinuousTempoExpression ContinuousTempo { get; private set; }
        /// <summary>
        /// The combined tempo label, as it should be printed.
        /// </summary>
        public string CombinedExpressionsText { get; set; }

        /// <summary>
        /// Returns Above when the list is empty or the first entry is of neither tempo type.
        /// </summary>
        public PlacementEnum getPlacementOfFirstEntry()
        {
            PlacementEnum placement = PlacementEnum.Above;

            if (EntriesList.Count > 0)
            {
                if (EntriesList[0].Expression is InstantaniousTempoExpression)
                {
                    placement = ((InstantaniousTempoExpression)EntriesList[0].Expression).Placement;
                }
                else if (EntriesList[0].Expression is ContinuousTempoExpression)
                {
                    placement = ((ContinuousTempoExpression)EntriesList[0].Expression).Placement;
                }
            }

            return placement;
        }

        /// <summary>
        /// The style comes from the argument, not from EntriesList: Bold for an instantaneous
        /// tempo, Italic for a continuous one, and Regular otherwise.
        /// </summary>
        public Common.Enums.FontStyles getFontstyleOfFirstEntry(AbstractTempoExpression expression)
        {
            Common.Enums.FontStyles fontStyles = Common.Enums.FontStyles.Regular;

            if (expression is InstantaniousTempoExpression)
            {
                fontStyles = Common.Enums.FontStyles.Bold;
            }
            else if (expression is ContinuousTempoExpression)
            {
                fontStyles = Common.Enums.FontStyles.Italic;
            }

            return fontStyles;
        }

        public void addExpression(AbstractTempoExpression abstractTempoExpression, string prefix = "")
        {
            // Duplicates are detected by label alone, so a second "Allegro" is ignored entirely
            // even if its placement or type differs.
            if (checkIfAlreadyExists(abstractTempoExpression))
                return;

            if (abstractTempoExpression is InstantaniousTempoExpression)
            {
                // The first instantaneous tempo is kept, except that an instantaneous tempo that
                // is a MetronomeMark always takes over the property.
                if (InstantaniousTempo == null || abstractTempoExpression is global::MusicalScore.VoiceData.Expressions.MetronomeMark)
                {
                    InstantaniousTempo = (InstantaniousTempoExpression)abstractTempoExpression;
                }
            }
            else if (abstractTempoExpression is ContinuousTempoExpression)
            {
                // A later continuous tempo replaces an earlier one.
                ContinuousTempo = (ContinuousTempoExpression)abstractTempoExpression;
            }

            TempoExpressionEntry entry = new TempoExpressionEntry();

            entry.Prefix = prefix;
            entry.Expression = abstractTempoExpression;
            entry.Label = abstractTempoExpression.Label;

            // Keeps a trailing MetronomeMark last: with [Allegro, MetronomeMark], adding "rit."
            // gives [Allegro, rit., MetronomeMark].
            if (EntriesList.Count > 0 && EntriesList[EntriesList.Count - 1].Expression is global::MusicalScore.VoiceData.Expressions.MetronomeMark)
            {
                EntriesList.Insert(EntriesList.Count - 1, entry);
            }
            else
            {
                EntriesList.Add(entry);
            }
        }

        /// <summary>
        /// Only the property is cleared; the entry stays in EntriesList and still blocks adding
        /// another expression with the same label.
        /// </summary>
        public void clearInstantaniousTempo()
        {
            InstantaniousTempo = null;
        }
        public void clearContinuousTempo()
        {
            ContinuousTempo = null;
        }

        /// <summary>
        /// Uses plain string equality, so a difference in case or a trailing dot makes labels
        /// differ, and two null labels match.
        /// </summary>
        private bool checkIfAlreadyExists(AbstractTempoExpression abstractTempoExpression)
        {
            foreach (TempoExpressionEntry entry in EntriesList)
            {
                if (entry.Label == abstractTempoExpression.Label)
                    return true;
            }
            return false;
        }

        public int CompareTo(MultiTempoExpression other)
        {
            // Uses absolute timestamps, so instances from different measures sort by their
            // position in the score.
            if (AbsoluteTimestamp.RealValue > other.AbsoluteTimestamp.RealValue)
                return 1;
            else if (AbsoluteTimestamp.RealValue < other.AbsoluteTimestamp.RealValue)
                return -1;
            else
                return 0;
        }
    }

    public class TempoExpressionEntry
    {
        public string Prefix;
        public AbstractTempoExpression Expression;
        public string Label;
    }
}
