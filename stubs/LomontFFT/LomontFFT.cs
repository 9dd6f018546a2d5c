// Stand-in for the outside LomontFFT class (a real-input FFT wrapped as an IFourierTransform),
// handing on to MathNet.Numerics' FFT. Amplitudes are scaled by 1/sqrt(N/2).
using System;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;
using SolnoLor.Common.Audio;
using SolnoLor.Common.Interfaces;

namespace SolnoLor.Common.Algorithms.SignalProcessing
{
    /// <summary>
    /// Real FFT of a fixed size: N time samples give N/2+1 amplitude and phase bins.
    /// </summary>
    public class LomontFFT : IFourierTransform
    {
        private readonly int size;
        private readonly float scale;
        private readonly Complex32[] buffer;

        public LomontFFT(int size)
        {
            this.size = size;
            scale = (float)(1.0 / Math.Sqrt(size / 2.0));
            buffer = new Complex32[size];
            Amplitude = new float[FftHelper.calcFFTLength((uint)size)];
            Phase = new float[Amplitude.Length];
            DebugArray = new float[size];
        }

        public float[] Amplitude { get; private set; }
        public float[] Phase { get; private set; }

        /// <summary>
        /// The time data of the last computeSpectrum call.
        /// </summary>
        public float[] DebugArray { get; private set; }

        public void computeSpectrum(float[] timeData)
        {
            // Shorter input is zero padded, longer input is cut to the transform size.
            int count = Math.Min(size, timeData.Length);
            Array.Clear(DebugArray, 0, size);
            Array.Copy(timeData, DebugArray, count);
            for (int i = 0; i < size; i++)
            {
                buffer[i] = new Complex32(DebugArray[i], 0);
            }
            Fourier.Forward(buffer, FourierOptions.Matlab);
            for (int k = 0; k < Amplitude.Length; k++)
            {
                Amplitude[k] = buffer[k].Magnitude * scale;
                Phase[k] = buffer[k].Phase;
            }
        }

        public float[] computeTimeSignal(float[] amplitude, float[] phase)
        {
            // The missing upper half of the spectrum is the mirrored complex conjugate.
            int bins = Math.Min(amplitude.Length, Amplitude.Length);
            Array.Clear(buffer, 0, size);
            for (int k = 0; k < bins; k++)
            {
                Complex32 value = Complex32.FromPolarCoordinates(amplitude[k] / scale, phase[k]);
                buffer[k] = value;
                if (k > 0 && k < size - k)
                {
                    buffer[size - k] = value.Conjugate();
                }
            }
            Fourier.Inverse(buffer, FourierOptions.Matlab);
            float[] timeSignal = new float[size];
            for (int i = 0; i < size; i++)
            {
                timeSignal[i] = buffer[i].Real;
            }
            return timeSignal;
        }

        public int getTimeArrayLength()
        {
            return size;
        }

        public int getFourierArraysLength()
        {
            return Amplitude.Length;
        }
    }
}
