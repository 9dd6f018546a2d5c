using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Interfaces;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Instructions;

namespace SolnoLor.MusicalScore.MusicSource
{
    /// <summary>
    /// A repeated section from StartIndex to EndIndex (indices into SourceMeasures): a repeat
    /// between bar lines, with its endings, or a da capo / dal segno jump. On reaching one of the
    /// BackwardJumpInstructions playback goes back to the start while the pass count is below
    /// UserNumberOfRepetitions; at the ForwardJumpInstruction it may jump to an ending, to the
    /// coda, or end the piece (fine).
    /// </summary>
    public class Repetition : PartListEntry, IRepetition
    {
        public Repetition(MusicSheet musicSheet) : base(musicSheet)
        {
        }

        public int StartIndex { get; set; }
        public int EndIndex { get; set; }
        public int DefaultNumberOfRepetitions { get; set; } = 2;
        public int UserNumberOfRepetitions { get; set; } = 2;
        public List<RepetitionInstruction> BackwardJumpInstructions { get; } = new List<RepetitionInstruction>();
        public RepetitionInstruction ForwardJumpInstruction { get; set; }

        /// <summary>
        /// Measure index where each ending starts, by ending number (1 for "1.").
        /// </summary>
        public SortedDictionary<int, int> EndingStartIndices { get; } = new SortedDictionary<int, int>();

        /// <summary>
        /// Measure index reached by the forward jump on the last pass (the coda), -2 to end the
        /// piece (fine), -1 when it only leads to endings.
        /// </summary>
        public int ForwardJumpTarget { get; set; } = -1;

        public int NumberOfEndings => EndingStartIndices.Count;
        public int FirstSourceMeasureNumber => getFirstSourceMeasure().MeasureNumber;
        public int LastSourceMeasureNumber => musicSheet.SourceMeasures[EndIndex].MeasureNumber;
        public Fraction AbsoluteTimestamp => getFirstSourceMeasure().AbsoluteTimestamp;

        public SourceMeasure getFirstSourceMeasure()
        {
            return musicSheet.SourceMeasures[StartIndex];
        }

        public int getBackwardJumpTarget()
        {
            return StartIndex;
        }

        /// <summary>
        /// Where the forward jump leads in the given pass (counting from 1): the start of the ending
        /// for this pass if that is not the next measure anyway, the coda or fine after the last
        /// pass; -1 to go on normally.
        /// </summary>
        public int getForwardJumpTargetForIteration(int iteration)
        {
            if (EndingStartIndices.Count > 0)
            {
                int target;
                if (!EndingStartIndices.TryGetValue(iteration, out target))
                {
                    return -1;
                }
                return target == ForwardJumpInstruction.MeasureIndex + 1 ? -1 : target;
            }
            return iteration >= UserNumberOfRepetitions ? ForwardJumpTarget : -1;
        }
    }
}
