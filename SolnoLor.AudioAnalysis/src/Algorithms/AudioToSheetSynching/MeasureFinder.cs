/*
 * Finds where a measure of the score lies in the audio by scoring candidate positions against a
 * spectral mask of its expected notes. GetExpectedSpectrumMask builds per-bin weights from each
 * note's predicted harmonics. CalculateMeasureFitFunction takes that mask and an unwanted-energy
 * mask. For every FFT frame of each candidate, it rewards energy inside the expected mask and
 * damps energy inside the unwanted mask. It writes a Fit onto every candidate and returns the
 * Second of the best one.
 */
using System;
using System.Collections.Generic;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.VoiceData;

namespace SolnoLor.AudioAnalysis.Algorithms.AudioToSheetSynching
{
    public class MeasureFinder
    {
        /// <summary>
        /// Per frame, the fit is expectedSum / sqrt(1 + unwantedSum), for example 0.4 / sqrt(1.44)
        /// = 0.333. Frame fits are averaged over FourierChunkSet and scaled by Weight. Both masks
        /// and every frame must hold at least upperFreqIndex entries.
        /// </summary>
        public static float CalculateMeasureFitFunction(float[] expectedMeasureSpectrumMask, float[] unwantedSpectrumMask, List<MeasureDerivedChunkElements> possiblePositions, out float highestFit)
        {
            foreach (MeasureDerivedChunkElements chunk in possiblePositions)
            {
                double sumFit = 0;

                foreach (var chunkFft in chunk.FourierChunkSet)
                {
                    // low frequency sums are high but don't reflect a distinct tone.
                    float sum = 0;
                    int lowerFreqIndex = 10;     //low frequency expected tones should be above 200Hz
                    int upperFreqIndex = 1000;     // 1000*sr/conf.FFTSampleSize = 1000 * 48000 / 8192 = 5859Hz

                    float[] chunkFft2 = new float[upperFreqIndex];

                    for (int i = lowerFreqIndex; i < upperFreqIndex; i++)
                    {
                        float temp = chunkFft[i];

						chunkFft2[i] += temp;
                        sum += temp;
                    }

                    // Dividing by the band total makes the band sum to 1, so chunks are compared
                    // by spectral shape rather than loudness.
                    for (int i = lowerFreqIndex; i < upperFreqIndex; i++) { chunkFft2[i] /= sum; }

                    double expectedSum = 0;
                    double unwantedSum = 0;
                    for (int i = lowerFreqIndex; i < upperFreqIndex; i++)
                    {
                        double temp = chunkFft2[i];

						double temp2 = temp * expectedMeasureSpectrumMask[i];
                        expectedSum += temp2;

                        double temp3 = temp * unwantedSpectrumMask[i];
                        unwantedSum += temp3;
                    }

                    // A frame with no expected energy adds nothing, even if it has unwanted
                    // energy.
                    if (expectedSum != 0)
                    { sumFit += (float)expectedSum / Math.Pow(1 + unwantedSum, (double)0.5); }

                }

                // With no matching energy the fit is zero.
                if (sumFit > 0)
                { chunk.Fit = (float)(chunk.Weight * (sumFit / chunk.FourierChunkSet.Count)); }
                else
                { chunk.Fit = 0; }
            }


            // The strict comparison keeps the earliest candidate on ties. If no Fit is above zero
            // or the list is empty, the method returns 0 with highestFit 0.
            float bestPosition = 0;
            highestFit = 0;
            foreach (MeasureDerivedChunkElements chunk in possiblePositions)
            {
                if (highestFit < chunk.Fit)
                {
                    highestFit = chunk.Fit;
                    bestPosition = chunk.Second;
                }
            }

            return bestPosition;

        }

        /// <summary>
        /// The mask length comes from the FFT length for sampleSize, and its bins span 0 to
        /// samplingFrequency/2. Each harmonic marks the bins within Frequency ± Width/100 with
        /// weight exp(-(Order-1)/3), for example 1 for order 1 and about 0.37 for order 4.
        /// Overlapping harmonics keep the larger weight.
        /// </summary>
        public static float[] GetExpectedSpectrumMask(List<Note> notes, int samplingFrequency, int sampleSize, bool useFallOff = true)
        {
            float[] fftPositions = new float[Common.Audio.FftHelper.calcFFTLength((uint)sampleSize)];
            EvenlySpacedDataObject fftLengthToFreq = new EvenlySpacedDataObject(fftPositions, 0, samplingFrequency / 2);

            foreach (Note note in notes)
            {
                var tone = Tone.getPredictedTone(note.Pitch.getHalfTone(), 5000f);

                foreach (Harmonic harmonic in tone.Harmonics)
                {
                    float temp2 = 1;
                    if (useFallOff)
                    {
                        // Allow much lower amplitudes for high harmonics
                        temp2 = (float)Math.Exp(-(harmonic.Order - 1f) / 3f);
                    }
                    int lowerFreqCutoff = fftLengthToFreq.transformUnitValueToNearestIndex(harmonic.Peak.Frequency - harmonic.Peak.Width / 100);
                    int upperFreqCutoff = fftLengthToFreq.transformUnitValueToNearestIndex(harmonic.Peak.Frequency + harmonic.Peak.Width / 100);
                    for (int freq = lowerFreqCutoff; freq <= upperFreqCutoff; freq++)
                    {
                        fftPositions[freq] = Math.Max(temp2, fftPositions[freq]);
                    }
                }
            }



            return fftPositions;
        }
    }
}
