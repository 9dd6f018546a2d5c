/*
 * Converts between FFT bin indices and frequencies and measures the spectrum inside a frequency
 * band. The band routines turn the band edges into fractional bin positions and weight each edge
 * bin by the share of it the band covers. Interior bins are added whole, and the routines report
 * the total and the largest weighted value. The longer overload also estimates a centre frequency
 * from the bins that stand clearly above the rest. The peak and single-bin helpers only choose
 * band edges and delegate to these routines.
 */
namespace SolnoLor.Common.Audio
{
    using System;

    using SolnoLor.Common.Statistics;

    internal class FfftInfo
    {
        public FfftInfo()
        {
        }
    }

    public static class FftHelper
    {
        /// <summary>
        /// Number of bins of a real-input FFT from 0 up to half the sampling rate: 1024 samples
        /// give 513 bins, and integer division makes 1025 samples give 513 as well.
        /// </summary>
        public static uint calcFFTLength(uint sampleSize)
        {
            return (sampleSize / 2) + 1;
        }

        /// <summary>
        /// Example: 1024 samples at 44100 Hz give about 43.07 Hz per bin.
        /// </summary>
        public static float calcFrequencyResolution(uint numberOfSamples, uint samplingFrequency)
        {
            // Tfft = numberOfSamples / samplingFrequency;
            // frequencyResolution = 1.0f / Tfft
            // or: samplingFrequency/numberOfSamples
            return (float)samplingFrequency / (float)numberOfSamples;
        }

        // returns the center frequency of an arrayIndex after fft of a spectrum
        public static float calcFrequencyFromFFTArrayIndex(uint numberOfSamples, uint samplingFrequency, int index)
        {
            // Example: bin 10 at about 43.07 Hz per bin is about 430.7 Hz.
            return index * calcFrequencyResolution(numberOfSamples, samplingFrequency);
        }

        // returns the index of an array after fft corresponding to a certain center frequency
        public static uint calcFFTArrayIndexFromFrequency(uint sampleSize, uint samplingFrequency, float frequency)
        {
            // Rounds to the nearest bin: 440 Hz at about 43.07 Hz per bin is 10.2, which gives bin
            // 10.
            return (uint)Math.Round(frequency / calcFrequencyResolution(sampleSize, samplingFrequency));
        }

        /// <summary>
        /// Measures a band peakWidth wide centred on peakFrequency, so a width of 100 Hz around 440
        /// Hz covers 390 to 490 Hz.
        /// </summary>
        public static float getPeakEnergy(float[] amplitudeData, float frequencyResolution, float peakFrequency, float peakWidth, out float maxAmplitude)
        {
            float ret;
            getSpectralRangeParams(amplitudeData, frequencyResolution, peakFrequency - (peakWidth / 2), peakFrequency + (peakWidth / 2), out ret, out maxAmplitude);

            return ret;
        }

        /// <summary>
        /// Measures the same band as the overload above and also returns the estimated centre
        /// frequency of the energy in it.
        /// </summary>
        public static float getPeakEnergy(float[] amplitudeData, float frequencyResolution, float peakFrequency, float peakWidth, out float maxAmplitude, out float cogFrequency)
        {
            float ret;
            getSpectralRangeParams(amplitudeData, frequencyResolution, peakFrequency - (peakWidth / 2), peakFrequency + (peakWidth / 2), out ret, out maxAmplitude, out cogFrequency);

            return ret;
        }

        /// <summary>
        /// Measures a band exactly one bin wide around frequency. Centred on bin k, the band
        /// returns that bin's amplitude exactly, because the lower neighbour gets weight 0 and bin
        /// k gets weight 1.
        /// </summary>
        public static float getSpectralEnergy(float[] amplitudeData, float frequencyResolution, float frequency)
        {
            float maxamp;
            float ret;
            getSpectralRangeParams(amplitudeData, frequencyResolution, frequency - (frequencyResolution / 2), frequency + (frequencyResolution / 2), out ret, out maxamp);

            return ret;
        }

        /// <summary>
        /// Tapers both ends in place with a rising half cosine over fadeLen samples and returns the
        /// same array, leaving the middle untouched. Example: 1000 samples with relFadeLength 0.1
        /// fade the first and last 100, with factor 0 at the outer sample and 0.5 at the 50th. A
        /// fade of zero length skips the loop, and relFadeLength above 0.5 makes the two fades
        /// overlap, so some samples are scaled twice.
        /// </summary>
        public static float[] applyCustomHanningWindow(ref float[] data, float relFadeLength)
        {
            int len = data.Length;
            int fadeLen = (int)(len * relFadeLength);

            double f = Math.PI / fadeLen;

            for (int i = 0; i < fadeLen; ++i)
            {
                var newVal = 0.5 * (1 - Math.Cos(f * i));
                data[i] = (float)(newVal * data[i]);
                var j = len - 1 - i;
                data[j] = (float)(newVal * data[j]);
            }

            return data;
        }

        /// <summary>
        /// Bin i is treated as spanning i-0.5 to i+0.5. The low edge bin is weighted by its part
        /// above lowIndex and the high edge bin by its part below highIndex. Trace with a flat
        /// spectrum of 1s, 9 Hz bins and a band of 90 to 150 Hz: indices 10 and 16.67 give bins 10
        /// and 17 with weights 0.5 and 0.17, plus six whole bins between them. The energy is 6.67,
        /// which equals the band width in bins.
        /// </summary>
        public static void getSpectralRangeParams(float[] amplitudeData, float frequencyResolution, float lowFrequency, float highFrequency, out float energy, out float maxAmplitude)
        {
            float lowIndex = lowFrequency / frequencyResolution;
            float highIndex = highFrequency / frequencyResolution;

            int low = (int)Math.Floor(lowIndex);
            int high = (int)Math.Floor(highIndex);
            energy = 0;
            maxAmplitude = 0;

            // A fractional part over 0.5 means the edge lies in the next bin's span.
            if (lowIndex - low > 0.5)
            {
                low++;
            }

            // Clamps into the array so a band that reaches past either end still reads a valid
            // bin.
            low = Math.Min(amplitudeData.Length - 1, Math.Max(0, low));
            float val = amplitudeData[low] * (0.5f + low - lowIndex);
            energy += val;
            maxAmplitude = Math.Max(maxAmplitude, val);

            if (highIndex - high > 0.5)
            {
                high++;
                high = Math.Min(amplitudeData.Length - 1, high);
            }

            high = Math.Min(amplitudeData.Length - 1, Math.Max(0, high));

            // When both edges fall in one bin, that bin is weighted by the band width in bins, and
            // this replaces the low-edge value already added.
            if (low == high)
            {
                maxAmplitude = amplitudeData[low] * (highIndex - lowIndex);
                energy = maxAmplitude;
            }
            else
            {
                for (int i = low + 1; i < high; i++)
                {
                    val = amplitudeData[i];
                    maxAmplitude = Math.Max(maxAmplitude, val);
                    energy += val;
                }

                val = amplitudeData[high] * (0.5f + highIndex - high);
                maxAmplitude = Math.Max(maxAmplitude, val);
                energy += val;
            }
        }
        /// <summary>
        /// Applies the same weighting as the overload above and also returns meanFreq, which
        /// defaults to the band's midpoint and keeps that value when the band fits in one bin.
        /// </summary>
        public static void getSpectralRangeParams(float[] amplitudeData, float frequencyResolution, float lowFrequency, float highFrequency, out float energy, out float maxAmplitude, out float meanFreq)
        {
            meanFreq = (highFrequency + lowFrequency) / 2;
            float lowIndex = lowFrequency / frequencyResolution;
            float highIndex = highFrequency / frequencyResolution;

            int low = (int)Math.Floor(lowIndex);
            int high = (int)Math.Floor(highIndex);
            energy = 0;
            maxAmplitude = 0;

            if (lowIndex - low > 0.5)
            {
                low++;
            }

            low = Math.Min(amplitudeData.Length - 1, Math.Max(0, low));
            float val = amplitudeData[low] * (0.5f + low - lowIndex);
            energy += val;
            maxAmplitude = Math.Max(maxAmplitude, val);

            if (highIndex - high > 0.5)
            {
                high++;
            }

            high = Math.Min(amplitudeData.Length - 1, Math.Max(0, high));

            if (low == high)
            {
                maxAmplitude = amplitudeData[low] * (highIndex - lowIndex);
                energy = maxAmplitude;
            }
            else
            {
                // Holds the weighted value of every bin in the band, indexed from low, for the
                // centre estimate below.
                float[] rangeData = new float[1 + high - low];
                rangeData[0] = val;
                for (int i = low + 1; i < high; i++)
                {
                    val = amplitudeData[i];
                    rangeData[i - low] = val;
                    maxAmplitude = Math.Max(maxAmplitude, val);
                    energy += val;
                }

                val = amplitudeData[high] * (0.5f + highIndex - high);
                rangeData[high - low] = val;
                maxAmplitude = Math.Max(maxAmplitude, val);
                energy += val;

                // Only bins above a quarter of the band's largest value take part, each weighted
                // by how far it exceeds that threshold, so low background across the band does not
                // pull the estimate. In the flat test spectrum, the 0.17 high edge is dropped, the
                // 0.5 low edge weighs 0.25 and the inner bins weigh 0.75 each.
                var threshold = maxAmplitude * 0.25f;
                var filteredAmplData = new System.Collections.Generic.List<float>();
                var filteredFreqData = new System.Collections.Generic.List<float>();

                for (int i = low; i <= high; i++)
                {
                    int ind = i - low;
                    var delData = rangeData[ind] - threshold;

                    if (delData > 0)
                    {
                        filteredAmplData.Add((float)delData);
                        filteredFreqData.Add(((float)i) * frequencyResolution);
                    }
                }

                // If no bin clears the threshold, meanFreq keeps the band midpoint.
                if(filteredFreqData.Count > 0)
                {
                    double l;
                    meanFreq = MathExtensions.meanWeighted(filteredFreqData.ToArray(), filteredAmplData.ToArray(), out l);
                }
            }
        }

        /// <summary>
        /// Runs the centre estimate on a flat spectrum of 1024 ones with 9 Hz bins and a band of 90
        /// to 150 Hz, then discards the results.
        /// </summary>
        public static void test_SpectralRange()
        {
            var vals = new float[1024];

            for (int i = 0; i < vals.Length; i++)
            {
                vals[i] = 1.0f;
            }

            float d;
            float m;
            float meanFreq;

            getSpectralRangeParams(vals, 9, 90, 150, out d, out m, out meanFreq);
        }
    }
}
