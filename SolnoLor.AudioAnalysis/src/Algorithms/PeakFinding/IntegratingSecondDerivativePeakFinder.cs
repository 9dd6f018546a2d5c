/*
 * Finds spectral peaks by integrating the curvature of the amplitude spectrum. It builds first-
 * and second-difference arrays across the spectrum, then scans between the cutoff indices to find
 * where the second difference changes sign. Each time a run of negative curvature ends, the run's
 * summed magnitude is compared with secondDerivativeThres, and peaks above it are created between
 * the recorded onset and the end of the run. setParameters changes the kernel size and threshold
 * under a lock on the instance.
 */
using System;
using System.Collections.Generic;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.Parametrization;

namespace SolnoLor.AudioAnalysis.Algorithms.PeakFinding;

public class IntegratingSecondDerivativePeakFinder : AbstractSpectralPeakFinder
{
    private float[] secondDerivativeBuffer;

    private float[] medianDerivativeBuffer;

    private float secondDerivativeThres = 5f;

    private List<float> medianWindow = new List<float>();

    public IntegratingSecondDerivativePeakFinder(Parameters parameters)
        : base(parameters)
    {
        derivativeBuffer = new float[dataArrayLength];
        secondDerivativeBuffer = new float[dataArrayLength];
        medianDerivativeBuffer = new float[dataArrayLength];
    }

    /// <summary>
    /// kernelSize sets where the first fill loop ends; secondDerivativeThres is the minimum
    /// integrated negative curvature a peak needs.
    /// </summary>
    public void setParameters(int kernelSize, float secondDerivativeThres)
    {
        lock (this)
        {
            this.kernelSize = kernelSize;
            this.secondDerivativeThres = secondDerivativeThres;
        }
    }

    protected override List<SpectralPeak> findPeaks(float[] amplitudeData, float[] phaseData, uint peakFinderLowLimit, uint peakFinderHighLimit)
    {
        medianWindow.Clear();
        // Together the two fill loops store first differences at indices 1 to highCutoffIndex and
        // second differences at indices 1 to highCutoffIndex-1, where index i-1 holds d[i]-d[i-1].
        float derivative = amplitudeData[1] - amplitudeData[0];
        derivativeBuffer[1] = derivative;
        for (int i = 2; i < kernelSize + 2; i++)
        {
            derivative = amplitudeData[i] - amplitudeData[i - 1];
            derivativeBuffer[i] = derivative;
            secondDerivativeBuffer[i - 1] = derivative - derivativeBuffer[i - 1];
        }
        for (ulong index = (ulong)(kernelSize + 2); index <= highCutoffIndex; index++)
        {
            derivative = amplitudeData[(int)index] - amplitudeData[(int)(index - 1uL)];
            derivativeBuffer[(int)index] = derivative;
            secondDerivativeBuffer[(int)(index - 1uL)] = derivative - derivativeBuffer[(int)(index - 1uL)];
        }
        int borderWidth = (kernelSize + 2) / 2 + 1;
        for (int i = 0; i < borderWidth; i++)
        {
            medianDerivativeBuffer[i] = medianDerivativeBuffer[borderWidth];
            medianDerivativeBuffer[(int)highCutoffIndex - i] = medianDerivativeBuffer[(int)highCutoffIndex - (borderWidth - 1)];
        }
        float previousSecondDerivative = secondDerivativeBuffer[(int)lowCutoffIndex];
        float positiveSum = 0f;
        float negativeSum = 0f;
        float amplitudeDiff = -1f;
        float secondAmplitudeDiff = -1f;
        float thirdAmplitudeDiff = -1f;
        int onsetIndex = 0;
        int maxSecondOffsetIndex = 0;
        for (ulong index = lowCutoffIndex; index < highCutoffIndex; index++)
        {
            float secondDerivative = secondDerivativeBuffer[(int)index];
            // A zero second difference falls through to the non-positive branch.
            if (secondDerivative > 0f)
            {
                // A change from negative to positive curvature ends a negative run. Its negated
                // sum is compared with the threshold: second differences of -2 and -4 sum to -6,
                // which gives 6 and exceeds the default of 5.
                if (previousSecondDerivative < 0f)
                {
                    maxSecondOffsetIndex = (int)index;
                    thirdAmplitudeDiff = 0f - negativeSum;
                    if (thirdAmplitudeDiff > secondDerivativeThres)
                    {
                        SpectralPeak spectralPeak = createPeak(amplitudeData, noiseLevelBuffer, frequencyResolution, onsetIndex, maxSecondOffsetIndex);
                        if (spectralPeak != null)
                        {
                            peaks.Add(spectralPeak);
                        }
                    }
                    // Resetting here means negativeSum is zero at the next positive-to-negative
                    // change, which is when onsetIndex is recorded.
                    negativeSum = 0f;
                }
                positiveSum += secondDerivative;
            }
            else
            {
                if (previousSecondDerivative > 0f)
                {
                    if (amplitudeDiff < 0f)
                    {
                        amplitudeDiff = positiveSum;
                    }
                    else
                    {
                        secondAmplitudeDiff = positiveSum;
                    }
                    // The onset is taken at the start of a negative run, provided no negative sum
                    // is left over from before.
                    if (Math.Abs(negativeSum - 0f) < 1E-07f)
                    {
                        onsetIndex = (int)index;
                    }
                    positiveSum = 0f;
                }
                negativeSum += secondDerivative;
            }
            previousSecondDerivative = secondDerivative;
        }
        return peaks;
    }
}
