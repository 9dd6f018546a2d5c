/*
 * Detects spectral peaks by comparing each bin's first difference against a running median of
 * absolute differences, scaled by derivativeRatio and by the array length. A scan between the
 * cutoff indices then works as a small state machine. A steep rise above bgNoiseLevel opens a
 * peak. A drop of more than half the onset rise closes it, and a renewed steep rise after a
 * sufficient dip splits it in two. With no peak open, a steep fall triggers a backward search for
 * the missed rising edge. setParameters changes the ratio, kernel size and noise level under a
 * lock on the instance.
 */
using System;
using System.Collections.Generic;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.Parametrization;

namespace SolnoLor.AudioAnalysis.Algorithms.PeakFinding;

public class SpectralPeakFinder : AbstractSpectralPeakFinder
{
    private float[] medianDerivativeBuffer;

    private float derivativeRatio = 2.5f;

    private float bgNoiseLevel = 2f;

    private List<float> medianWindow = new List<float>();

    public SpectralPeakFinder(Parameters parameters)
        : base(parameters)
    {
        medianDerivativeBuffer = new float[dataArrayLength];
        derivativeBuffer = new float[dataArrayLength];
    }

    public void setParameters(float derivativeRatio, int kernelSize, float bgNoiseLevel)
    {
        lock (this)
        {
            this.derivativeRatio = derivativeRatio;
            this.kernelSize = kernelSize;
            this.bgNoiseLevel = bgNoiseLevel;
        }
    }

    /// <summary>
    /// Expects medianWindow to hold windowSize values in ascending order. It removes the middle
    /// element and then finds an insertion slot for newValue with a search whose step halves each
    /// round, up to iterations rounds or until the step reaches 1. It returns the new middle value.
    /// For example, with windowSize 8 the search starts at position 4 with a step of 2.
    /// </summary>
    public float calcMedian(float newValue, int windowSize, int iterations)
    {
        int position = windowSize / 2;
        int step = position / 2;
        if (newValue < medianWindow[position])
        {
            position -= step;
        }
        else
        {
            position += step;
        }
        medianWindow.RemoveAt(windowSize / 2);
        for (int i = 1; i < iterations; i++)
        {
            if (step <= 1)
            {
                break;
            }
            step = Math.Max(1, step / 2);
            if (newValue < medianWindow[position])
            {
                position = Math.Max(0, position - step);
            }
            else
            {
                position = Math.Min(windowSize - 1, position + step);
            }
        }
        medianWindow.Insert(position, newValue);
        return medianWindow[windowSize / 2];
    }

    protected override List<SpectralPeak> findPeaks(float[] amplitudeData, float[] phaseData, uint peakFinderLowLimit, uint peakFinderHighLimit)
    {
        medianWindow.Clear();
        for (int i = 1; i < kernelSize + 1; i++)
        {
            float derivative = amplitudeData[i] - amplitudeData[i - 1];
            derivativeBuffer[i] = derivative;
        }
        // For each index, the kernelSize absolute differences ending there are sorted, and their
        // median is stored kernelSize/2 bins earlier so that it is roughly centered on its window.
        for (ulong index = (ulong)(kernelSize + 1); index <= highCutoffIndex; index++)
        {
            float derivative = amplitudeData[(int)index] - amplitudeData[(int)(index - 1uL)];
            derivativeBuffer[(int)index] = derivative;
            medianWindow.Clear();
            for (int j = 0; j < kernelSize; j++)
            {
                medianWindow.Add(Math.Abs(derivativeBuffer[(int)(index - (ulong)j)]));
            }
            medianWindow.Sort();
            medianDerivativeBuffer[(int)(index - (ulong)kernelSize / 2uL)] = medianWindow[kernelSize / 2];
        }
        // Bins near both edges have no full window, so they copy a value from just inside the
        // border.
        int borderWidth = (kernelSize + 1) / 2 + 1;
        for (int i = 0; i < borderWidth; i++)
        {
            medianDerivativeBuffer[i] = medianDerivativeBuffer[borderWidth];
            medianDerivativeBuffer[(int)highCutoffIndex - i] = medianDerivativeBuffer[(int)highCutoffIndex - (borderWidth - 1)];
        }
        // The threshold ratio is scaled against an array length of 1024: with dataArrayLength
        // 2048, a ratio of 2.5 becomes 1.25.
        float scaledRatio = derivativeRatio * (1024f / (float)dataArrayLength);
        int peakStartIndex = -1;
        int lastPeakEndIndex = (int)lowCutoffIndex;
        float peakStartAmplitude = 0f;
        float onsetRise = 0f;
        float minAmplitude = 3.40282347E+38f;
        int minAmplitudeIndex = -1;
        for (ulong index = lowCutoffIndex; index < highCutoffIndex; index++)
        {
            // A bin counts as rising when its difference exceeds the scaled median, or when it and
            // the next difference together exceed 1.5 times that. Reading index+1 is within range
            // because differences are filled up to highCutoffIndex.
            if (derivativeBuffer[(int)index] > medianDerivativeBuffer[index] * scaledRatio || derivativeBuffer[(int)index] + derivativeBuffer[(int)(index + 1)] > medianDerivativeBuffer[index] * scaledRatio * 1.5)
            {
                // The peak start moves to this bin when no peak is open or when this rise is at
                // least as steep as the one at the current start. A shallower rise leaves the
                // state unchanged.
                if (peakStartIndex <= -1 || !(derivativeBuffer[peakStartIndex] > derivativeBuffer[(int)index]))
                {
                    if (amplitudeData[(int)index] > bgNoiseLevel)
                    {
                        peakStartIndex = (int)index;
                        onsetRise = amplitudeData[peakStartIndex] - amplitudeData[peakStartIndex - 1];
                        peakStartAmplitude = amplitudeData[peakStartIndex];
                    }
                    continue;
                }
            }
            else if (peakStartIndex > -1)
            {
                if (amplitudeData[(int)index] < peakStartAmplitude)
                {
                    if (minAmplitude > amplitudeData[(int)index])
                    {
                        minAmplitude = amplitudeData[(int)index];
                        minAmplitudeIndex = (int)index;
                    }
                    // The peak closes once the amplitude falls more than half the onset rise below
                    // the start: a start amplitude of 10 with a rise of 4 closes below 8.
                    if (amplitudeData[(int)index] < peakStartAmplitude - onsetRise / 2f)
                    {
                        SpectralPeak spectralPeak = createPeak(amplitudeData, noiseLevelBuffer, frequencyResolution, peakStartIndex, (int)index);
                        if (spectralPeak != null)
                        {
                            peaks.Add(spectralPeak);
                        }
                        lastPeakEndIndex = (int)index;
                        peakStartIndex = -1;
                        minAmplitude = float.MaxValue;
                        minAmplitudeIndex = -1;
                    }
                }
                else if (derivativeBuffer[(int)index] > 0.8 * onsetRise)
                {
                    // If the amplitude climbs back to the start level with a steep rise after a
                    // dip of more than a tenth of the onset rise, the peak closes at the dip
                    // minimum and a new one opens here.
                    if (peakStartAmplitude - minAmplitude > 0.1 * onsetRise)
                    {
                        SpectralPeak spectralPeak = createPeak(amplitudeData, noiseLevelBuffer, frequencyResolution, peakStartIndex, minAmplitudeIndex);
                        if (spectralPeak != null)
                        {
                            peaks.Add(spectralPeak);
                        }
                        lastPeakEndIndex = minAmplitudeIndex;
                        peakStartIndex = (int)index;
                        onsetRise = amplitudeData[peakStartIndex] - amplitudeData[peakStartIndex - 1];
                        peakStartAmplitude = amplitudeData[peakStartIndex];
                        minAmplitude = float.MaxValue;
                        minAmplitudeIndex = -1;
                    }
                }
            }
            else if (0f - derivativeBuffer[(int)index] > medianDerivativeBuffer[index] * scaledRatio && derivativeBuffer[(int)(index + 1)] > derivativeBuffer[(int)index] && amplitudeData[(int)(index - 1)] > bgNoiseLevel)
            {
                float halfAmplitude = (amplitudeData[(int)index] + amplitudeData[(int)(index - 1)]) / 2f;
                // Searches backward, never reaching the end of the last peak, for the first bin
                // below the mean of the two amplitudes at the falling edge, and creates the peak
                // from there to this bin.
                for (int searchIndex = (int)(index - 2); searchIndex > lastPeakEndIndex; searchIndex--)
                {
                    if (amplitudeData[searchIndex] < halfAmplitude)
                    {
                        SpectralPeak spectralPeak = createPeak(amplitudeData, noiseLevelBuffer, frequencyResolution, searchIndex, (int)index);
                        if (spectralPeak != null)
                        {
                            peaks.Add(spectralPeak);
                        }
                        break;
                    }
                }
            }
        }
        return peaks;
    }
}
