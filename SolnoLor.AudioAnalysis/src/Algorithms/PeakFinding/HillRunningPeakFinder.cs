/*
 * Finds spectral peaks by walking the derivative of the noise-corrected amplitude bin by bin. It
 * tracks whether the signal has risen far enough above the last local minimum (isOverPeak) or
 * fallen far enough below the last maximum (isOverValley). When the slope turns from falling to
 * rising after such an excursion, it fits lines through the steepest rising and falling bins. It
 * then takes the points where those lines reach minValue, and where they cross each other, as
 * fractional start, stop and apex indices, and records a PeakHypothesis. createPeakHypothesis
 * flags strong peaks and prunes nearby weaker hypotheses as each one is added. After the scan, the
 * surviving hypotheses pass through the base createPeak and are appended to the shared peaks list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Parametrization;

namespace SolnoLor.AudioAnalysis.Algorithms.PeakFinding
{
    public class HillRunningPeakFinder : AbstractSpectralPeakFinder
    {
        public HillRunningPeakFinder(Parameters parameters) : base(parameters)
        {
        }

        /// <summary>
        /// Any exception is logged and swallowed. The returned list then holds only the peaks added
        /// before the failure.
        /// </summary>
        protected override List<SpectralPeak> findPeaks(float[] amplitudeData, float[] phaseData, uint peakFinderLowLimit, uint peakFinderHighLimit)
        {
            float threshold;
            float derivativeStopThreshold;
            int minimumIndex = (int)lowCutoffIndex;
            int leftIndex = (int)lowCutoffIndex;
            float minValue = amplitudeData[minimumIndex];
            float maxValue = 0;
            // -1 marks that no maximum has been seen yet; the valley test requires maximumIndex >
            // 0.
            int maximumIndex = -1;
            float currentMaximumSlope = 0;
            float currentMinimumSlope = 0;
            int rightMaximumSlopeIndex = -1;
            int rightMinimumSlopeIndex = -1;
            bool isOverPeak = false;
            bool isOverValley = false;
            List<PeakHypothesis> possiblePeaks = new List<PeakHypothesis>();
            try
            {
                for (int i = (int)lowCutoffIndex; i < highCutoffIndex; i++)
                {
                    // The threshold adapts to each bin: the median slope magnitude there, scaled
                    // by the configured threshold.
                    threshold = averageDerivativeBuffer[i] * this.threshold;
                    // The 1.5x value is used only to classify a hypothesis as strong.
                    derivativeStopThreshold = threshold * 1.5f;
                    float deriv = derivativeBuffer[i];
                    // Reading bin i - 1 is valid because lowCutoffIndex is at least 2. Math.Sign
                    // of 0 is 0, so a flat bin followed by a rise also counts as a change.
                    bool signChange = Math.Sign(deriv) != Math.Sign(derivativeBuffer[i - 1]);
                    // A zero derivative falls into the falling branch below.
                    if (deriv > 0)
                    {
                        /* State changed to rising */
                        if (signChange)
                        {
                            float prevAmpltude = amplitudeData[i - 1];
                            float amplitude = amplitudeData[i];
                            if (isOverPeak)
                            {
                                // Rise and fall heights of the peak just passed. For example, min
                                // 10, max 30 and a current bin of 16 give 20 and 14; since 14 >
                                // 0.6 * 20, the peak is accepted.
                                float lastPeakRunningHeight = maxValue - minValue;
                                float actualPeakHeight = maxValue - prevAmpltude;
                                bool slopeLargeEnough = actualPeakHeight > 0.2 * lastPeakRunningHeight;
                                bool slopeLargerThanHalf = actualPeakHeight > 0.6 * lastPeakRunningHeight;
                                float leftSlopeOfPeak = (amplitude - prevAmpltude) / actualPeakHeight;
                                bool leftSlopeWithinRange = slopeLargeEnough && leftSlopeOfPeak > 0.9f && leftSlopeOfPeak < 2.0f;
                                if (slopeLargerThanHalf)
                                {
                                    // This is where the line through the steepest rising bin drops
                                    // to minValue. For example, slope 4 at bin 20 with amplitude
                                    // 30 and minValue 10 gives 20 + (10 - 30) / 4 = 15; this value
                                    // becomes the hypothesis start index.
                                    float rightStopIndex = (currentMaximumSlope * rightMaximumSlopeIndex + minValue - amplitudeData[rightMaximumSlopeIndex]) / currentMaximumSlope;
                                    // The same calculation for the steepest falling slope,
                                    // anchored one bin before it. For example, slope -5 and
                                    // amplitude 25 at bin 23 give 23 + (10 - 25) / -5 = 26; this
                                    // value becomes the stop index.
                                    float startHeight = (currentMinimumSlope * (rightMinimumSlopeIndex - 1) + minValue - amplitudeData[rightMinimumSlopeIndex - 1]) / currentMinimumSlope;
                                    // This is the index where the two lines intersect, not an
                                    // amplitude. For example, amplitude 30 at bin 20 with slope 4,
                                    // and amplitude 20 at bin 24 with slope -5, give (20 - 30 + 80
                                    // + 120) / 9 ≈ 21.1.
                                    float peakMaxAmplitude = (amplitudeData[rightMinimumSlopeIndex] - amplitudeData[rightMaximumSlopeIndex] + currentMaximumSlope * rightMaximumSlopeIndex - currentMinimumSlope * rightMinimumSlopeIndex) / (currentMaximumSlope - currentMinimumSlope);
                                    if (rightStopIndex > 0)
                                    {
                                        // Argument order: minValue, maxValue and the current bin's
                                        // left neighbour are the amplitudes; the start, apex and
                                        // stop indices follow them.
                                        createPeakHypothesis(possiblePeaks, minValue, maxValue, prevAmpltude, rightStopIndex, peakMaxAmplitude, startHeight, derivativeStopThreshold);
                                        isOverPeak = false;
                                        leftIndex = i - 1;
                                    }
                                }
                            }
                            else if (isOverValley)
                            {
                                // Valley branch: search back from the steepest rise for a
                                // single-bin step larger than 60% of the drop from the maximum.
                                float height = maxValue - amplitudeData[i - 1];
                                for (int j = rightMaximumSlopeIndex - 1; j >= leftIndex; j--)
                                {
                                    float val = amplitudeData[j];
                                    if (j == leftIndex)
                                    {
                                        // At the left boundary the value is scaled by the ratio of
                                        // its right neighbour to the sum of both neighbours; this
                                        // reads bin j - 1.
                                        val = val * (amplitudeData[j + 1] / (amplitudeData[j + 1] + amplitudeData[j - 1]));
                                    }

                                    if (amplitudeData[j + 1] - val > 0.6 * height)
                                    {
                                        float rightStopIndex = (currentMaximumSlope * rightMaximumSlopeIndex + minValue - amplitudeData[rightMaximumSlopeIndex]) / currentMaximumSlope;
                                        // Unlike the peak branch, the falling line here is
                                        // anchored at rightMinimumSlopeIndex itself.
                                        float startHeight = (currentMinimumSlope * rightMinimumSlopeIndex + minValue - amplitudeData[rightMinimumSlopeIndex]) / currentMinimumSlope;
                                        float peakMaxAmplitude = (amplitudeData[rightMinimumSlopeIndex] - amplitudeData[rightMaximumSlopeIndex] + currentMaximumSlope * rightMaximumSlopeIndex - currentMinimumSlope * rightMinimumSlopeIndex) / (currentMaximumSlope - currentMinimumSlope);
                                        if (rightStopIndex > 0)
                                        {
                                            createPeakHypothesis(possiblePeaks, minValue, maxValue, prevAmpltude, rightStopIndex, peakMaxAmplitude, startHeight, derivativeStopThreshold);
                                        }
                                        // leftIndex advances even when the hypothesis is rejected.
                                        leftIndex = i - 1;
                                        break;
                                    }
                                }
                                isOverValley = false;
                            }

                            // A new rising run starts at the local minimum i - 1. Slope and
                            // maximum tracking restart from the first rising step;
                            // rightMinimumSlopeIndex keeps its old value.
                            if (!isOverPeak)
                            {
                                maximumIndex = i;
                                maxValue = amplitudeData[maximumIndex];
                                minimumIndex = i - 1;
                                minValue = amplitudeData[minimumIndex];
                                currentMaximumSlope = maxValue - minValue;
                                rightMaximumSlopeIndex = i;
                                currentMinimumSlope = 0;
                            }
                        }

                        if (!isOverPeak)
                        {
                            float diff = amplitudeData[i] - minValue;
                            // The required rise shrinks with distance from the minimum. For
                            // example, 1 bin gives a factor of 1.0, and 6 bins give 1 / 1.5 ≈
                            // 0.667.
                            float correctionValue = 1 / (0.9f + 0.1f * (i - minimumIndex));
                            // The noise-corrected amplitude must also exceed 1.5 times the current
                            // noise floor.
                            if (diff > threshold * correctionValue && amplitudeData[i] > 1.5f * noiseLevelBuffer[i])
                            {
                                isOverPeak = true;
                            }
                        }

                        if (deriv > currentMaximumSlope)
                        {
                            currentMaximumSlope = deriv;
                            rightMaximumSlopeIndex = i;
                        }

                        if (maxValue < amplitudeData[i])
                        {
                            maxValue = amplitudeData[i];
                            maximumIndex = i;
                        }
                    }
                    else
                    {
                        if (!isOverPeak)
                        {
                            // A valley is only considered within 4 bins after the maximum.
                            if (!isOverValley && i - maximumIndex < 4)
                            {
                                float diff = maxValue - amplitudeData[i];
                                float correctionValue = 1 / (0.9f + 0.1f * (i - maximumIndex));
                                if (maximumIndex > 0 && diff > threshold * correctionValue && amplitudeData[i] > 1.5f * noiseLevelBuffer[i])
                                {
                                    isOverValley = true;
                                }
                            }
                        }
                        // currentMinimumSlope tracks the most negative derivative of the current
                        // descent.
                        if (deriv < currentMinimumSlope)
                        {
                            currentMinimumSlope = deriv;
                            rightMinimumSlopeIndex = i;
                        }
                    }
                }

                foreach (PeakHypothesis hypo in possiblePeaks)
                {
                    // The fractional start and stop are widened to whole bins and clamped to the
                    // array. The height passed in is the apex amplitude minus the start amplitude.
                    SpectralPeak peak = createPeak(amplitudeData, noiseLevelBuffer, (int)Math.Max(0, Math.Floor(hypo.FractionalStartIndex)), (int)Math.Min(dataArrayLength - 1, Math.Ceiling(hypo.FractionalStopIndex)),
                        hypo.FractionalPeakIndex, hypo.StartAmplitude, hypo.MaxAmplitude - hypo.StartAmplitude);
                    if (peak != null)
                    {
                        peak.IsStrongPeak = hypo.isStrongPeak;
                        peaks.Add(peak);
                    }
                }
            }
            catch (Exception ex)
            {
                MethodBase method = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, method.DeclaringType.Name + ": " + method.Name, ex);
            }
            return peaks;
        }
        /// <summary>
        /// Indices are fractional bin positions, not Hz; the amplitudes are taken from the
        /// noise-corrected spectrum.
        /// </summary>
        private class PeakHypothesis
        {
            public float FractionalStartIndex;
            public float FractionalPeakIndex;
            public float FractionalStopIndex;
            public float StartAmplitude;
            public float MaxAmplitude;
            public float EndAmplitude;
            public bool isStrongPeak;
            public PeakHypothesis(float fractionalStartIndex, float fractionalPeakIndex, float fractionalStopIndex, float startAmplitude, float maxAmplitude, float endAmplitude)
            {
                FractionalStartIndex = fractionalStartIndex;
                FractionalPeakIndex = fractionalPeakIndex;
                FractionalStopIndex = fractionalStopIndex;
                StartAmplitude = startAmplitude;
                MaxAmplitude = maxAmplitude;
                EndAmplitude = endAmplitude;
            }
        }

        /// <summary>
        /// Appends a hypothesis, then compares it with earlier ones from newest to oldest. Either
        /// it removes weaker earlier neighbours, or it removes itself if an earlier, larger
        /// neighbour dominates.
        /// </summary>
        private void createPeakHypothesis(List<PeakHypothesis> possiblePeaks, float peakStartAmplitude, float peakMaxAmplitude, float peakEndAmplitude,
                          float fractionalStartIndex, float fractionalPeakIndex, float fractionalStopIndex, float strongPeakThres)
        {
            PeakHypothesis peakHypo = new PeakHypothesis(fractionalStartIndex, fractionalPeakIndex, fractionalStopIndex, peakStartAmplitude, peakMaxAmplitude, peakEndAmplitude);
            // Same distance correction as in the scan, using the bins from start to apex. For
            // example, 6 bins give ≈ 0.667.
            float correctionValue = 1 / (0.9f + 0.1f * (fractionalPeakIndex - fractionalStartIndex));
            // A peak is strong when it stands above the higher of its two feet by more than the
            // corrected stop threshold.
            peakHypo.isStrongPeak = peakMaxAmplitude - Math.Max(peakStartAmplitude, peakEndAmplitude) > strongPeakThres * correctionValue;
            possiblePeaks.Add(peakHypo);
            float peakAmplitude = peakMaxAmplitude - Math.Min(peakStartAmplitude, peakEndAmplitude);

            // Removing entry i does not shift entries below it, so the backward walk stays valid
            // after a removal.
            for (int i = possiblePeaks.Count - 2; i >= 0; i--)
            {
                PeakHypothesis otherPeak = possiblePeaks[i];
                float frequencyDifference = fractionalPeakIndex - otherPeak.FractionalPeakIndex;
                float otherPeakAmplitude = otherPeak.MaxAmplitude - Math.Min(otherPeak.StartAmplitude, otherPeak.EndAmplitude);
                if (peakAmplitude > otherPeakAmplitude)
                {
                    float peakWidth = (fractionalStopIndex - fractionalStartIndex) / 2;
                    // The required neighbour height grows with peak width and shrinks with
                    // distance. For example, amplitude 100, half-width 3 and distance 5 give 100 /
                    // (1.3 * 5 / 3) ≈ 46.2. A neighbour of 40 is removed; a neighbour of 50 stops
                    // the walk.
                    float minPeakHeight = peakAmplitude / (1.3f * frequencyDifference / peakWidth);
                    if (otherPeakAmplitude < minPeakHeight)
                    {
                        possiblePeaks.RemoveAt(i);
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    float otherPeakWidth = (otherPeak.FractionalStopIndex - otherPeak.FractionalStartIndex) / 2;
                    float otherMinPeakHeight = otherPeakAmplitude / (1.3f * frequencyDifference / otherPeakWidth);
                    if (peakAmplitude < otherMinPeakHeight)
                    {
                        // The new hypothesis is always the last entry, so it is removed from the
                        // end.
                        possiblePeaks.RemoveAt(possiblePeaks.Count - 1);
                    }
                    break;
                }
            }
        }
    }
}
