/*
 * Finds spectral peaks from the curvature of an amplitude spectrum. findPeaks first fills
 * derivativeBuffer with bin-to-bin slopes and secondDerivativeBuffer with the differences of those
 * slopes. It then scans from lowCutoffIndex to highCutoffIndex as a two-state machine. Outside a
 * peak it records the latest bin with negative curvature as the onset, and opens a peak when
 * curvature drops below minus threshold. Inside a peak it waits for the slope to turn from rising
 * to falling and then for positive curvature; each span from onset to the closing bin goes to
 * createPeak, and non-null results are added to peaks.
 */
using System;
using System.Collections.Generic;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.Parametrization;

namespace SolnoLor.AudioAnalysis.Algorithms.PeakFinding;

/// <summary>
/// Opens a peak at a strongly negative second derivative and closes it once the slope has turned
/// down and curvature is positive again.
/// </summary>
public class SecondDerivativeBasedPeakFinder : AbstractSpectralPeakFinder
{
    /// <summary>
    /// Entry i holds derivativeBuffer[i + 1] minus derivativeBuffer[i], the curvature centred on
    /// bin i, written one bin behind the slope that completes it.
    /// </summary>
    private float[] secondDerivativeBuffer;

    private float[] medianDerivativeBuffer;

    private List<float> medianWindow = new List<float>();

    public SecondDerivativeBasedPeakFinder(Parameters parameters)
        : base(parameters)
    {
        derivativeBuffer = new float[dataArrayLength];
        secondDerivativeBuffer = new float[dataArrayLength];
        medianDerivativeBuffer = new float[dataArrayLength];
    }

    protected override List<SpectralPeak> findPeaks(float[] amplitudeData, float[] phaseData, uint peakFinderLowLimit, uint peakFinderHighLimit)
    {
        medianWindow.Clear();
        // Example: amplitudes 1, 4, 2 at bins 0 to 2 give slopes 3 and -2, so the first loop
        // stores curvature -5 at bin 1.
        float derivative = amplitudeData[1] - amplitudeData[0];
        derivativeBuffer[1] = derivative;
        for (int i = 2; i < kernelSize + 2; i++)
        {
            derivative = amplitudeData[i] - amplitudeData[i - 1];
            derivativeBuffer[i] = derivative;
            secondDerivativeBuffer[i - 1] = derivative - derivativeBuffer[i - 1];
        }
        // Running up to highCutoffIndex inclusive fills curvature up to highCutoffIndex - 1, the
        // last bin the scan below reads.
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
        // onsetIndex stays -1 if no negative curvature came before the first peak.
        int onsetIndex = -1;
        bool inPeak = false;
        bool maximumPassed = false;
        float minSecondDerivative = 0f;
        for (ulong index = lowCutoffIndex; index < highCutoffIndex; index++)
        {
            float secondDerivative = secondDerivativeBuffer[(int)index];
            if (!inPeak)
            {
                if (secondDerivative < 0f)
                {
                    onsetIndex = (int)index;
                }
                if (secondDerivative < 0f - threshold)
                {
                    inPeak = true;
                    // The sign-change test further down can set maximumPassed again in this same
                    // bin, so a peak opened right at its maximum is already armed to close.
                    maximumPassed = false;
                }
                // Reads derivativeBuffer[index + 1], so highCutoffIndex must be below
                // dataArrayLength.
                if (derivativeBuffer[(int)index] > 0f && derivativeBuffer[(int)(index + 1)] < 0f)
                {
                    maximumPassed = true;
                }
                continue;
            }
            minSecondDerivative = Math.Min(secondDerivative, minSecondDerivative);
            if (derivativeBuffer[(int)index] > 0f && derivativeBuffer[(int)(index + 1)] < 0f)
            {
                maximumPassed = true;
            }
            // The peak is closed only after the slope changes from rising to falling, so the span
            // covers the maximum.
            if (maximumPassed && secondDerivative > 0f)
            {
                SpectralPeak spectralPeak = createPeak(amplitudeData, noiseLevelBuffer, frequencyResolution, onsetIndex, (int)index);
                if (spectralPeak != null)
                {
                    peaks.Add(spectralPeak);
                }
                inPeak = false;
            }
        }
        return peaks;
    }
}
