/*
 * Turns one chunk spectrum into a 2048-sample time signal without its lowest frequency bins.
 * Initialize must run first, since it stores the factory and transform size. removeHarmonicContent
 * zeroes the first 1000 amplitude bins, inverse-transforms them with the given phase and keeps
 * samples 1024 to 3071.
 */
using MathNet.Numerics.Statistics;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.Audio;
using SolnoLor.Common.Collections;
using SolnoLor.Common.Interfaces;
using System.Numerics;

namespace SolnoLor.AudioAnalysis.Algorithms.AudioToSheetSynching
{
    public class HarmonicsRemover
    {
        private ISolnoLorFactory _psFactory;
        private int _sampleSize;
        private int _samplingFrequency;

        public bool IsInitialized;


        public HarmonicsRemover()
        {
        }

        public void Initialize(ISolnoLorFactory psFactory, int samplingFrequency, int sampleSize)
        {
            _psFactory = psFactory;
            _sampleSize = sampleSize;
            _samplingFrequency = samplingFrequency;
            IsInitialized = true;
        }

        public short[] removeHarmonicContent(float[] signalFftAmplitude, float[] windowedFftAmplitude, float[] fftPhase)
        {
            // The caller's array is changed in place, so the stored chunk amplitude keeps these
            // zeroed bins for every later reader; at least 1000 bins are required.
            for (int i = 0; i < 1000; i++)
            {
                signalFftAmplitude[i] = 0;
            }

            IFourierTransform ift = _psFactory.constructFourierTransform(_sampleSize);
            float[] signalChunk = ift.computeTimeSignal(signalFftAmplitude, fftPhase);

            // The inverse signal must hold at least 3072 samples; the cast to short truncates each
            // value's fraction.
            short[] filteredSignal = new short[2048];
            for (int i = 0; i < filteredSignal.Length; i++)
            {
                filteredSignal[i] = (short)signalChunk[i + 1024];
            }

            return filteredSignal;
        }

        public void Dispose()
        {
        }
    }
}
