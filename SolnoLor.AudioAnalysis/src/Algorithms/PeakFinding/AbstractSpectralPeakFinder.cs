/*
 * Turns one frame of FFT amplitude into spectral peaks, using a peak search that a subclass
 * supplies. findFFTPeaks drives each frame. First calcAverageValues runs sliding sorted-window
 * medians over the amplitude and the absolute derivative. It also updates a per-bin noise floor
 * that persists between frames and writes a noise-corrected amplitude. Copies of these buffers go
 * into the pipeline data, and then findPeaks scans the corrected amplitude between the cutoff
 * indices. Subclasses build SpectralPeak objects through the createPeak helpers, which reject
 * peaks wider than maxPeakWidth Hz. The noise floor starts at 50 per bin; initialize resets it,
 * together with firstIteration, on construction and on every sampling-frequency change.
 */
using System;
using System.Collections.Generic;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.Algorithms.PeakDetection;
using SolnoLor.Common.Audio;
using SolnoLor.Common.Collections;
using SolnoLor.Common.Parametrization;

namespace SolnoLor.AudioAnalysis.Algorithms.PeakFinding
{
    /// <summary>
    /// Subclasses add their results to the peaks field. findFFTPeaks has already stored that list
    /// as data.Peaks, so the additions reach the pipeline even though the return value of findPeaks
    /// is not used.
    /// </summary>
    public abstract class AbstractSpectralPeakFinder : AbstractPeakFinder
    {
        /// <summary>
        /// Stays true until the first findFFTPeaks call finishes. While it is true,
        /// calcAverageValues sets each noise level straight to the baseline instead of smoothing
        /// toward it.
        /// </summary>
        public bool firstIteration = true;
        protected readonly uint sampleWindowSize;
        protected uint samplingFrequency;
        protected float frequencyResolution;
        /// <summary>
        /// These three per-bin buffers have length dataArrayLength and are filled by
        /// calcAverageValues: the windowed-median baseline, the slowly tracked noise floor, and
        /// amplitude minus noise floor clipped at zero.
        /// </summary>
        public float[] amplitudeBaselineBuffer;
        public float[] noiseLevelBuffer;
        public float[] noiseCorrectedAmplitude;
        protected List<SpectralPeak> peaks = new List<SpectralPeak>();
        private uint lowCutoffFrequency;
        private uint highCutoffFrequency;
        /// <summary>
        /// Upper limit in Hz on a peak's width; both createPeak variants return null above it.
        /// </summary>
        private readonly static int maxPeakWidth = 200;
        protected abstract List<SpectralPeak> findPeaks(float[] amplitudeData, float[] phaseData, uint peakFinderLowLimit, uint peakFinderHighLimit);

        /// <summary>
        /// Mean of averageDerivativeBuffer, as computed by the last calcAverageValues call.
        /// </summary>
        public float averageDerivativeBufferMeanValue;

        protected AbstractSpectralPeakFinder(Parameters parameters) : base(FftHelper.calcFFTLength(parameters.SampleWindowSize.Value))
        {
            sampleWindowSize = parameters.SampleWindowSize.Value;
            samplingFrequency = parameters.SamplingFrequency.Value;
            // Hz per bin, derived from the bin count. For example, with dataArrayLength 513 and
            // 44100 Hz: 44100 / (512 * 2) ≈ 43.07 Hz.
            frequencyResolution = (float)samplingFrequency / (float)((dataArrayLength - 1u) * 2u);
            setFrequencyRange((uint)parameters.PeakFinder_LowFrequencyLimit.Value, (uint)parameters.PeakFinder_HighFrequencyLimit.Value);
            setParameters(parameters.PeakFinder_KernelSize.Value, parameters.PeakFinder_Threshold.Value);
            amplitudeBaselineBuffer = new float[dataArrayLength];
            noiseLevelBuffer = new float[dataArrayLength];
            noiseCorrectedAmplitude = new float[dataArrayLength];
            // Must run after noiseLevelBuffer is allocated, because initialize fills it.
            initialize();
        }

        public uint LowCutoffFrequency => lowCutoffFrequency;
        public uint HighCutoffFrequency => highCutoffFrequency;

        /// <summary>
        /// Probes the spectrum at a given frequency, with no prior peak search. It compares the
        /// energy at the centre with the energy half a width to either side, and with the noise
        /// floor. It returns null when the signal-to-noise ratio is below 3 or the side energies do
        /// not fall off. The out values signalEnergy and signalToNoiseRatio are already set when
        /// null is returned.
        /// </summary>
        public static SpectralPeak IsPeakAtPosition(float frequency, float width, ToneFindingPipelineData data, out float confidence, out float signalEnergy, out float signalToNoiseRatio)
        {
            // The probes use half the requested width; the two side probes are centred one
            // half-width left and right of the centre.
            width /= 2;
            confidence = 0;
            signalToNoiseRatio = 0;
            float[] amplitude = data.SignalData.NoiseCorrectedAmplitude;
            float[] noiseLevel = data.SignalData.NoiseLevel;
            float scale = data.SignalData.Amplitude.Scale;
            float signalPeakPos;
            float signalStart, signalEnd;
            float peakFrequency;
            float socketLeft = FftHelper.getPeakEnergy(amplitude, scale, frequency - width, width, out signalStart, out peakFrequency);
            float socketRight = FftHelper.getPeakEnergy(amplitude, scale, frequency + width, width, out signalEnd, out peakFrequency);
            // The centre probe is the last call to write peakFrequency, so the returned peak takes
            // its frequency from it.
            signalEnergy = FftHelper.getPeakEnergy(amplitude, scale, frequency, width, out signalPeakPos, out peakFrequency);
            float noiseEnergy = FftHelper.getPeakEnergy(noiseLevel, scale, frequency, width, out _);
            // A zero noise energy gives Infinity, or NaN when the signal is also zero. Neither
            // compares below 3, so such probes pass this test.
            signalToNoiseRatio = signalEnergy / noiseEnergy;
            if (signalToNoiseRatio < 3)
            {
                return null;
            }
            // At least one side must drop below 30% of the centre value while the other stays
            // under 110%. For example, sides at 0.2 and 0.4 of the centre pass.
            bool isPeak = (signalStart < signalPeakPos * 0.3 && signalEnd < signalPeakPos * 1.1) ||
                          (signalStart < signalPeakPos * 1.1 && signalEnd < signalPeakPos * 0.3);
            if (!isPeak)
            {
                return null;
            }
            // Confidence is one minus the mean side-to-centre ratio. With sides at 0.2 and 0.4 of
            // the centre, it is 1 - 0.3 = 0.7.
            confidence = 1 - (signalStart / signalPeakPos + signalEnd / signalPeakPos) / 2;
            SpectralPeak peak = new SpectralPeak(peakFrequency, 0, width, signalPeakPos, signalEnergy);
            peak.foundOnDemand = true;
            peak.NoiseEnergy = noiseEnergy;
            return peak;
        }
        /// <summary>
        /// Builds a peak from the bins onEventIndex..offEventIndex inclusive. The frequency is the
        /// midpoint of the range, the height is the largest bin, and the width is twice the span in
        /// Hz.
        /// </summary>
        protected static SpectralPeak createPeak(float[] amplitude, float[] noiselevel, float frequencyResolution, int onEventIndex, int offEventIndex)
        {
            // The midpoint is shifted half a bin down; for example, bins 10..14 give 11.5.
            float fractionalPeak = (onEventIndex + offEventIndex) / 2f - 0.5f;
            float peakAmplitude = 0;
            float mean = 0;
            float peakMagnitude = 0;
            for (int i = onEventIndex; i <= offEventIndex; i++)
            {
                float val = amplitude[i];
                mean += val;
                peakAmplitude = Math.Max(peakAmplitude, val);
            }
            // Despite its name, mean holds the plain sum of the bins; only a negative sum is
            // rejected.
            if (mean < 0)
            {
                return null;
            }
            // For example, bins 10..14 at 43.07 Hz per bin give 4 * 2 * 43.07 ≈ 344.5 Hz, which
            // exceeds maxPeakWidth, so the method returns null.
            float width = (offEventIndex - onEventIndex) * 2 * frequencyResolution;
            if (width > maxPeakWidth)
            {
                return null;
            }
            float peakFrequency = fractionalPeak * frequencyResolution;
            SpectralPeak peak = new SpectralPeak(peakFrequency, peakMagnitude, width, peakAmplitude, 0, mean);
            // Here frequencyResolution is passed as the scale argument of getPeakEnergy, whereas
            // IsPeakAtPosition passes Amplitude.Scale.
            peak.NoiseEnergy = FftHelper.getPeakEnergy(noiselevel, frequencyResolution, peakFrequency, width, out _);
            return peak;
        }

        public virtual float AmplitudeAtPosition(float frequency, ToneFindingPipelineData data)
        {
            return data.IntensityFFT.getSpectralEnergy(frequency);
        }
        /// <summary>
        /// initialize runs first, so the noise floor restarts at 50 and the next frame rebuilds it
        /// from scratch. The resolution and cutoff indices are then recomputed from the stored
        /// cutoff frequencies.
        /// </summary>
        public void SetSamplingFrequency(uint samplingFrequency)
        {
            initialize();
            this.samplingFrequency = samplingFrequency;
            frequencyResolution = (float)this.samplingFrequency / (float)((dataArrayLength - 1u) * 2u);
            setFrequencyRange(lowCutoffFrequency, highCutoffFrequency);
        }
        /// <summary>
        /// Stores the cutoffs in Hz and converts them to bin indices.
        /// </summary>
        public void setFrequencyRange(uint lowCutoffFrequency, uint highCutoffFrequency)
        {
            this.lowCutoffFrequency = lowCutoffFrequency;
            this.highCutoffFrequency = highCutoffFrequency;
            // The low index is at least 2, so findPeaks can always read bin i - 1 at the first
            // scanned bin i, and bin j - 1 one step further left.
            this.lowCutoffIndex = Math.Max(2u, FftHelper.calcFFTArrayIndexFromFrequency(sampleWindowSize, samplingFrequency, lowCutoffFrequency));
            // The high index is extended by half a kernel past the cutoff bin and clamped to the
            // last bin of the array.
            this.highCutoffIndex = Math.Min((uint)this.kernelSize / 2u + FftHelper.calcFFTArrayIndexFromFrequency(sampleWindowSize, samplingFrequency, highCutoffFrequency), dataArrayLength - 1u);
        }

        /// <summary>
        /// Processes one frame. The noise buffers are updated in place, so the order of frames
        /// matters.
        /// </summary>
        public void findFFTPeaks(ref ToneFindingPipelineData data)
        {
            data.PeakFinderHighFrequencyCutoff = highCutoffFrequency;
            // A fresh list is created each frame, so results already handed out in an earlier
            // data.Peaks are not touched later.
            peaks = new List<SpectralPeak>();
            data.Peaks = peaks;
            calcAverageValues(data.SignalData.Amplitude.getData());
            // The pipeline data gets clones, because the finder's own buffers are overwritten on
            // the next frame.
            data.SignalData.DerivativeBuffer = (float[])derivativeBuffer.Clone();
            data.SignalData.NoiseLevel = (float[])noiseLevelBuffer.Clone();
            data.SignalData.NoiseCorrectedAmplitude = (float[])noiseCorrectedAmplitude.Clone();
            findPeaks(noiseCorrectedAmplitude, data.SignalData.Phase.getData(), lowCutoffIndex, highCutoffIndex);
            firstIteration = false;
        }

        /// <summary>
        /// Debug probe at 440 Hz with a width of 50 that prints the result to the console.
        /// </summary>
        public void Test_IsPeakAtPosition(ToneFindingPipelineData data)
        {
            float confidence = 0;
            float frequency = 440;
            SpectralPeak peak = IsPeakAtPosition(frequency, 50, data, out confidence, out _, out _);
            if (peak != null)
                Console.WriteLine("Peak: Freq: " + peak.Frequency.ToString() + " width: " + peak.Width.ToString() + " conf: " + confidence);
            else
                Console.WriteLine("-");
        }

        /// <summary>
        /// Hides the base method but calls it first. The derivativeBuffer read here comes from that
        /// base pass.
        /// </summary>
        protected new void calcAverageValues(float[] amplitudeData)
        {
            base.calcAverageValues(amplitudeData);
            float val;
            int halfKernalSize;
            SortedBuffer sortedAmplitudeBuffer = new SortedBuffer();
            SortedBuffer sortedDerivativeBuffer = new SortedBuffer();
            /* Find kernel arround first sample in ampl- and susan buffer*/
            for (int i = 0; i < halfKernelOffset; i++)
            {
                // Warm-up: the first halfKernelOffset values only seed the sorted windows; no
                // output is written for them.
                val = amplitudeData[i];
                float deriv = derivativeBuffer[i];
                sortedAmplitudeBuffer.AddSortedAscending(val);
                // Derivatives enter the window as absolute values, so averageDerivativeBuffer
                // holds a median of slope magnitudes.
                sortedDerivativeBuffer.AddSortedAscending(Math.Abs(deriv));
            }
            for (int i = halfKernelOffset; i < kernelSize; i++)
            {
                val = amplitudeData[i];
                float deriv = derivativeBuffer[i];
                halfKernalSize = i / 2;
                sortedAmplitudeBuffer.AddSortedAscending(val);
                sortedDerivativeBuffer.AddSortedAscending(Math.Abs(deriv));
                // Each output is written halfKernelOffset bins behind the newest input, which
                // centres it on its window.
                int index = i - halfKernelOffset;
                // While the window is still growing it holds i + 1 values, and entry i / 2 is its
                // middle. For example, at i = 6 entry 3 of 7 values is taken.
                float amplitudeBaseLine = sortedAmplitudeBuffer.Get(halfKernalSize);
                float averageDerivative = sortedDerivativeBuffer.Get(halfKernalSize);
                float lastNoiseLevel = noiseLevelBuffer[index];
                amplitudeBaselineBuffer[index] = amplitudeBaseLine;
                averageDerivativeBuffer[index] = averageDerivative;
                if (firstIteration)
                {
                    noiseLevelBuffer[index] = amplitudeBaseLine;
                }
                else
                {
                    // The noise floor rises by only 0.1% of the gap per frame but falls 10% of the
                    // way per frame. For example, from 50: a baseline of 60 gives 50.01, and a
                    // baseline of 40 gives 49.
                    if (amplitudeBaseLine > lastNoiseLevel)
                    {
                        noiseLevelBuffer[index] += (amplitudeBaseLine - lastNoiseLevel) * 0.001f;
                    }
                    else
                    {
                        noiseLevelBuffer[index] = (9 * lastNoiseLevel + amplitudeBaseLine) / 10;
                    }
                }
                // Only the noise-corrected amplitude is passed to findPeaks, and it never goes
                // below zero.
                noiseCorrectedAmplitude[index] = Math.Max(0, amplitudeData[index] - noiseLevelBuffer[index]);
            }
            // Steady phase: the window holds exactly kernelSize values, and each step swaps the
            // value leaving the window for the new one. The loop reads
            // amplitudeData[calculationEndIndex], so that index must lie inside the array.
            halfKernalSize = kernelSize / 2;
            for (int i = kernelSize; i <= calculationEndIndex; i++) // Only calculate original Signal length: [0 - dataArrayLength]
            {
                val = amplitudeData[i];
                float deriv = derivativeBuffer[i];
                float outgoingValue = amplitudeData[i - kernelSize];
                float outgoingDerivative = derivativeBuffer[i - kernelSize];
                sortedAmplitudeBuffer.RemoveAndAddSortedAscending(outgoingValue, val);
                // The removed derivative is taken as an absolute value as well, so that it matches
                // the entry stored when it was added.
                sortedDerivativeBuffer.RemoveAndAddSortedAscending(Math.Abs(outgoingDerivative), Math.Abs(deriv));
                int index = i - halfKernelOffset;
                // The baseline averages the sorted entries around the middle of the full window,
                // between the two given positions.
                float amplitudeBaseLine = sortedAmplitudeBuffer.GetAveraged(halfKernalSize - 1, halfKernalSize + 1);
                float averageDerivative = sortedDerivativeBuffer.GetAveraged(halfKernalSize - 1, halfKernalSize + 1);
                float lastNoiseLevel = noiseLevelBuffer[index];
                amplitudeBaselineBuffer[index] = amplitudeBaseLine;
                averageDerivativeBuffer[index] = averageDerivative;
                if (firstIteration)
                {
                    noiseLevelBuffer[index] = amplitudeBaseLine;
                }
                else
                {
                    if (amplitudeBaseLine > lastNoiseLevel)
                    {
                        noiseLevelBuffer[index] += (amplitudeBaseLine - lastNoiseLevel) * 0.001f;
                    }
                    else
                    {
                        noiseLevelBuffer[index] = (9 * lastNoiseLevel + amplitudeBaseLine) / 10;
                    }
                }
                noiseCorrectedAmplitude[index] = Math.Max(0, amplitudeData[index] - noiseLevelBuffer[index]);
            }
            // Tail bins lack a full window, so they reuse the baseline and derivative of the last
            // full-window bin. noiseCorrectedAmplitude is not written for them.
            int baselineEndIndexFromCalcEndIndex = (int)(calculationEndIndex - halfKernelOffset);
            for (int i = baselineEndIndexFromCalcEndIndex; i < calculationEndIndex; i++) // Finish calculations to end of the amplitudeData
            {
                amplitudeBaselineBuffer[i] = amplitudeBaselineBuffer[baselineEndIndexFromCalcEndIndex - 1];
                averageDerivativeBuffer[i] = averageDerivativeBuffer[baselineEndIndexFromCalcEndIndex - 1];
                // The level is first blended 999:1 toward the copied baseline. The branch below
                // replaces it on the first frame, or when the baseline is not above the level at
                // the last full-window bin; otherwise it adds to this blended value.
                noiseLevelBuffer[i] = (999 * noiseLevelBuffer[i] + amplitudeBaselineBuffer[i]) / 1000;
                float amplitudeBaseline = amplitudeBaselineBuffer[baselineEndIndexFromCalcEndIndex - 1];
                float averageDerivative = averageDerivativeBuffer[baselineEndIndexFromCalcEndIndex - 1];
                float lastNoiseLevel = noiseLevelBuffer[baselineEndIndexFromCalcEndIndex - 1];
                amplitudeBaselineBuffer[i] = amplitudeBaseline;
                averageDerivativeBuffer[i] = averageDerivative;
                if (firstIteration)
                {
                    noiseLevelBuffer[i] = amplitudeBaseline;
                }
                else
                {
                    if (amplitudeBaseline > lastNoiseLevel)
                    {
                        noiseLevelBuffer[i] += (amplitudeBaseline - lastNoiseLevel) * 0.001f;
                    }
                    else
                    {
                        noiseLevelBuffer[i] = (9 * lastNoiseLevel + amplitudeBaseline) / 10;
                    }
                }
            }
            // This averages the whole buffer, not just the window range; a zero-length buffer
            // yields NaN.
            float averageDerivativeSum = 0;
            for (int i = 0; i < averageDerivativeBuffer.Length; i++)
            {
                averageDerivativeSum += averageDerivativeBuffer[i];
            }
            averageDerivativeSum /= averageDerivativeBuffer.Length;
            averageDerivativeBufferMeanValue = averageDerivativeSum;
        }

        /// <summary>
        /// Builds a peak whose width is three amplitude-weighted standard deviations in Hz. Its
        /// frequency comes from the caller's fractionalIndex, not from the centroid.
        /// </summary>
        protected SpectralPeak createPeak(float[] amplitude, float[] noiseLevel, int onEventIndex, int offEventIndex, float fractionalIndex, float peakSocketValue, float peakHeight)
        {
            float mean = 0;
            float integral = 0;
            double varianceIntegral = 0;
            float valueSum = 0;
            int width = offEventIndex + 1 - onEventIndex;
            // The floor value is the lowest of the socket value passed in and the two edge bins.
            float min = Math.Min(peakSocketValue, Math.Min(amplitude[onEventIndex], amplitude[offEventIndex]));
            float peakAmplitude = 0;
            for (int i = onEventIndex; i <= offEventIndex; i++)
            {
                float val = amplitude[i];
                peakAmplitude = Math.Max(peakAmplitude, val);
                valueSum += val;
                // This sums value times index, so dividing by valueSum gives the
                // amplitude-weighted centroid index.
                mean += val * i;
            }
            if (valueSum < 0)
            {
                return null;
            }
            float fractionalMean = mean / valueSum;
            for (int i = onEventIndex; i <= offEventIndex; i++)
            {
                float val = amplitude[i];
                varianceIntegral += Math.Pow(i - fractionalMean, 2) * val;
            }
            // For example, values 1, 2, 1 at bins 10–12 give a centroid of 11 and a variance of
            // 2/4 = 0.5. Then √0.5 * 3 ≈ 2.12 bins, which at 43.07 Hz per bin is ≈ 91 Hz.
            float stdDeviation = (float)Math.Sqrt(varianceIntegral / valueSum) * 3 * frequencyResolution;
            float fractionalPeak = fractionalIndex * frequencyResolution;
            // A zero valueSum makes the deviation NaN through 0/0, so the peak is dropped here.
            if (float.IsNaN(stdDeviation) || stdDeviation > maxPeakWidth)
            {
                return null;
            }
            // The integral argument is always 0 at this point.
            SpectralPeak peak = new SpectralPeak(fractionalPeak, integral, stdDeviation, peakAmplitude, min, valueSum);
            peak.NoiseEnergy = FftHelper.getPeakEnergy(noiseLevel, frequencyResolution, fractionalPeak, stdDeviation, out _);
            return peak;
        }


        /// <summary>
        /// Resets the noise level buffer to its default value.
        /// </summary>
        private void initialize()
        {
            for (int i = 0; i < dataArrayLength; i++)
            {
                noiseLevelBuffer[i] = 50;
            }
            // Resetting the flag makes the next frame replace the placeholder 50 with real
            // baselines.
            firstIteration = true;
        }
    }
}
