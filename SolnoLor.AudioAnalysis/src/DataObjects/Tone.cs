using System;
using System.Collections.Generic;
using GalmeTix.Interfaces;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.AudioAnalysis.DataObjects
{
    /// <summary>
    /// Represents a single tone estimation
    /// </summary>
    public class Tone : ITone, IDisposable
    {

        private float intensity;
        private float frequency;
        private float width;
        private float height;
        private float combQuality;
        private float quality;
        private float harmonicMatchingQuality;
        private float signalToNoiseRatio;
        public float fundamentalMatchScore;
        public float harmonicMatchScore;

        /// <summary>
        /// Static and not synchronized, so IDs are unique only when tones are created on one
        /// thread.
        /// </summary>
        private static uint instanceCounter = 0;

        /// <summary>
        /// this list holds all harmonic peaks a tone has, sorted by the order of the harmonics.
        /// when harmonics are filtered out, the order is maintained (so an order 4 entry 
        /// directly following an order 2 entry means that the harmonic of order 3 has been filtered out)
        /// </summary>
        public List<Harmonic> Harmonics = new List<Harmonic>();
        public bool associated = false;     // was this tone already associated to an sps entry ?
        public PersistentTone Parent = null;

        public Tone()
        {
            setID();
        }

        public Tone(Harmonic fundamental)
            : this()
        {
            addHarmonic(fundamental);
            calculateFundamentalParametersFromHarmonics();
            calculateQualityParametersFromHarmonics();
        }

        /// <summary>
        /// unique indentifier for this tone
        /// </summary>
        public uint ID { get; private set; }

        /// <summary>
        /// Returns this tones estimated intensity
        /// </summary>
        public float Intensity => intensity;

        /// <summary>
        /// Returns this tones estimated center frequency
        /// </summary>
        public float Frequency => frequency;

        /// <summary>
        /// Returns this tones estimated width
        /// </summary>
        public float Width => width;

        /// <summary>
        /// Returns this tones estimated height
        /// </summary>
        public float Height => height;

        /// <summary>
        /// Returns this tones estimated harmonics comb quality
        /// </summary>
        public float CombQuality => combQuality;

        /// <summary>
        /// Returns this tones estimated harmonic matching quality
        /// </summary>
        public float HarmonicMatchingQuality => harmonicMatchingQuality;

        /// <summary>
        /// Returns the signal to noise ratio of this tones harmonics
        /// </summary>
        public float SignalToNoiseRatio => signalToNoiseRatio;

        /// <summary>
        /// Returns an estimation of the tone quality based on comb quality, harmonic matching quality,
        /// shape and intensity of the tone.
        /// </summary>
        public float Quality => quality;


        /// <summary>
        /// Calculates the weight normalization constant for the harmonic weights.
        /// </summary>
        /// <param name="predictedHarmonics">A list of harmonics (e.g. the predicted harmonics of a known tone height)</param>
        /// <returns>The normalization constant of the harmonic weights</returns>
        public static float calcHarmonicsWeight(List<Harmonic> predictedHarmonics)
        {
            float sum = 0.0f;
            foreach (Harmonic h in predictedHarmonics)
            {
                sum += Harmonic.calcOrderDependentWeight(h);
            }
            return sum;
        }

        /// <summary>
        /// Calculates the weight normalization constant for the harmonic weights.
        /// </summary>
        /// <param name="highestOrder">The highest order of the harmonics</param>
        /// <returns>The normalization constant of the harmonic weights</returns>
        public static float calcHarmonicsWeight(int highestOrder)
        {
            float sum = 0.0f;
            for (int i = 1; i <= highestOrder; ++i)
            {
                sum += Harmonic.calcOrderDependentWeight(i);
            }
            return sum;
        }

        /// <summary>
        /// Builds an ideal tone for a key with unit height and all harmonic weights 1. Width widens
        /// with the square root of the order, and the quality values are left uncomputed.
        /// </summary>
        public static Tone getPredictedTone(float key, float highFrequencyCutOff)
        {
            Tone result = new Tone();
            float frequency = Pitch.calcFrequency(key);
            // The fundamental's width spans from one key below to one key above.
            float baseWidth = Pitch.calcFrequency(key + 1) - Pitch.calcFrequency(key - 1);
            float height = 1;
            // from 1. to 15. harmonic if their frequencies are below the cut off frequency
            for (int n = (int)Math.Max(1, Math.Min(15, (int)highFrequencyCutOff / frequency)), i = 1; i <= n; ++i)
            {
                float curWidth = (float)(baseWidth * Math.Sqrt(i));
                result.addHarmonic(new Harmonic(new SpectralPeak(frequency * i, 0,
                    curWidth, height, height * curWidth), i, 1));
            }
            result.calculateFundamentalParametersFromHarmonics();
            return result;
        }

        /// <summary>
        /// Only peaks owned by this tone alone are counted. If there are none, 0 / 0 gives NaN.
        /// </summary>
        public float calcAverageHarmonicIntensityForOwnHarmonics()
        {
            int count = 0;
            float sum = 0;
            foreach (Harmonic h in Harmonics)
            {
                // count only distinct harmonics
                if (h.Peak.tones.Count == 1)
                {
                    sum += h.Peak.Energy;
                    ++count;
                }
            }
            return sum / count;
        }

        /// <summary>
        /// Tries to get a harmonic with the specified order
        /// </summary>
        /// <param name="order">The order of the harmonic to return</param>
        /// <returns>The harmonic if it exists, null otherwise</returns>
        public Harmonic getHarmonic(int order)
        {
            foreach (Harmonic h in Harmonics)
            {
                // The list is sorted by order, so the search can stop at the first larger order.
                if (h.Order < order)
                    continue;
                if (h.Order == order)
                    return h;
                break;
            }
            return null;
        }

        /// <summary>
        /// Returns the highest order of a harmonic in this tone. Be careful when using this function
        /// with tones where harmonics have been filtered out (see method removeHarmonicByOrder)
        /// </summary>
        public int getOrderOfHighestHarmonic()
        {
            if (Harmonics.Count > 0)
                return Harmonics[Harmonics.Count - 1].Order;
            else return 0;
        }

        /// <summary>
        /// adds a harmonic to this tone. The harmonic is inserted so that the order of all harmonics is maintained
        /// (see the Harmonics member of this class). This will also register the current tone instance in the
        /// harmonic peak given as parameter.
        /// </summary>
        /// <param name="harmonic">The harmonic including order and peak to add</param>
        public void addHarmonic(Harmonic harmonic)
        {
            // now insert the new harmonic into the list
            int i = 0;
            for (; i < Harmonics.Count; ++i)
            {
                // Inserts before the first larger order, so the list stays sorted. An equal order
                // goes after the existing one, so duplicates are possible.
                if (harmonic.Order < Harmonics[i].Order)
                {
                    Harmonics.Insert(i, harmonic);
                    break;
                }
            }
            if (i == Harmonics.Count)
            {
                Harmonics.Add(harmonic);
            }
            // Keeps the peak's back reference in step with this list. Removing harmonics must undo
            // this.
            harmonic.Peak.addTone(this);
        }

        /// <summary>
        /// This method will find a harmonic with the order given as parameter. If 
        /// such a harmonic was found, then it will be removed from the tone, the tone 
        /// will be unregistered in its peak and a reference will be returned
        /// </summary>
        /// <param name="order">The order of the harmonic to search for</param>
        /// <returns>The harmonic with the given order. Null if not found</returns>
        public Harmonic removeHarmonicByOrder(int order)
        {
            Harmonic h = getHarmonic(order);
            if (h != null)
            {
                h.Peak.removeTone(this);
                Harmonics.Remove(h);
            }
            return h;
        }

        /// <summary>
        /// Removes the harmonic at the given index in the Harmonics list. This 
        /// will also unregister the current tone instance in the harmonic peak 
        /// whose index is passed as a parameter here.
        /// </summary>
        /// <param name="index">The index of the harmonic to remove</param>
        /// <returns>The harmonic at the given index. Null if the array is too short.</returns>
        public Harmonic removeHarmonicByIndex(int index)
        {
            if (index < Harmonics.Count)
            {
                Harmonic h = Harmonics[index];
                h.Peak.removeTone(this);
                Harmonics.RemoveAt(index);
                return h;
            }
            else return null;
        }

        /// <summary>
        /// iterates over all harmonics of this tone/harmonic stack and adds the tone to the peaks list
        /// </summary>
        public void registerToneInEveryHarmonicPeak()
        {
            foreach (Harmonic h in Harmonics)
            {
                h.Peak.addTone(this);
            }
        }

        /// <summary>
        /// iterates over all harmonics of this tone/harmonic stack and removes the tone from the peaks list
        /// </summary>
        public void unregisterToneInHarmonicPeaks()
        {
            foreach (Harmonic h in Harmonics)
            {
                // Searches backwards and removes only the first match for each harmonic.
                for (int j = h.Peak.tones.Count - 1; j >= 0; --j)
                {
                    Tone otherTone = h.Peak.tones[j];
                    if (otherTone.Equals(this))
                    {
                        h.Peak.tones.Remove(otherTone);
                        break;
                    }
                }
            }
        }

        public bool peaksContainEntryForThisTone()
        {
            foreach (Harmonic h in Harmonics)
            {
                bool found = false;
                foreach (Tone t in h.Peak.tones)
                {
                    if (t.Equals(this))
                    {
                        found = true;
                    }
                }
                if (!found)
                    return false;
            }
            return true;
        }

        public List<Harmonic> getCompletePredictedHarmonicsList(float highFrequencyCutOff)
        {
            List<Harmonic> result = new List<Harmonic>();
            // predict next harmonic and add this to result
            float curWidth = 1.25f * Width;
            float curHeight = 1.25f * Height;

            float frequency = Frequency;

            // The same 1 to 15 clamp as getPredictedTone, based on this tone's own frequency.
            for (int n = (int)Math.Max(1, Math.Min(15, (int)highFrequencyCutOff / frequency)), i = 1; i <= n; ++i)
            {
                Harmonic cur = getHarmonic(i);
                if (cur != null)
                {
                    // Each predicted harmonic uses the fundamental width times 1.25 for every
                    // order. Measured height and energy are kept where a harmonic exists;
                    // otherwise they are zero and the peak counts as virtual for the overlap
                    // functions.
                    result.Add(new Harmonic(new SpectralPeak(frequency * i, 0,
                        curWidth, cur.Peak.height, cur.Peak.Energy), i, 0));
                }
                else              // no spectral entry was found for this prediction, so return an empty peak
                {
                    result.Add(new Harmonic(new SpectralPeak(frequency * i, 0,
                        curWidth, 0, 0), i, 0));
                }
            }
            return result;
        }

        public int getHighestPossibleOrder(float highFrequencyCutOff)
        {
            // The same clamp as the prediction loops, but capped at 50 instead of 15.
            int result = (int)Math.Max(1, Math.Min(50, (int)highFrequencyCutOff / Frequency));
            return result;
        }

        /// <summary>
        /// calculates the measured parameters of the tone (height, frequency, width, intensity)
        /// from the harmonics of this tone
        /// </summary>
        public void calculateFundamentalParametersFromHarmonics()
        {
            // initialize measurements and indices
            float intensitySum = 0, frequencySum = 0, widthSum = 0, heightSum = 0;
            foreach (Harmonic h in Harmonics)
            {
                intensitySum += h.Peak.Energy;
                // Each harmonic's frequency divided by its order estimates the fundamental.
                // Example: a 3rd harmonic at 1320 Hz gives 440 Hz.
                frequencySum += h.Peak.Frequency / h.Order;
                widthSum += h.Peak.Width;
                heightSum += h.Peak.height;
            }
            // With no harmonics these divisions give NaN. Intensity is a sum, while the other
            // values are averages.
            frequencySum /= Harmonics.Count;
            widthSum /= Harmonics.Count;
            heightSum /= Harmonics.Count;


            intensity = intensitySum;
            frequency = frequencySum;
            width = widthSum;
            height = heightSum;
        }

        /// <summary>
        /// Expects at least one harmonic, since Harmonics[Count - 1] throws on an empty list.
        /// Weights and the fundamental values must be computed first.
        /// </summary>
        public void calculateQualityParametersFromHarmonics()
        {
            // initialize measurements and indices
            float harmonicMatchingSum = 0, harmonicWeightsSum = 0, harmonicsEnergy = 0, harmonicsNoiseEnergy = 0, harmonicsStnrSum = 0, harmonicsStnrWeightedSum = 0;
            foreach (Harmonic h in Harmonics)
            {
                float orderWeight = Harmonic.calcOrderDependentWeight(h);
                harmonicWeightsSum += orderWeight;
                harmonicMatchingSum += h.Weight;
                harmonicsEnergy += h.Peak.Energy;
                harmonicsNoiseEnergy += h.Peak.NoiseEnergy;

                float stnr = h.Peak.SignalToNoiseRatio;
                harmonicsStnrSum += stnr;
                harmonicsStnrWeightedSum += stnr * orderWeight;
            }
            harmonicMatchingSum /= Harmonics.Count;
            float avgStnr = harmonicsStnrSum / Harmonics.Count;
            harmonicMatchingQuality = harmonicMatchingSum;
            // now calculate the comb quality as a comparison of available harmonics and calculated normalization factor
            // if there is only a single harmonic, the comb quality can be set to the quality of this harmonic very low
            // so that this harmonic has to be very strong in order to pass the threshold
            int highestOrder = Harmonics[Harmonics.Count - 1].Order;
            if (Harmonics.Count > 1)
            {
                // With several harmonics, the highest order counted is one above the next-to-last,
                // so a single far outlier does not lower the comb quality much.
                highestOrder = Harmonics[Harmonics.Count - 2].Order + 1;
            }
            // The factor min(count * 0.3, 0.8) + 0.2 gives 0.5 for one harmonic, 0.8 for two, and
            // 1.0 from three harmonics on.
            combQuality = harmonicWeightsSum / calcHarmonicsWeight(highestOrder) * (0.2f + (float)Math.Min(Harmonics.Count * 0.3, 0.8));
            // The geometric mean of comb quality, matching quality and height to width ratio,
            // scaled by the total intensity.
            quality = (float)(Math.Pow(combQuality * harmonicMatchingQuality * (height / width), 0.5) * intensity);
            signalToNoiseRatio = harmonicsEnergy / harmonicsNoiseEnergy;
        }

        public void calculateHarmonicWeights()
        {
            for (int i = 0; i < Harmonics.Count; ++i)
            {
                Harmonic h = Harmonics[i];
                // The weight measures how well this harmonic, scaled down to the fundamental,
                // overlaps the tone's average frequency and width.
                h.Weight = SpectralPeak.calculateFrequencyOverlap(frequency, width,
                    h.Peak.Frequency / h.Order, h.Peak.Width / h.Order);
            }
        }

        /// <summary>
        /// The order matters: weights need the fundamental frequency and width, and the quality
        /// values need the weights.
        /// </summary>
        public void calculateAllCharacteristicsFromHarmonics()
        {
            calculateFundamentalParametersFromHarmonics();
            calculateHarmonicWeights();
            calculateQualityParametersFromHarmonics();
        }

        /// <summary>
        /// Dispose only removes the back references from the peaks; the harmonics list is left
        /// unchanged.
        /// </summary>
        public void Dispose()
        {
            unregisterToneInHarmonicPeaks();
        }

        #region private members

        private void setID()
        {
            Tone.instanceCounter++;
            ID = Tone.instanceCounter;
        }

        #endregion //private members

    }
}
