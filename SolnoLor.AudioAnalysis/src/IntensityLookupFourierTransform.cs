/*
 * Scales the energy and peak amplitude results of FourierTransform by
 * numberOfUpdatesPerMainFFTUpdate, so the values can be compared with the main FFT. These methods
 * hide the base ones with new instead of overriding them, so the scaling applies only when they
 * are called through an IntensityLookupFourierTransform reference; through a FourierTransform
 * reference, the unscaled base versions run.
 */
using System;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;

namespace SolnoLor.AudioAnalysis
{
    public class IntensityLookupFourierTransform : FourierTransform
    {
        /// <summary>
        /// How many parts one FFT update done by the main thread consists of.
        /// Energies and amplitudes are scaled by this number to put them into perspective with the main FFT.
        /// </summary>
        private readonly int numberOfUpdatesPerMainFFTUpdate;

        public IntensityLookupFourierTransform(IFourierTransform fourierTransform, int samplingFrequency, int numberOfUpdatesPerMainFFTUpdate)
            : base(fourierTransform, samplingFrequency)
        {
            this.numberOfUpdatesPerMainFFTUpdate = numberOfUpdatesPerMainFFTUpdate;
        }

        /// <summary>
        /// Calls the wrapped transform exactly as the base computeSpectrum does.
        /// </summary>
        public new void computeSpectrum(Single[] timeData)
        {
            fft.computeSpectrum(timeData);
        }

        public new float getSpectralEnergy(float frequency)
        {
            float energy = base.getSpectralEnergy(frequency);
            // With 4 updates per main update, a base energy of 0.5 is returned as 2.0.
            energy = energy * numberOfUpdatesPerMainFFTUpdate;
            return energy;
        }

        public new float getPeakEnergy(float frequency, float frequencyWidth, out float maxAmplitude)
        {
            float energy = base.getPeakEnergy(frequency, frequencyWidth, out maxAmplitude);
            maxAmplitude = maxAmplitude * numberOfUpdatesPerMainFFTUpdate;
            energy *= numberOfUpdatesPerMainFFTUpdate;
            return energy;
        }

        public new void getSpectralRangeParams(float lowFrequency, float highFrequency, out float energy, out float maxAmplitude)
        {
            base.getSpectralRangeParams(lowFrequency, highFrequency, out energy, out maxAmplitude);
            energy = energy * numberOfUpdatesPerMainFFTUpdate;
            maxAmplitude = maxAmplitude * numberOfUpdatesPerMainFFTUpdate;
        }

        public new void getSpectralRangeParams(float lowFrequency, float highFrequency, out float energy, out float maxAmplitude, out float cogFrequency)
        {
            base.getSpectralRangeParams(lowFrequency, highFrequency, out energy, out maxAmplitude, out cogFrequency);
            energy = energy * numberOfUpdatesPerMainFFTUpdate;
            // cogFrequency passes through unscaled; only energy and maxAmplitude are multiplied.
            maxAmplitude = maxAmplitude * numberOfUpdatesPerMainFFTUpdate;
        }
    }
}
