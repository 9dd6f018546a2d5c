/*
 * Tempo expression for a metronome mark that records its reference note length and either a BPM
 * text or a previous reference length. When no quarter tempo is passed, it works one out from
 * these, and ends at 100 if nothing usable results.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Logging;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.MusicalScore.VoiceData.Expressions;

using System;
using System.Reflection;
using System.Text.RegularExpressions;

namespace MusicalScore.VoiceData.Expressions
{
    public class MetronomeMark : InstantaniousTempoExpression
    {

        private bool parentheses;           // parantheses around the MetronomeMark

        public MetronomeMark(MultiTempoExpression parentMultiTempoExpression,
            Fraction refLength, string refBpmString = null, Fraction prevRefLength = null, float prevQuarterBpm = 0,
            PlacementEnum placement = PlacementEnum.Above, int staffNumber = 0,
            float quarterBpm = 0, bool parentheses = false)
            : base(parentMultiTempoExpression, quarterBpm, placement, staffNumber, "")
        {
            label = "";
            this.TempoType = TempoEnum.metronomeMark;
            this.placement = placement;
            this.staffNumber = staffNumber;
            this.parentMultiTempoExpression = parentMultiTempoExpression;
            this.RefLength = refLength;
            this.RefBpmString = refBpmString;
            this.PrevRefLength = prevRefLength;
            this.parentheses = parentheses;
            this.QuarterBpm = quarterBpm;

            // determine bpm value if it is not given
            if (quarterBpm == 0)
            {
                try
                {
                    // Reference length in quarter notes: an eighth (1/8) gives 0.5, a dotted
                    // quarter (3/8) gives 1.5; a null RefLength throws and lands in the catch
                    // below.
                    float length = RefLength.RealValue / 0.25f;
                    if (RefBpmString != null)
                    {
                        // The pattern needs at least two digits, optionally split by one comma or
                        // point, so "eighth=160" yields 160 and QuarterBpm 0.5 × 160 = 80, while a
                        // single-digit string leaves it at 0.
                        Match m = Regex.Match(RefBpmString, @"\d+[,\.]{0,1}\d+");
                        if (m.Success)
                        {
                            QuarterBpm = length * (float)SolnoLor.Common.Strings.StringToNumberConverter.toNumber(m.Value);
                        }
                    }
                    else if (PrevRefLength != null && prevQuarterBpm > 0)
                    {
                        // Scales the old tempo by the length ratio: previous quarter tempo 60 with
                        // reference half (1/2) against previous quarter (1/4) gives 2 × 60 = 120.
                        float prevLength = RefLength.RealValue / PrevRefLength.RealValue;
                        QuarterBpm = prevQuarterBpm * prevLength;
                    }
                }
                catch (Exception e)

                {
                    MethodBase mb = MethodInfo.GetCurrentMethod();
                    Logger.DefaultLogger.logError(SolnoLor.Common.Enums.LogLevel.ERROR, string.Format("{0}: {1}", mb.DeclaringType.Name, mb.Name), e);
                }
            }

            // Catches an unparsed text, a failed calculation or a negative result alike.
            if (QuarterBpm <= 0f)
            {
                QuarterBpm = 100; // Default Value
            }

        }
        
        public string RefBpmString { get; private set; }
        public Fraction RefLength { get; private set; }
        public Fraction PrevRefLength { get; private set; }
    }
}
