/*
 * Scores a performance against the score frame by frame, using the storages built by the base
 * class. Each call to CalculateQualityFeedback locates the storage for the frame's sheet
 * timestamp. It then records one spectral and pitch-offset sample per tone expected at that moment
 * and validates every tone in the storages the timeline has moved past. Validation turns a tone's
 * samples into a pitch score, from the mean pitch offset after the detected onset, and a timing
 * score from the rhythm validator, then reports the batch through the base class callback.
 * EndReached validates what is left, ignoring tone end times.
 */
using SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.ExpectedTones;
using SolnoLor.AudioAnalysis.Algorithms.ToneFinding;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.Collections;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.PracticeSessions;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.MusicalScore.MusicParts;
using SolnoLor.MusicalScore.VoiceData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolnoLor.AudioAnalysis.Algorithms.QualityFeedback
{
    public class QualityFeedbackCalculator : AbstractQualityFeedbackCalculator
    {
        private RhythmValidator rhythmValidator;

        /// <summary>
        /// Cache for generateExpectedTones: the last quality tone list it saw and the predicted
        /// tones built from it.
        /// </summary>
        private List<QualityFeedbackTone> lastExpectedQtones = new List<QualityFeedbackTone>();
        private List<Tone> lastExpectedTones = new List<Tone>();

        /// <summary>
        /// Lowest and highest storage indexes any frame has mapped to; EndReached uses the highest
        /// as its upper bound.
        /// </summary>
        int minReachedPos = int.MaxValue;
        int maxReachedPos = 0;
        /// <summary>
        /// Grows to one below the current position and never shrinks.
        /// </summary>
        int maxValidatedPos = -1;
        /// <summary>
        /// Storage index of the previous frame. It is -1 before the first frame and after
        /// EndReached, which turns off the validation of passed storages.
        /// </summary>
        int prevEnrolledPos = -1;


        //the parameters used to normalize the signal-and-bgenergy
        float minSpectralToneEnergyThresh = 7;
        float maxSpectralToneEnergyThresh = 30;

        public QualityFeedbackCalculator(MusicPartManager musicPartManager, Fraction startPosition, Fraction extendToneLengthBy) :
            base(musicPartManager, startPosition, extendToneLengthBy)
        {
            // Frames look up storages from the first call on, so the timeline is built here before
            // anything else.
            createQualityFeedbackTones2();
            rhythmValidator = new RhythmValidator(extendToneLengthBy);
        }

        /// <summary>
        /// Updates the quality tone counters if necessary.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="playbackSettings"></param>
        public override void CalculateQualityFeedback(ToneFindingPipelineData data, PlaybackSettings playbackSettings)
        {
            bool exceededEnd;
            Fraction actualTimestamp = data.SheetTimestamp; // Use SCORE timestamp instead of the fft timestamp

            int currentPositionInExpectedTones = GetCurrentPositionInExpectedTones(actualTimestamp, out exceededEnd);

            minReachedPos = Math.Min(minReachedPos, currentPositionInExpectedTones);
            maxReachedPos = Math.Max(maxReachedPos, currentPositionInExpectedTones);

            // A position equal to Count means the timestamp is after every storage. Nothing is
            // sampled then, but passed storages are still validated below.
            if (currentPositionInExpectedTones < expectedTones.Count)
            {

                QualityFeedbackTonesTimestepStorage curStorage = expectedTones[currentPositionInExpectedTones];
                // Restricts the storage's tones to those whose extended start has been reached;
                // the following steps only look at that subset.
                curStorage.SetCurrentlyExpectedTones(actualTimestamp);

                if (curStorage.QualityFeedbackTones != null && curStorage.CurrentlyExpectedQTones.Count > 0)
                {
                    // Resetting runs before sampling, so a re-entered tone starts a fresh history
                    // with this frame's sample.
                    resetAlreadyEvaluatedTones(actualTimestamp, curStorage);

                    float backGrEnergy = calcSpectralEnergies(curStorage, data);
                    // Length of one analysis step in score time, converted from the step increment
                    // in milliseconds; it is stored with every sample.
                    Fraction timestepLength = playbackSettings.getDurationAsNoteDuration(data.Timestamp.incrementStepLengthMs, 1024);
                    addToneEntries(curStorage, actualTimestamp, timestepLength, backGrEnergy);
                }
            }


            /* If a tone has been validated, we have to validate all tones with a lower position, too.
             * As we go forward with the timeline it never happens that a tone is not validated when a
             * a tone with higher position is validated
             */

            if (prevEnrolledPos >= 0)
            {
                // Covers every storage from the previous position up to, but not including, the
                // current one. After a jump backwards this range is empty, so nothing is validated
                // in that frame.
                for (int i = prevEnrolledPos; i < currentPositionInExpectedTones; i++)
                {
                    validateTonesAndNotifyListeners(expectedTones[i], data.SheetTimestamp);
                }
            }

            prevEnrolledPos = currentPositionInExpectedTones;

            if (maxValidatedPos < currentPositionInExpectedTones - 1)
            {
                maxValidatedPos = currentPositionInExpectedTones - 1;
            }

        }

        /// <summary>
        /// A validated tone is reset when the timestamp lies in [Start − ext, End − ext), a window
        /// shifted back by the extension at both ends. Example: Start 1, End 2 and ext 1/8 give 7/8
        /// up to 15/8, so frames in the last eighth before End do not reset it.
        /// </summary>
        private void resetAlreadyEvaluatedTones(Fraction actualTimestamp, QualityFeedbackTonesTimestepStorage curStorage)
        {
            //Reset the tone if it has been evaluated already. This is just to prevent rapid sound alternation. 
            foreach (QualityFeedbackTone tone in curStorage.QualityFeedbackTones)
            {
                if (!tone.HasBeenAlreadyBeenValidated)
                {
                    continue;
                }
                if (actualTimestamp >= (Fraction.minus(tone.Start, extendToneLengthBy)) &&
                    actualTimestamp < (Fraction.minus(tone.End, extendToneLengthBy)))
                {
                    tone.reset();
                }
            }
        }

        /// <summary>
        /// This method calculates the remaining quality tones at the end.
        /// </summary>
        public override void EndReached()
        {
            // Validates with endReached set, so tones still sounding are scored too. The range
            // ends at the highest position ever reached, clipped to the last index. If the last
            // position is already past the last storage, the loop does nothing.
            if (prevEnrolledPos >= 0)
            {
                int maxPos = Math.Min(expectedTones.Count - 1, maxReachedPos);
                for (int l = prevEnrolledPos; l <= maxPos; l++)
                {
                    // With endReached true the timestamp plays no part in the end check; it is
                    // only handed on to listeners.
                    validateTonesAndNotifyListeners(expectedTones[l], new Fraction(0, 1, 0, true), true);
                }
            }
            // Resetting to -1 stops a following frame from validating from the old position.
            prevEnrolledPos = -1;
        }

        private List<IQualityFeedbackTone> validateTonesAndNotifyListeners(QualityFeedbackTonesTimestepStorage pastStorage,
            Fraction actualTimestamp,
            bool endReached = false)
        {
            // Listeners are called only when at least one tone was newly validated, because
            // validateTones returns null otherwise.
            List<IQualityFeedbackTone> validatedQtones = validateTones(pastStorage, actualTimestamp, endReached);
            if (QualityFeedbackCalculationIterationFinished != null && validatedQtones != null)
            {
                QualityFeedbackCalculationIterationFinished(validatedQtones, actualTimestamp);
            }
            return validatedQtones;
        }


        private List<IQualityFeedbackTone> validateTones(QualityFeedbackTonesTimestepStorage pastStorage,
            Fraction actualTimestamp,
            bool endReached = false)
        {
            // A tone is validated at most once until it is reset. Three kinds of tone are skipped:
            // those outside the selection, those still sounding at actualTimestamp unless
            // endReached is set, and those already validated. A skipped unfinished tone is left
            // for a later storage holding it, or for EndReached.
            if (pastStorage.QualityFeedbackTones == null)
            {
                return null;
            }

            List<IQualityFeedbackTone> info = null;
            foreach (QualityFeedbackTone tone in pastStorage.QualityFeedbackTones)
            {
                if (tone.BasicExpectedTone.StartTimestamp < musicPartManager.MusicSheet.SelectionStart ||
                    (musicPartManager.MusicSheet.SelectionEnd != null && tone.BasicExpectedTone.StartTimestamp >= musicPartManager.MusicSheet.SelectionEnd))
                {
                    continue;
                }

                if (actualTimestamp < tone.End && !endReached)
                {
                    continue;
                }

                if (tone.HasBeenAlreadyBeenValidated)
                {
                    continue;
                }

                tone.HasBeenAlreadyBeenValidated = true;

                if (tone.TimestepValues.Count == 0)
                {
                    //no pitch detected when tone should have been audible
                    tone.PitchScore = 0;
                    tone.TimingScore = 0;
                }
                else
                {
                    // Without a detected onset the scores keep their earlier values, which are 0
                    // for a new or reset tone. The tone still counts as validated and is reported.
                    RhythmValidator.OnsetSearchResult osr = rhythmValidator.validateQualityFeedbackTone(tone);
                    if (osr.HasOnset)
                    {
                        //get pitch deviation
                        float pitchDeviation = calcPitchDeviation(tone, osr);
                        tone.PitchScore = calcPitchScore(pitchDeviation);
                        tone.TimingScore = osr.OnsetScore;
                    }
                }

                info = info == null ? new List<IQualityFeedbackTone>() : info;
                info.Add(tone);
            }

            return info;
        }

        private void addToneEntries(QualityFeedbackTonesTimestepStorage curStorage,
            Fraction currentTimestamp,
            Fraction timestepLength,
            float backGrEnergy)
        {
            //for each currently expected tone, we add a new entry to its history
            foreach (QualityFeedbackTone tone in curStorage.CurrentlyExpectedQTones)
            {
                //storage element including all necessary time-related details, also used as IComparer for sorting
                QualityFeedbackTone.TimestepResult result = new QualityFeedbackTone.TimestepResult(
                    currentTimestamp,
                    timestepLength,
                    tone.CurrentSpectralSignal,
                    tone.CurrentPitchOffset);
                // Samples are inserted in timestamp order, with the TimestepResult itself as
                // comparer; the sample indexes in calcPitchDeviation depend on that order.
                CollectionUtils.addSorted(tone.TimestepValues, result, result, true);
            }
        }


        /// <summary>
        /// Compares by reference, element by element, so a new list holding the same tones in the
        /// same order counts as equal.
        /// </summary>
        private bool isEqualToLastList(List<QualityFeedbackTone> expectedQtones)
        {
            if (lastExpectedQtones.Count != expectedQtones.Count)
            {
                return false;
            }
            for (int i = 0; i < expectedQtones.Count; i++)
            {
                if (lastExpectedQtones[i] != expectedQtones[i])
                {
                    return false;
                }
            }
            return true;
        }

        private List<Tone> generateExpectedTones(List<QualityFeedbackTone> expectedQtones, float highFrequencyCutoff)
        {


            List<Tone> expectedTones;

            // Predicted tones are rebuilt only when the expected quality tones change; otherwise
            // the cached list is returned as is.
            if (isEqualToLastList(expectedQtones))
            {
                expectedTones = lastExpectedTones;
            }
            else
            {
                expectedTones = new List<Tone>();

                foreach (QualityFeedbackTone qtone in expectedQtones)
                {
                    Tone expTone = qtone.GetPredictedTone(highFrequencyCutoff);

                    expectedTones.Add(expTone);

                }
                // The caller's list object itself is stored as the cache key, so later changes to
                // that list also change the next comparison.
                lastExpectedQtones = expectedQtones; lastExpectedTones = expectedTones;
            }


            return expectedTones;
        }

        /// <summary>
        /// Calculates the energy sum for tones and bg.
        /// </summary>
        /// <param name="curTones"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private float calcSpectralEnergies(QualityFeedbackTonesTimestepStorage curTones,
            ToneFindingPipelineData data)
        {

            // The tone finder receives the frame and the currently expected tones and returns the
            // background energy. Tone energy is then the sum of each tone's CurrentSpectralSignal
            // as it stands after that call.
            float backGrEnergy = AbstractToneFinder.CalculateToneAndBgEnergy(data, curTones.CurrentlyExpectedQTones);

            float toneEnergy = curTones.CurrentlyExpectedQTones.Sum(tone => tone.CurrentSpectralSignal);

            // Both sums only grow; nothing in this class resets them.
            SummedSignalEnergy += toneEnergy;
            SummedBgEnergy += backGrEnergy;

            return backGrEnergy;
        }

        private float calcPitchDeviation(QualityFeedbackTone qtone, RhythmValidator.OnsetSearchResult res)
        {
            // The averaging window runs from the onset sample to the next possible onset if one
            // was found, else to the onset time plus the note's playback length, compared as real
            // values. Within it only samples louder than half the onset's signal count. Example:
            // onset signal 10 and later signals 8, 4 and 6 use the onset sample plus the 8 and 6
            // samples.
            var list = qtone.TimestepValues;
            float end = list[res.OnsetIndex].Timestamp.RealValue + qtone.ParentNote.PlaybackLength.RealValue;

            if (res.HasNextPossibleOnset)
            {
                end = list[res.NextPossibleOnsetIndex].Timestamp.RealValue;
            }

            float deviationSum = 0;
            int deviationCounter = 0;

            float onsetHeightThresh = list[res.OnsetIndex].SpectralSignal;

            for (int i = res.OnsetIndex; i < list.Count; i++)
            {
                var qt = list[i];
                if (qt.Timestamp.RealValue > end)
                {
                    break;
                }

                if (qt.SpectralSignal > onsetHeightThresh * 0.5)
                {
                    deviationSum += qt.PitchOffset;
                    deviationCounter++;
                }
            }

            // Returns 0 when no sample passes, which calcPitchScore turns into a full pitch score
            // of 1.
            if (deviationCounter == 0)
            {
                return 0;
            }

            return deviationSum / deviationCounter;

        }

        private float calcPitchScore(float pitchDeviation)
        {
            // Linear fall-off: deviation 0 gives 1, 0.35 gives 0.5, and 0.7 or more in either
            // direction gives 0.
            var score = 1 - Math.Min(1, Math.Abs(pitchDeviation) / 0.7f);

            return score;
        }
    }
}
