/*
 * Wraps another IFourierTransform and passes spectrum and time-signal calls straight through. It
 * adds spectral range queries that use a frequency resolution fixed at construction from the
 * wrapped transform's time array length and the sampling frequency. Every query reads the wrapped
 * Amplitude array as the latest computeSpectrum left it, so computeSpectrum must run before
 * energies are read. A static helper also unwraps phase sequences.
 */
using System;
using SolnoLor.Common.Audio;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;

namespace SolnoLor.AudioAnalysis
{
    public class FourierTransform : IFourierTransform
    {

        protected readonly IFourierTransform fft;

        /// <summary>
        /// For calculating frequencies that do not fall onto well resolved FFT frequency bins
        /// </summary>
        protected readonly float frequencyResolution;

        #region Interface IFourierTransform

        public FourierTransform(IFourierTransform fft, int samplingFrequency)
        {
            this.fft = fft;
            // The wrapped transform must already report its time array length when this
            // constructor runs, because it is read only here.
            this.frequencyResolution = FftHelper.calcFrequencyResolution((uint) this.fft.getTimeArrayLength(), (uint)samplingFrequency);
        }


        public float[] Amplitude
        {
            get { return fft.Amplitude; }
        }

        public float[] Phase
        {
            get { return fft.Phase; }
        }

        public float[] DebugArray
        {
            get { return fft.DebugArray; }
        }

        public float FrequencyResolution
        {
            get { return frequencyResolution; }
        }

        public void computeSpectrum(Single[] timeData)
        {
            fft.computeSpectrum(timeData);
        }

        public float[] computeTimeSignal(float[] amplitude, float[] phase)
        {
            return fft.computeTimeSignal(amplitude, phase);
        }

        public int getTimeArrayLength()
        {
            return fft.getTimeArrayLength();
        }

        public int getFourierArraysLength()
        {
            return fft.getFourierArraysLength();
        }

        /// <summary>
        /// Measures the band of width frequencyWidth centred on frequency; for 440 Hz and a width
        /// of 20, it reads 430 to 450 Hz.
        /// </summary>
        public float getPeakEnergy(float frequency, float frequencyWidth, out float maxAmplitude)
        {
            float energy;

            FftHelper.getSpectralRangeParams
            (
                Amplitude,
                frequencyResolution,
                frequency - frequencyWidth / 2.0f,
                frequency + frequencyWidth / 2.0f,
                out energy,
                out maxAmplitude
            );
            return energy;
        }

        /// <summary>
        /// The band is one resolution step wide around the frequency, so with a 10 Hz resolution
        /// 440 Hz reads 435 to 445 Hz. The peak amplitude is discarded.
        /// </summary>
        public float getSpectralEnergy(float frequency)
        {
            float energy;
            float maxAmplitude = 0.0f;

            FftHelper.getSpectralRangeParams
            (
                Amplitude,
                frequencyResolution,
                frequency - (frequencyResolution / 2.0f),
                frequency + (frequencyResolution / 2.0f),
                out energy,
                out maxAmplitude
            );
            return energy;
        }

        public void getSpectralRangeParams(float lowFrequency, float highFrequency, out float energy, out float maxAmplitude)
        {
            FftHelper.getSpectralRangeParams(Amplitude, frequencyResolution, lowFrequency, highFrequency, out energy, out maxAmplitude);
        }

        public void getSpectralRangeParams(float lowFrequency, float highFrequency, out float energy, out float maxAmplitude, out float cogFrequency)
        {
            FftHelper.getSpectralRangeParams(Amplitude, frequencyResolution, lowFrequency, highFrequency, out energy, out maxAmplitude, out cogFrequency);
        }

        #endregion

        /// <summary>
        /// The unwrapped phase and instantaneous frequency are computed here, and the unwrapped
        /// phase is returned. The array must not be empty, because index 0 is read.
        /// </summary>
        public static float[] unwrapPhaseData (float[] phaseData)
        {
            float[] unwrappedPhase = new float[phaseData.Length];
            float[] instFrequency = new float[phaseData.Length];
            float offset = 0f;
            float unwrap = 2*(float) Math.PI;
            float cutoff = (float) Math.PI;
            float prev = phaseData[0];
            unwrappedPhase[0] = prev;

            for (int i = 1; i < phaseData.Length; i++)
            {
                float act = phaseData[i];
                float delta = act - prev;

                // A jump of more than π between raw neighbours is taken as a wrap. For raw phases
                // 3.0 and then -3.0 the delta is -6.0, so 2π is added and the second value becomes
                // about 3.28. The offset keeps accumulating, so every later sample is shifted by
                // the same amount.
                if (delta > cutoff)
                {
                    offset -= unwrap;
                }
                else if(delta < -cutoff)
                {
                    offset += unwrap;
                }

                // Comparing raw neighbours rather than unwrapped values keeps the wrap test
                // independent of the offset already applied.
                unwrappedPhase[i] = act + offset;
                prev = act;
            }

            float prevInst = 0f;
            for (int i = 1; i < phaseData.Length; i++)
            {
                float diff = unwrappedPhase[i] - unwrappedPhase[i - 1];
                instFrequency[i - 1] = diff - prevInst;
                prevInst = diff;
            }
            return unwrappedPhase;
        }
    }
}
