/*
 * Finds where a monitored tone actually begins within its per-timestep spectral signal, then
 * scores that onset's timing. validateIpmTone scans the timesteps for sharp rises and ranks the
 * candidates by how close they are to the timestep nearest the tone's notated start. It scores the
 * winner by its time difference from that timestep and also reports the next separate candidate
 * after it. The constructor's tolerance and the two ratio thresholds are the only shared state.
 */
using System.Collections.Generic;
using System.Linq;
using SolnoLor.Common.Collections;
using SolnoLor.Common.DataObjects;
using System;

namespace SolnoLor.AudioAnalysis.Algorithms.InstantPitchMonitoring
{
    public class IpmRhythmValidator
    {
        Fraction rhythmValidationIncreaseTime;
        /// <summary>
        /// A candidate's previous sample must be below this fraction of its own signal, and its
        /// next sample must be at or above postToMaxRatioThresh of it.
        /// </summary>
        float preToMaxRatioThresh = 0.5f;
        float postToMaxRatioThresh = 0.5f;

        public IpmRhythmValidator(Fraction rhythmValidationIncreaseTime)
        {
            this.rhythmValidationIncreaseTime = rhythmValidationIncreaseTime;
        }

        /// <summary>
        /// Needs at least one timestep, since Max throws on an empty sequence. Example with signals
        /// 0.1, 0.2, 1.0, 0.9: the threshold is 0.1. Index 1 has a ratio before of 0.5, which is
        /// not below 0.5, so it is rejected. Index 2 has ratios 0.2 and 0.9, so it becomes a
        /// candidate.
        /// </summary>
        public OnsetSearchResult validateIpmTone(IpmTone qfTone)
        {
            var avgMaxOffset = 3;
            // A window of 3 gives 1 here, so each sample is compared with one neighbour on each
            // side. The loop skips the first and last timestep so that the window stays inside the
            // list.
            var avgMaxHalfOffset = (int)Math.Floor(avgMaxOffset / 2f);
            var possibleOnsets = new List<Onset>();

            var maxPitchSignal = qfTone.TimestepValues.Max(toneTimeStep => toneTimeStep.SpectralSignal);
            var relativeOnsetSignalThreshold = maxPitchSignal * 0.1f;
            for (var i = avgMaxHalfOffset; i < qfTone.TimestepValues.Count - avgMaxHalfOffset; i++)
            {
                if (qfTone.TimestepValues[i].SpectralSignal < relativeOnsetSignalThreshold)
                    continue;
                float avgPreMax = 0f, avgPostMax = 0f;
                for (var j = i - avgMaxHalfOffset; j < i; j++)
                {
                    avgPreMax += qfTone.TimestepValues[j].SpectralSignal;
                }
                for (var j = i + 1; j <= i + avgMaxHalfOffset; j++)
                {
                    avgPostMax += qfTone.TimestepValues[j].SpectralSignal;
                }
                avgPreMax /= avgMaxHalfOffset;
                avgPostMax /= avgMaxHalfOffset;

                var max = qfTone.TimestepValues[i].SpectralSignal;

                var ratioPre = avgPreMax / max;
                var ratioPost = avgPostMax / max;

                if (ratioPre < preToMaxRatioThresh && ratioPost >= postToMaxRatioThresh)
                {
                    possibleOnsets.Add(new Onset(i, qfTone.TimestepValues[i].SpectralSignal, ratioPre, ratioPost));
                }
            }

            var expectedOnsetIndex = getExpectedOnsetIndex(qfTone);

            float score = 0, timingError = 0;
            var bestOnsetIndexInOnsetList = CollectionUtils.getIndexOfMaxElement(possibleOnsets, onset => getOnsetComparisonScore(onset, expectedOnsetIndex));
            var nextPossibleOnsetIndex = getNextPossibleOnsetIndex(bestOnsetIndexInOnsetList, possibleOnsets);
            if (bestOnsetIndexInOnsetList >= 0)
            {
                var scores = getOnsetScore(possibleOnsets[bestOnsetIndexInOnsetList], qfTone, expectedOnsetIndex);
                score = scores.Item1;
                timingError = scores.Item2;
            }

            var onsetIndex = -1;
            if (bestOnsetIndexInOnsetList >= 0)
            {
                onsetIndex = possibleOnsets[bestOnsetIndexInOnsetList].Index;
            }
            else if (maxPitchSignal > 0) // No Onset found -> guess
            {
                // With no candidate but some nonzero signal, the expected timestep becomes the
                // onset with a fixed score of 0.75 and zero timing error. With all-zero signal the
                // index stays -1 and the score stays 0.
                onsetIndex = expectedOnsetIndex;
                score = 0.75f;
            }

            var result = new OnsetSearchResult(onsetIndex, nextPossibleOnsetIndex >= 0 ? possibleOnsets[nextPossibleOnsetIndex].Index : -1, score, timingError);

            return result;
        }

        /// <summary>
        /// Example: with a tolerance of 0.25 and an onset 0.125 late, the score is 1 -
        /// 0.015625/0.0625 = 0.75. A difference of 0.25 or more either way scores 0. The signed
        /// difference is returned as the second item.
        /// </summary>
        private System.Tuple<float,float> getOnsetScore(Onset onset, IpmTone qfTone, int expectedOnsetIndex)
        {
            var timeDifference = qfTone.TimestepValues[onset.Index].Timestamp.RealValue -
                qfTone.TimestepValues[expectedOnsetIndex].Timestamp.RealValue;

            var score = Math.Max(0, 1 - (timeDifference * timeDifference) /
                                (rhythmValidationIncreaseTime.RealValue * rhythmValidationIncreaseTime.RealValue));

            return new System.Tuple<float, float>(score, timeDifference);
        }

        /// <summary>
        /// Ranks candidates only by their distance in timesteps from the expected index: a distance
        /// of 0 gives 2, 5 gives 1.5 and 10 gives 1.25.
        /// </summary>
        private float getOnsetComparisonScore(Onset onset, int expectedOnsetIndex)
        {
            var timingError = 5f;
            var x = Math.Abs(onset.Index - expectedOnsetIndex);
            var d = 1 + Math.Pow(2, -(x / timingError));
            var score = (float)d;
            return score;
        }


        /// <summary>
        /// Walks forward while the distance from the tone's start does not grow. With ascending
        /// timestamps this returns the closest timestep, taking the later one on a tie. An empty
        /// list gives 0.
        /// </summary>
        private int getExpectedOnsetIndex(IpmTone qfTone)
        {
            var minDist = float.MaxValue;
            var index = 0;
            for (var i = 0; i < qfTone.TimestepValues.Count; i++)
            {
                var currDist = Math.Abs(qfTone.Start.RealValue - qfTone.TimestepValues[i].Timestamp.RealValue);
                if (currDist > minDist)
                {
                    break;
                }
                minDist = currDist;
                index = i;
            }
            return index;
        }

        /// <summary>
        /// Skips candidates that directly follow each other as one rise. With indices 4, 5 and 9
        /// and the best at position 0, the step from 4 to 5 is skipped and position 2 is returned.
        /// </summary>
        private int getNextPossibleOnsetIndex(int bestOnsetIndexInOnsetList, List<Onset> possibleOnsets)
        {
            for (var i = bestOnsetIndexInOnsetList; i < possibleOnsets.Count - 1; i++)
            {
                if (possibleOnsets[i+1].Index - possibleOnsets[i].Index > 1)
                {
                    return i + 1;
                }
            }
            return -1;
        }
        
        public struct OnsetSearchResult
        {
            public int OnsetIndex;
            public int NextPossibleOnsetIndex;
            public float OnsetScore;
            public float TimingError;

            public OnsetSearchResult(int onsetIndex, int nextPossibleOnsetIndex, float onsetScore, float timingError)
            {
                this.OnsetIndex = onsetIndex;
                NextPossibleOnsetIndex = nextPossibleOnsetIndex;
                this.OnsetScore = onsetScore;
                TimingError = timingError;
            }

            public bool HasOnset { get { return OnsetIndex >= 0; } }
            public bool HasNextPossibleOnset { get { return NextPossibleOnsetIndex >= 0; } }
        }


        private struct Onset
        {
            public readonly int Index;
            public readonly float MaxValue;
            public readonly float MaxToPreRatio;
            public readonly float MaxToPostRatio;

            public Onset(int index, float maxValue, float maxToPreRatio, float maxToPostRatio)
            {
                Index = index;
                MaxValue = maxValue;
                MaxToPreRatio = maxToPreRatio;
                MaxToPostRatio = maxToPostRatio;
            }
        }
    }
}
