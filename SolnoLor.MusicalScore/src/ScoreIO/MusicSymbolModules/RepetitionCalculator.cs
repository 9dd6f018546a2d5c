/*
 * Builds the Repetition objects in musicSheet.Repetitions from a flat list of repetition
 * instructions. calculateRepetitions walks the instructions in sorted order and files each one in
 * its measure. It pairs bar lines and endings through a stack of open start lines, the repetition
 * still collecting endings, and the last repetition closed by a backward line. Afterwards it drops
 * groups of endings that have no backward jump, adds a forward jump and a pass count to every
 * repetition that has endings, and builds one more repetition for each D.C. or D.S. word. Helpers
 * read the sheet from a field that calculateRepetitions sets first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolnoLor.MusicalScore.MusicSource;
using SolnoLor.MusicalScore.VoiceData.Instructions;

namespace SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules
{
    /// <summary>
    /// Puts the read repetition instructions into their measures and builds the repetitions from
    /// them: repeat bar lines (a backward repeat without a forward one goes back to the start of
    /// the piece or to the measure after the previous repetition) with their endings, then the
    /// da capo / dal segno jumps with their fine or coda.
    /// </summary>
    public class RepetitionCalculator
    {
        private MusicSheet musicSheet;

        public void calculateRepetitions(MusicSheet musicSheet, List<RepetitionInstruction> repetitionInstructions)
        {
            this.musicSheet = musicSheet;
            // Instructions beyond the last measure are dropped so addToMeasure can index
            // SourceMeasures; the caller's list is neither filtered nor sorted.
            List<RepetitionInstruction> instructions = repetitionInstructions.Where(r => r.MeasureIndex < musicSheet.SourceMeasures.Count).ToList();
            instructions.Sort();
            // The top of the stack is the forward repeat that the next backward line or first
            // ending starts from.
            Stack<RepetitionInstruction> startLines = new Stack<RepetitionInstruction>();
            // openRepetition was opened by a beginning ending and is waiting for its backward
            // line; lastRepetition is the most recent repetition closed by a backward line.
            Repetition openRepetition = null, lastRepetition = null;
            // Start used when there is no forward repeat: 0 at first, then the measure after each
            // backward line.
            int sectionStart = 0;
            foreach (RepetitionInstruction instruction in instructions)
            {
                addToMeasure(instruction);
                switch (instruction.Type)
                {
                    case RepetitionInstructionEnum.StartLine:
                        startLines.Push(instruction);
                        break;
                    case RepetitionInstructionEnum.Ending:
                        Repetition endingRepetition = openRepetition ?? lastRepetition;
                        // A beginning ending opens a new repetition unless one is already open or
                        // it comes right after a closed repetition with endings, e.g. a "2."
                        // beginning at measure 8 joins the repetition ending at 7.
                        if (instruction.Alignment == AlignmentType.Begin && openRepetition == null &&
                            (lastRepetition == null || lastRepetition.NumberOfEndings == 0 || instruction.MeasureIndex != lastRepetition.EndIndex + 1))
                        {
                            endingRepetition = openRepetition = createRepetition(startLines.Count > 0 ? startLines.Peek() : null, sectionStart);
                        }
                        // An ending that no repetition can claim stays only in its measure.
                        if (endingRepetition == null)
                        {
                            break;
                        }
                        instruction.ParentRepetition = endingRepetition;
                        endingRepetition.EndIndex = Math.Max(endingRepetition.EndIndex, instruction.MeasureIndex);
                        if (instruction.Alignment == AlignmentType.Begin)
                        {
                            // An ending numbered "1, 2." maps both numbers to the same measure.
                            instruction.EndingIndices.ForEach(n => endingRepetition.EndingStartIndices[n] = instruction.MeasureIndex);
                        }
                        break;
                    case RepetitionInstructionEnum.BackJumpLine:
                        Repetition repetition = openRepetition;
                        // A backward line that falls inside the range of the last repetition's
                        // endings belongs to that repetition, e.g. a repeat at the end of a second
                        // ending.
                        if (repetition == null && lastRepetition != null && lastRepetition.NumberOfEndings > 0 &&
                            lastRepetition.EndingStartIndices.Values.Min() <= instruction.MeasureIndex && instruction.MeasureIndex <= lastRepetition.EndIndex)
                        {
                            repetition = lastRepetition;
                        }
                        if (repetition == null)
                        {
                            repetition = createRepetition(startLines.Count > 0 ? startLines.Peek() : null, sectionStart);
                        }
                        // Pops the start line only if it belongs to this repetition, so an
                        // unrelated outer start line stays available.
                        if (startLines.Count > 0 && startLines.Peek().ParentRepetition == repetition)
                        {
                            startLines.Pop();
                        }
                        repetition.BackwardJumpInstructions.Add(instruction);
                        repetition.EndIndex = Math.Max(repetition.EndIndex, instruction.MeasureIndex);
                        instruction.ParentRepetition = repetition;
                        openRepetition = null;
                        lastRepetition = repetition;
                        // A later backward repeat without a forward one goes back to the measure
                        // after this line.
                        sectionStart = instruction.MeasureIndex + 1;
                        break;
                }
            }
            // ToList takes a copy, so repetitions can be removed inside the loop.
            foreach (Repetition repetition in musicSheet.Repetitions.Where(r => r.NumberOfEndings > 0).ToList())
            {
                if (repetition.BackwardJumpInstructions.Count == 0)
                {
                    musicSheet.Repetitions.Remove(repetition);
                    continue;
                }
                // The forward jump sits at the end of the measure before the first ending: with
                // endings starting at 6 and 8 it goes at measure 5.
                repetition.ForwardJumpInstruction = new RepetitionInstruction(repetition.EndingStartIndices.Values.Min() - 1, RepetitionInstructionEnum.ForwardJump, AlignmentType.End, repetition);
                addToMeasure(repetition.ForwardJumpInstruction);
                // Pass count is the highest ending number, at least 2: endings 1, 2 and 3 give 3
                // passes.
                repetition.DefaultNumberOfRepetitions = repetition.UserNumberOfRepetitions = Math.Max(2, repetition.EndingStartIndices.Keys.Max());
            }
            // Jump types are picked by their numeric range in the enum, with Fine and ToCoda
            // excluded.
            foreach (RepetitionInstruction jump in instructions.Where(r => r.Type >= RepetitionInstructionEnum.DaCapo && r.Type <= RepetitionInstructionEnum.DaCapoAlCoda && r.Type != RepetitionInstructionEnum.Fine && r.Type != RepetitionInstructionEnum.ToCoda))
            {
                calculateJumpRepetition(jump, instructions);
            }
        }

        /// <summary>
        /// A D.C. goes back to the start, a D.S. to the last segno before it. "al Fine" (or a plain
        /// jump with a Fine) ends the piece at the Fine on the second pass; "al Coda" (or a plain
        /// jump with a To Coda) jumps from the To Coda to the coda.
        /// </summary>
        private void calculateJumpRepetition(RepetitionInstruction jump, List<RepetitionInstruction> instructions)
        {
            bool daCapo = jump.Type == RepetitionInstructionEnum.DaCapo || jump.Type == RepetitionInstructionEnum.DaCapoAlFine || jump.Type == RepetitionInstructionEnum.DaCapoAlCoda;
            // Without a segno at or before the jump, the repetition starts at measure 0, as for a
            // D.C.
            RepetitionInstruction segno = daCapo ? null : instructions.LastOrDefault(r => r.Type == RepetitionInstructionEnum.Segno && r.MeasureIndex <= jump.MeasureIndex);
            Repetition repetition = createRepetition(segno, 0);
            repetition.EndIndex = jump.MeasureIndex;
            repetition.BackwardJumpInstructions.Add(jump);
            jump.ParentRepetition = repetition;
            // A plain D.C. or D.S. allows both; "al Fine" only a Fine, "al Coda" only a coda.
            bool toFine = jump.Type != RepetitionInstructionEnum.DaCapoAlCoda && jump.Type != RepetitionInstructionEnum.DalSegnoAlCoda;
            bool toCoda = jump.Type != RepetitionInstructionEnum.DaCapoAlFine && jump.Type != RepetitionInstructionEnum.DalSegnoAlFine;
            // Only a Fine or To Coda with no parent yet is taken, so each serves one jump; when
            // both exist a Fine wins.
            RepetitionInstruction fine = toFine ? instructions.FirstOrDefault(r => r.Type == RepetitionInstructionEnum.Fine && r.ParentRepetition == null) : null;
            RepetitionInstruction toCodaInstruction = toCoda ? instructions.FirstOrDefault(r => r.Type == RepetitionInstructionEnum.ToCoda && r.ParentRepetition == null) : null;
            if (fine != null)
            {
                repetition.ForwardJumpInstruction = fine;
                // -2 is read as the end of the piece when the Fine is reached on the last pass.
                repetition.ForwardJumpTarget = -2;
            }
            else if (toCodaInstruction != null)
            {
                RepetitionInstruction coda = instructions.FirstOrDefault(r => r.Type == RepetitionInstructionEnum.Coda && r.MeasureIndex > toCodaInstruction.MeasureIndex);
                repetition.ForwardJumpInstruction = toCodaInstruction;
                // The target is the first coda after the To Coda; without one, playback continues
                // at the measure after the jump.
                repetition.ForwardJumpTarget = coda != null ? coda.MeasureIndex : jump.MeasureIndex + 1;
                if (coda != null)
                {
                    coda.ParentRepetition = repetition;
                }
            }
            if (repetition.ForwardJumpInstruction != null)
            {
                // Setting the parent marks the instruction as used for later jumps.
                repetition.ForwardJumpInstruction.ParentRepetition = repetition;
            }
        }

        private Repetition createRepetition(RepetitionInstruction startInstruction, int defaultStartIndex)
        {
            Repetition repetition = new Repetition(musicSheet);
            repetition.StartIndex = startInstruction != null ? startInstruction.MeasureIndex : defaultStartIndex;
            if (startInstruction != null)
            {
                startInstruction.ParentRepetition = repetition;
            }
            // Every repetition is registered at creation, which is why calculateRepetitions has to
            // remove ending groups that never get a backward jump.
            musicSheet.Repetitions.Add(repetition);
            return repetition;
        }

        private void addToMeasure(RepetitionInstruction instruction)
        {
            // Begin instructions go to the measure's first list and all others to its last list;
            // the index must be in range.
            var measure = musicSheet.SourceMeasures[instruction.MeasureIndex];
            (instruction.Alignment == AlignmentType.Begin ? measure.FirstRepetitionInstructions : measure.LastRepetitionInstructions).Add(instruction);
        }
    }
}
