using System;
using System.Collections.Generic;

namespace SolnoLor.AudioAnalysis.DataObjects
{
    /// <summary>
    /// A peak found in the spectrum, or a virtual one built for prediction; virtual peaks may have
    /// zero height and energy.
    /// </summary>
    public class SpectralPeak
    {

        public float Frequency;
        public float Width;
        public float Energy;
        public float NoiseEnergy;
        public float height;
        public float socketHeight;
        public float phase;
        public float fundamentalVoting;                // the amount of votes this peak has got for being a fundamental
        public bool hasBeenAssigned = false;        // determines if this peak has already been added to a tone (for calculating the last momentum)
        public bool IsStrongPeak = false;
        public bool foundOnDemand = false;          // the peak has been found in another octave and not in the interval at hand


        /// <summary>
        /// Back references to the tones using this peak as a harmonic; kept free of duplicates by
        /// addTone.
        /// </summary>
        public readonly List<Tone> tones = new List<Tone>();        // every tone can be mapped to at least one peak

        public SpectralPeak(float frequency, float phase, float width, float height, float energy)
        {
            Frequency = frequency;
            Energy = energy;
            this.phase = phase;
            Width = width;
            this.height = height;
        }

        public SpectralPeak(float frequency, float phase, float width, float height, float socketHeight, float intensity) :
            this(frequency, phase, width, height, intensity)
        {
            this.socketHeight = socketHeight;
        }

        /// <summary>
        /// No guard: a NoiseEnergy of zero gives infinity, or NaN when Energy is also zero.
        /// </summary>
        public float SignalToNoiseRatio
        {
            get
            { return Energy / NoiseEnergy; }
        }

        public static float calculateFrequencyOverlap(SpectralPeak peak1, SpectralPeak peak2)
        {
            return calculateFrequencyOverlap(peak1.Frequency, peak1.Width, peak2.Frequency, peak2.Width);
        }

        /// <summary>
        ///  calculates how much two frequencies (areas) overlap
        /// </summary>
        /// <returns>returns the ratio of overlap 0.0-1.0</returns>
        public static float calculateFrequencyOverlap(float peak1Frequency, float peak1Width, float peak2Frequency, float peak2Width)
        {
            // Divides by the narrower width, so a narrow peak lying fully inside a wide one gives
            // 1.0. Example: widths 2 and 4 at the same frequency overlap by 2, and 2 / 2 = 1.0.
            float smallestFrequency = peak1Width;
            if (smallestFrequency > peak2Width)
                smallestFrequency = peak2Width;
            float lowEdge = Math.Max(peak1Frequency - peak1Width / 2, peak2Frequency - peak2Width / 2);
            float highEdge = Math.Min(peak1Frequency + peak1Width / 2, peak2Frequency + peak2Width / 2);
            // Clamped to zero so peaks lying apart give 0 instead of a negative value.
            float overlap = Math.Max(0, highEdge - lowEdge);

            return overlap / smallestFrequency;
        }

        /// <summary>
        /// Returns the squared overlap relative to both peaks' triangle areas, roughly 0 to 1;
        /// identical peaks give 1.
        /// </summary>
        public static float calculateNormalizedOverlap(SpectralPeak peak1, SpectralPeak peak2)
        {
            //have one of the peaks the height of zero (which is extremely likely for virtual harmonics) or no energy
            //(which is the case for leakage based virtual peaks calculated in "getHarmonicBasedOnLeakage")
            if ((Math.Abs(peak1.height) < 1e-07f && Math.Abs(peak1.Energy) < 1e-07f) ||
                (Math.Abs(peak2.height) < 1e-07f && Math.Abs(peak2.Energy) < 1e-07f))      //cant be sure that peaks height is zero but can be sure that they are not really physically existing (very unlikely)
            {
                //we cannot use the peaks height here since its unreliable, so we use their widthes instead 
                float lowEdge = Math.Max(peak1.Frequency - peak1.Width / 2, peak2.Frequency - peak2.Width / 2);
                float highEdge = Math.Min(peak1.Frequency + peak1.Width / 2, peak2.Frequency + peak2.Width / 2);
                float widthOverlap = Math.Max(0, highEdge - lowEdge);
                // Example: widths 2 and 2 with centres 1 apart overlap by 1, giving 1 * 1 / (2 *
                // 2) = 0.25.
                return widthOverlap * widthOverlap / (peak1.Width * peak2.Width);
            }


            double sumOfWidthes = peak1.Width / 2 + peak2.Width / 2;
            double distanceOfFrequencies = Math.Abs(peak1.Frequency - peak2.Frequency);
            //peaks are not overlapping at all
            if (distanceOfFrequencies > sumOfWidthes)
                return 0.0f;

            // Each peak is treated as a triangle of area height * width / 2; this is the smaller
            // peak's area.
            double minSurface = Math.Min(peak1.height, peak2.height) * Math.Min(peak1.Width, peak2.Width) / 2;

            // The overlap shrinks linearly from minSurface at equal centres to zero when the
            // centres are a half-width sum apart.
            double overlap = minSurface * Math.Abs(sumOfWidthes - distanceOfFrequencies) / sumOfWidthes;
            // Dividing the squared overlap by the product of both triangle areas scales the
            // result. Two identical peaks give minSurface squared over the same value, which is 1.
            return (float)(overlap * overlap / (peak1.height * peak1.Width * peak2.height * peak2.Width / 4));
        }

        /// <summary>
        /// Same tests as calculateNormalizedOverlap, but in the physical case the result is an
        /// unnormalized area-like value, not a ratio.
        /// </summary>
        public static float calculateOverlapArea(SpectralPeak peak1, SpectralPeak peak2)
        {
            //have one of the peaks the height of zero (which is extremely likely for virtual harmonics)
            if ((Math.Abs(peak1.height) < 1e-07f && Math.Abs(peak1.Energy) < 1e-07f) ||
                (Math.Abs(peak2.height) < 1e-07f && Math.Abs(peak2.Energy) < 1e-07f))
            {
                //we cannot use the peaks height here since its unreliable, so we use their widthes instead 
                float lowEdge = Math.Max(peak1.Frequency - peak1.Width / 2, peak2.Frequency - peak2.Width / 2);
                float highEdge = Math.Min(peak1.Frequency + peak1.Width / 2, peak2.Frequency + peak2.Width / 2);
                float widthOverlap = Math.Max(0, highEdge - lowEdge);
                return widthOverlap * widthOverlap / (peak1.Width * peak2.Width);
            }

            double sumOfWidthes = peak1.Width / 2 + peak2.Width / 2;
            double distanceOfFrequencies = Math.Abs(peak1.Frequency - peak2.Frequency);
            if (distanceOfFrequencies > sumOfWidthes)
                return 0.0f;

            double minSurface = Math.Min(peak1.height, peak2.height) * Math.Min(peak1.Width, peak2.Width) / 2;

            // The area shrinks with the square of the remaining distance. Example: centres half a
            // width sum apart give one quarter of minSurface.
            double overlap = minSurface / sumOfWidthes / sumOfWidthes;
            double result = overlap * Math.Pow(sumOfWidthes - distanceOfFrequencies, 2);
            return (float)result;
        }

        public static float calculateShapeRatio(SpectralPeak peak)
        {
            // Height per width: larger for sharp peaks. A zero width gives infinity or NaN.
            float ratio = peak.height / peak.Width;
            return ratio;
        }


        /// <summary>
        /// Tones are compared with Equals, so the same tone is never listed twice.
        /// </summary>
        public void addTone(Tone tone)
        {
            foreach (Tone t in tones)
            {
                if (tone.Equals(t))
                {
                    // this tone is already contained in tone list
                    return;
                }
            }
            // add tone to tone linked list
            tones.Add(tone);
        }
        public void removeTone(Tone tone)
        {
            // remove tone from tone linked list
            foreach (Tone t in tones)
            {
                if (t.Equals(tone))
                {
                    // Returning straight after Remove is required, because changing the list while
                    // the foreach continues would throw.
                    tones.Remove(t);
                    return;
                }
            }
        }

    }
}
