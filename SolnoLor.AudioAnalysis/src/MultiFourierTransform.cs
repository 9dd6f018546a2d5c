/*
 * computeSpectrum runs both transforms on every call. The raw chunk goes into the matching
 * transform, and the same samples are pushed through a WindowingBufferFloat of windowSize to give
 * the windowed frame for the longer transform. The combined result goes into a persistent
 * amplitude array sized like the windowed spectrum. Phase comes straight from the windowed
 * transform, and DebugArray exposes the coarse amplitudes.
 */
using System;
using SolnoLor.Common.Algorithms;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;

namespace SolnoLor.AudioAnalysis
{
    /// <summary>
    /// Combines two spectra. A short transform over the raw chunk gives the level for each
    /// coarse bin, and a longer transform over the windowed buffer fills in the fine detail within it.
    /// </summary>
    public class MultiFourierTransform : IFourierTransform
    {
        IFourierTransform matchingFourierTransform;

        int matchingFFTLength;
        int windowedFFTLength;
        int fftLengthRatio;

        IFourierTransform windowedFourierTransform;
        float[] amplitude;

        float[] matchingTimeArray;

        WindowingBufferFloat windower;

        int timeArrayLength;

        public MultiFourierTransform(IFourierTransform matchingFourierTransform, IFourierTransform windowedFourierTransform, int chunkSize, int windowSize)
        {
            this.matchingFourierTransform = matchingFourierTransform;
            this.windowedFourierTransform = windowedFourierTransform;

            // Both wrapped transforms must already expose allocated Amplitude arrays, because
            // their lengths are read here.
            matchingFFTLength = matchingFourierTransform.Amplitude.Length;
            windowedFFTLength = windowedFourierTransform.Amplitude.Length;

            // This is integer division, so windowSize 4096 with chunkSize 1024 gives 4 fine bins
            // per coarse bin.
            fftLengthRatio = windowSize / chunkSize;

            amplitude = new float[windowedFFTLength];

            windower = new WindowingBufferFloat((uint) windowSize);

            matchingTimeArray = new float[chunkSize];
            timeArrayLength = windowSize;
        }

        #region Interface IFourierTransform

        public float[] Amplitude { get { return amplitude; } }

        public float[] Phase { get { return windowedFourierTransform.Phase; } }

        public float[] DebugArray { get { return matchingFourierTransform.Amplitude; } }

        public void computeSpectrum(float[] timeData)
        {

            uint readAvailable;
            uint writeAvailable;

            float[] windowedFrame = windower.getNextBuffer(timeData, out readAvailable, out writeAvailable);

            // timeData must hold at most chunkSize samples; a shorter chunk leaves the tail of
            // matchingTimeArray from the previous call.
            for (int i=0; i<timeData.Length;i++)
            {
                matchingTimeArray[i] = timeData[i];
            }

            matchingFourierTransform.computeSpectrum(matchingTimeArray);
            windowedFourierTransform.computeSpectrum(windowedFrame);

            // Copy multifrequency resolution spectrum parts
            for (int i = 1; i < matchingFFTLength - 1; i++)
            {
                float spectralEnergyGain = 1f;
                float windowSpectralEnergy = 0;
                // Centres the group of fine bins on coarse bin i: with a ratio of 4, bin 1 covers
                // fine bins 2 to 5 and bin 2 covers 6 to 9. Coarse bin 0 and the last coarse bin
                // are skipped, so the fine bins around them keep their earlier values, which start
                // at zero.
                int windowFftIndex = fftLengthRatio * i - fftLengthRatio / 2;

                for (int j = 0; j < fftLengthRatio; j++)
                {
                    windowSpectralEnergy += windowedFourierTransform.Amplitude[windowFftIndex + j];
                }

                if (Math.Abs(windowSpectralEnergy - 0.0f) > 0.0000001f)
                {
                    spectralEnergyGain = matchingFourierTransform.Amplitude[i] / windowSpectralEnergy;
                }

                for (int j = 0; j < fftLengthRatio; j++)
                {
                    // Each fine bin is scaled so the group follows the coarse level and is then
                    // square-rooted. Fine values 1, 1, 1 and 1 sum to 4, a coarse value of 8 gives
                    // a gain of 2, and each output is sqrt(2), about 1.41. A near-zero group sum
                    // keeps a gain of 1.
                    amplitude[windowFftIndex + j] = (float) Math.Sqrt(windowedFourierTransform.Amplitude[windowFftIndex + j] * spectralEnergyGain);
                }
            }
        }

        public float[] computeTimeSignal(float[] amplitude, float[] phase)
        {
            // Only forward spectra are supported; turning a spectrum back into a time signal
            // always throws.
            throw new NotSupportedException();
        }

        public int getTimeArrayLength()
        {
            return timeArrayLength;
        }

        public int getFourierArraysLength()
        {
            return windowedFFTLength;
        }

        #endregion
    }
}
