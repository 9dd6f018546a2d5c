/*
 * Estimates a single pitch from a block of 16-bit samples. The block is band-limited by a lowpass
 * and a highpass filter, and a start point is chosen at a sign change. An inverted
 * sum-of-differences function over a fixed 200-sample window is then searched for its first strong
 * peak. reset derives the filters and the lag bounds from the sample rate and frequency limits;
 * the constructor calls it, and it must run before process. process returns at most one (time in
 * ms, frequency, amplitude) entry and leaves the last difference function in Akf.
 */
using System;
using System.Collections.Generic;
using AudioProcessing;

namespace AudioAnalysis.Algorithms
{
    public class MonophoneAkfPitchDetector
    {
        /// <summary>
        /// Divides the estimated period to size the center-of-mass window around the chosen peak in
        /// calcFirstMatchIndex.
        /// </summary>
        private const int quarterPeriodDivider = 4;
        private int sampleRate;

        private LowpassFilter lp;
        private HighpassFilter hp;

        /// <summary>
        /// Holds the array from the latest process call that got past the length and start-point
        /// checks; it is null until then.
        /// </summary>
        public float[] Akf { get => akf; }

        private float minFrequency = 70f;
        private float maxFrequency = 1500f;
        /// <summary>
        /// Threshold for the square root of the summed squares over one period of filtered signal;
        /// process drops results at or below it.
        /// </summary>
        private float minAmplitude = 500f;
        /// <summary>
        /// Samples compared per lag; process needs at least twice this many samples.
        /// </summary>
        private int windowSize = 200;

        /// <summary>
        /// Largest lag in samples, taken from minFrequency; e.g. 44100 Hz / 70 Hz gives 630.
        /// </summary>
        private int maxIndex;
        /// <summary>
        /// Smallest lag in samples, taken from maxFrequency; e.g. 44100 / 1600 = 27.56, rounded up
        /// to 28.
        /// </summary>
        private int minIndex;

        /// <summary>
        /// Width in samples of the sign-change test window; it is kept even so it splits into two
        /// equal halves.
        /// </summary>
        private int indexRange;
        private int indexHalfRange;

        private float[] akf;

        public MonophoneAkfPitchDetector(int sampleRate, float minFrequency = 70, float maxFrequency = 1600)
        {
            this.minFrequency = minFrequency;
            this.maxFrequency = maxFrequency;
            this.reset(sampleRate);
        }

        public void reset(int sampleRate)
        {
            this.sampleRate = sampleRate;

            // The cutoffs sit a margin outside the frequency limits: lowpass at 1.33 ×
            // maxFrequency, highpass at 0.9 × minFrequency. New filter objects are built on every
            // reset.
            lp = new LowpassFilter(this.sampleRate, this.maxFrequency * 1.33f);
            hp = new HighpassFilter(this.sampleRate, this.minFrequency * 0.9f);

            maxIndex = (int)Math.Floor((double)(this.sampleRate / this.minFrequency));
            minIndex = (int)Math.Ceiling((double)(this.sampleRate / this.maxFrequency));

            // The test window is at most 8 samples and at most half the shortest period, rounded
            // down to even. With minIndex 28 it is min(8, 14) = 8, half range 4. With minIndex
            // below 4 it becomes 0, and findFirstZeroCrossingIndex then returns 0.
            int maxIndexRange = minIndex / 2;
            indexRange = Math.Min(8, maxIndexRange);
            if (indexRange % 2 != 0)
                indexRange--;
            indexHalfRange = indexRange / 2;
        }

        public List<(float timeFrame, float pitch, float amplitude)> process(short[] signal)
        {
            List<(float timeFrame, float pitch, float amplitude)> pitchesWithTimeFrame = new List<(float, float, float)>();

            // Blocks shorter than two windows yield an empty list.
            if (signal.Length < (2 * windowSize))
                return pitchesWithTimeFrame;

            float[] filteredSignal = preprocessing(signal);

            // The comparison window and the amplitude sum both start here; with no sign change
            // found this is 0 and the block is analyzed from its first sample.
            int startIndex = findFirstZeroCrossingIndex(filteredSignal);
            // A start too late to fit a full comparison window yields an empty list.
            if (startIndex > signal.Length - windowSize)
                return pitchesWithTimeFrame;

            akf = calcLeastSquaresAkf(filteredSignal, startIndex);
            // The result is a fractional lag in samples; 0 means no usable peak.
            float halfCorrelationLag = calcFirstMatchIndex(akf, minIndex);
            float correlationLag = halfCorrelationLag;

            if (halfCorrelationLag > 0f)
            {
                // Sums squares from startIndex through the whole-sample part of startIndex + lag,
                // about one period.
                float fractionalAmplitude = calcAmplitude(filteredSignal, startIndex, startIndex + correlationLag);
                if (fractionalAmplitude > minAmplitude)
                {
                    // Example: at 44100 Hz a lag of 100.5 samples gives 438.8 Hz. It is reported
                    // at the period's midpoint, start + 50.25 samples, converted to milliseconds
                    // from the block's first sample.
                    float frequency = sampleRate / correlationLag;
                    float timeFrame = startIndex + correlationLag / 2;
                    float timeMs = 1000f / sampleRate * timeFrame;
                    pitchesWithTimeFrame.Add((timeMs, frequency, fractionalAmplitude));
                }
            }

            return pitchesWithTimeFrame;
        }

        private float[] preprocessing(short[] signal)
        {
            float[] filteredSignal = new float[signal.Length];
            for (int i = 0; i < signal.Length; i++)
            {
                // Each sample goes through the lowpass first and then the highpass, in block
                // order.
                filteredSignal[i] = hp.Process(lp.Process(signal[i]));
            }

            return filteredSignal;
        }

        /// <summary>
        /// Slides an indexRange-wide window and returns its midpoint at the first position that
        /// meets two tests. The first half must be clearly one sign, meaning its sign sum has
        /// magnitude at least 2, and the signs of the whole window must cancel out. With half range
        /// 4, +1,+1,+1,+1 followed by -1,-1,-1,-1 qualifies. Returns 0 when no position qualifies.
        /// </summary>
        private int findFirstZeroCrossingIndex(float[] input)
        {
            int i = 0;
            while (i < input.Length - indexRange)
            {
                int signOfFirstHalf = 0;
                for (int j = 0; j < indexHalfRange; j++)
                {
                    signOfFirstHalf += Math.Sign(input[i + j]);
                }
                if(Math.Abs(signOfFirstHalf) < 2)
                {
                    i++;
                    continue;
                }

                int signOfSecondHalf = 0;
                for (int j = indexHalfRange; j < indexRange; j++)
                {
                    signOfSecondHalf += Math.Sign(input[i + j]);
                }

                bool zeroCrossDetected = signOfFirstHalf + signOfSecondHalf == 0;
                if (zeroCrossDetected)
                    return i + indexHalfRange;

                i++;
            }

            return 0;
        }

        /// <summary>
        /// Fills lags from minIndex up to, but excluding, the smaller of maxIndex and the samples
        /// left after startIndex and one window. Each entry is the sum of absolute sample
        /// differences over windowSize samples, and that bound keeps input[index + i] inside the
        /// array. Each sum is then inverted as (mean of the nonzero sums − sum), so close matches
        /// become high positive peaks. Entries below minIndex stay 0.
        /// </summary>
        private float[] calcLeastSquaresAkf(float[] input, int startIndex = 0)
        {
            int lastIndex = Math.Min(maxIndex, input.Length - startIndex - windowSize);

            float[] autoCorrelationFunction = new float[lastIndex];
            double meanNonZero = 0.0;
            int nonZeroCount = 0;

            for (int i = minIndex; i < lastIndex; i++)
            {
                float currentAkfValue = 0f;
                for (int j = 0; j < windowSize; j++)
                {
                    int index = startIndex + j;
                    currentAkfValue += Math.Abs(input[index] - input[index + i]);
                }
                autoCorrelationFunction[i] = currentAkfValue;
                if (currentAkfValue > 0f)
                {
                    nonZeroCount++;
                    meanNonZero += currentAkfValue;
                }
            }

            // Lags whose sum is exactly zero are left out of the mean, but they are still inverted
            // and end at the mean itself, the highest possible value.
            float averageNonZero = (float)(meanNonZero / nonZeroCount);
            for (int i = minIndex; i < autoCorrelationFunction.Length; i++)
            {
                autoCorrelationFunction[i] = averageNonZero - autoCorrelationFunction[i];
            }

            return autoCorrelationFunction;
        }

        /// <summary>
        /// Returns the estimated period in fractional samples, or 0. It returns 0 when the deepest
        /// trough is larger than 0.8 times the highest peak, so no lag stands out. Otherwise it
        /// walks lags upward, tracking the top of each climb above 85% of the maximum. Peaks below
        /// 5 × minIndex are counted and skipped, and the first peak at or beyond that lag is
        /// refined and divided by the count.
        /// </summary>
        private float calcFirstMatchIndex(float[] input, int startIndex)
        {
            // calc signal range
            float maxData = float.MinValue;
            float minData = float.MaxValue;
            for (int i = startIndex; i < input.Length; i++)
            {
                float currentData = input[i];
                minData = Math.Min(currentData, minData);
                maxData = Math.Max(currentData, maxData);
            }
            if (-minData / maxData > 0.8f)
                return 0f;

            float peakThreshold = maxData * 0.85f;
            int sumIndex = 0;
            int count = 1;
            for (int i = startIndex + 1; i < input.Length - indexHalfRange; i++)
            {
                float currentValue = input[i];
                if (currentValue > peakThreshold && currentValue > input[i - 1])
                {
                    // sumIndex ends as the last rising sample, which is the local maximum of this
                    // peak.
                    sumIndex = i;
                }
                else if (sumIndex > 0)
                {
                    // Example with minIndex 28, giving a limit of 140: peaks at 30, 60, 90 and 120
                    // are counted, bringing count to 5, and the peak at 150 stops the scan, giving
                    // 150 / 5 = 30 samples. If the scan ends right after a skipped peak, sumIndex
                    // is 0 and the result is 0.
                    if (sumIndex < (minIndex * 5))
                    {
                        sumIndex = 0;
                        count++;
                    }
                    else
                        break;
                }
            }

            float fractionalIndex = 0f;
            // Half-width of the refinement window is a quarter of the estimated period, capped at
            // 5 and at the samples left after the peak, and at least 1. For 150 / 5 = 30 that is
            // min(7, 5) = 5.
            int windowIndexRange = Math.Max(1, Math.Min(((sumIndex / count) / quarterPeriodDivider), Math.Min(5, input.Length - sumIndex - 1)));
            if (sumIndex > startIndex)
            {

                // Center of mass calculation
                double meanIndex = 0;
                double totalWeight = 0;
                for (int i = sumIndex - windowIndexRange; i <= sumIndex + windowIndexRange; i++)
                {
                    float currentValue = input[i];
                    // Only positive values carry weight in the center of mass.
                    if (currentValue <= 0f)
                        continue;
                    meanIndex += currentValue * i;
                    totalWeight += currentValue;
                }
                // The weighted mean lag is divided by the peak count, matching the integer
                // estimate above.
                fractionalIndex = (float)(meanIndex / totalWeight / count);
            }

            return fractionalIndex;
        }

        /// <summary>
        /// Square root of the sum, not the mean, of squares from startIndex through
        /// floor(stopIndex), so the value grows with the number of samples summed.
        /// </summary>
        public static float calcAmplitude(float[] signal, int startIndex, float stopIndex)
        {
            double acc = 0f;
            for (int i = startIndex; i <= stopIndex; i++)
            {
                acc += Math.Pow(signal[i], 2);
            }
            return (float)Math.Sqrt(acc);
        }
    }
}
