using SolnoLor.Common.Audio;
using System;
using System.Collections.Generic;

namespace SolnoLor.AudioAnalysis.Algorithms.AudioToSheetSynching
{
    public class SnareFinder
    {
        private float[] _lastAmplitudeSpectrum;
        private float[] _risingAmplCountSpectrum;

        private int _lowerFreqIndex;
        private int _upperFreqIndex;

        private float _timeIncrementPerChunkInSeconds;

        private float _relOnsettingSpectrumThres = 0.4f;
        private float _minRisingChunksCount = 2;      // We need at least this number of chunks to detect a rising amplitude because subsequent chunks overlap
        private float _typicalSnareLengthInSec = 0.05f;  // Assuming a typical snare is wide i. e. the attack phase lasts at least this amount because otherwise we would detect a snare on every little amplitude increase

        /// <summary>
        /// Cutoffs are in Hz and turned into bin indices, e.g. 48000 / 8192 is about 5.86 Hz per
        /// bin, so 50 Hz maps to bin 9.
        /// </summary>
        public SnareFinder(int sampleChunkSize, int samplesIncrementSize, int samplingFrequency, int lowerFreqCutoff = 50, int upperFreqCutoff = 7500)
        {
            _risingAmplCountSpectrum = new float[FftHelper.calcFFTLength((uint)sampleChunkSize)];

            // Calculate the indices of FFT to cut off low and high frequencies which are uninteresting for detecting snares
            float spectrumResolution = (float)samplingFrequency / (float)sampleChunkSize;
            _lowerFreqIndex = (int)Math.Round(lowerFreqCutoff / spectrumResolution);
            _upperFreqIndex = (int)Math.Round(upperFreqCutoff / spectrumResolution);

            _timeIncrementPerChunkInSeconds = (float)samplesIncrementSize / (float)samplingFrequency;

            // Compute how many consecutive chunks are typical for a snare attack 
            _minRisingChunksCount = (float)Math.Max(2, Math.Round(_typicalSnareLengthInSec / _timeIncrementPerChunkInSeconds));
        }

        public bool DetectSnare(float[] amplitudeSpectrum)
        {
            // First call: no last spectrum to compare with
            if (_lastAmplitudeSpectrum == null)
            {
                // The array is kept by reference, so callers must not reuse the same buffer for
                // the next spectrum.
                _lastAmplitudeSpectrum = amplitudeSpectrum;
                return false;
            }

            // Increment counter for all frequencies where amplitude rises from chunk to chunk
            for (int i = _lowerFreqIndex; i < _upperFreqIndex; i++)
            {
                float currVal = amplitudeSpectrum[i];
                if (currVal > _lastAmplitudeSpectrum[i])
                {
                    _risingAmplCountSpectrum[i]++;
                }
                else
                {
                    // Any non-rising chunk resets the run for that bin, so only unbroken rises
                    // count.
                    _risingAmplCountSpectrum[i] = 0;
                }
            }

            // Count how many frequencies have risen for more than N consecutve chunks
            int numRisingFreqs = 0;
            for (int i = _lowerFreqIndex; i < _upperFreqIndex; i++)
            {
                if (_risingAmplCountSpectrum[i] >= _minRisingChunksCount)
                {
                    numRisingFreqs++;
                }
            }

            _lastAmplitudeSpectrum = amplitudeSpectrum;

            float numRisingFreqsRelative = (float)numRisingFreqs / (float)(_upperFreqIndex - _lowerFreqIndex);
            // A snare is reported when more than 40 percent of the band has kept rising long
            // enough.
            return numRisingFreqsRelative > _relOnsettingSpectrumThres;
        }

        /// <summary>
        /// Keeps state across calls, so a fresh instance is needed per recording.
        /// </summary>
        public List<float> DetectSnares(float[][] spectralAmplitudes)
        {
            List<float> snareTimestamps = new List<float>();
            for (int i = 0; i < spectralAmplitudes.Length; i++)
            {
                float[] spectrum = spectralAmplitudes[i];
                bool detectedSnare = DetectSnare(spectrum);

                if (detectedSnare)
                {
                    // Shifts the timestamp back to the start of the rise; early chunks can give a
                    // negative time.
                    snareTimestamps.Add(_timeIncrementPerChunkInSeconds * (i - _minRisingChunksCount + 1));
                }
            }
            return snareTimestamps;
        }
    }
}
