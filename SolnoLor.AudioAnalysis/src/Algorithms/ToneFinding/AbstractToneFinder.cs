/*
 * Provides the shared static machinery for checking predicted tones against a measured spectrum.
 * CalculateToneAndBgEnergy builds a predicted tone per IPM tone and finds which harmonics of
 * different tones overlap. It lowers the weight of overlapped harmonics and raises that of unique
 * ones, then has FindTone test each tone for a signal-to-noise sum and a pitch offset in
 * semitones. Finally it measures the energy in the gaps between all predicted harmonics. The
 * weighting must precede FindTone, which treats a harmonic as unique only at weight 1 or more, and
 * FindTone updates static state shared by every caller: the adaptive signal-to-noise level and the
 * rejection counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolnoLor.AudioAnalysis.Algorithms.InstantPitchMonitoring;
using SolnoLor.AudioAnalysis.Algorithms.PeakFinding;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.AudioAnalysis.DataObjects.Sorting;
using SolnoLor.Common;
using SolnoLor.Common.Audio;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Parametrization;
using SolnoLor.Common.Statistics;

namespace SolnoLor.AudioAnalysis.Algorithms.ToneFinding {
    /// <summary>
    /// Super class of all tone finders. Provides basic functions useful for manipulating and analysing data retreived by tone finders
    /// and methods that make sense to all tone finders.
    /// </summary>
    public abstract class AbstractToneFinder {
        /// <summary>
        /// Tally of FindTone rejections, one key per rejection branch; every key is created up
        /// front because incrementing through the indexer throws on a missing key.
        /// </summary>
        public static Dictionary<String, int> debugCounter = new Dictionary<string, int>(); 
        
        static AbstractToneFinder() {
            debugCounter.Add("1", 0);
            debugCounter.Add("2", 0);
            debugCounter.Add("3", 0);
            debugCounter.Add("4", 0);
            debugCounter.Add("5", 0);
            debugCounter.Add("6", 0);
            debugCounter.Add("7", 0);
        }
        
        /// <summary>
        /// The frequency resolution in the fourier transform. (Differences between frequencies determinable)
        /// </summary>
        protected float frequencyResolution;

        public static ToneQualityComparer WeightComparer = new ToneQualityComparer();
        public static ToneFrequencyComparer FrequencyComparer = new ToneFrequencyComparer();
        public static PersistentToneFrequencyComparer PersistentToneFrequencyComparer = new PersistentToneFrequencyComparer();

        /// <summary>
        /// The history maker instance that holds a history of each retrieved raw fourier spectrum.
        /// </summary>
        protected HistoryMaker historyMaker;
        
        /// <summary>
        /// The setup parameters.
        /// </summary>
        protected Parameters parameters;

        /// <summary>
        /// The characteristics of an instrument.
        /// </summary>
        protected InstrumentAudioCharacteristics instrumentAudioCharacteristics;
        /// <summary>
        /// Converts the base-10 log of a frequency ratio into semitones: a ratio of 2 gives 12, a
        /// ratio of about 1.0595 gives about 1.
        /// </summary>
        private static double halftoneFactor = 12.0/Math.Log10(2.0);
        /// <summary>
        /// Running maximum of FindTone's weighted signal-to-noise sums, starting at 10; raised to
        /// any larger sum, otherwise decayed by 0.2 percent per call reaching that step. Static, so
        /// all tones share it.
        /// </summary>
        public static float AdaptingSignalToNoiseLevel = 10.0f;

        protected AbstractToneFinder(float frequencyResolution, HistoryMaker historyMaker, Parameters parameters, InstrumentAudioCharacteristics instrumentAudioCharacteristics) {
            this.frequencyResolution = frequencyResolution;
            this.historyMaker = historyMaker;
            this.parameters = parameters;
            this.instrumentAudioCharacteristics = instrumentAudioCharacteristics;
        }

        /// <summary>
        /// Runs the tone finding algorithm based on the spectral raw data given on construction.
        /// Maybe cuts automatically if a background noise envelope is high, but does not continue.
        /// </summary>
        public abstract List<Tone> findTones(ref ToneFindingPipelineData data, List<ReducedPersistentToneEntry> currentlyPossibleTones);

        public Parameters Parameters { get { return parameters; } }

        /// <summary>
        /// For every ordered pair of distinct tones, matches the test tone's harmonics against the
        /// other tone's harmonic peaks. It records each test harmonic whose best overlap exceeds
        /// 0.9, together with the harmonic it overlaps and the overlap factor. A harmonic
        /// overlapped by several tones collects one entry per tone; with fewer than two tones the
        /// result is empty.
        /// </summary>
        public static Dictionary<Harmonic, List<KeyValuePair<Harmonic, float>>> calculateHarmonicOcclusions(List<Tone> tones) {
            Dictionary<Harmonic, List<KeyValuePair<Harmonic, float>>> harmonicOcclusionDict = new Dictionary<Harmonic, List<KeyValuePair<Harmonic, float>>>();
            if (tones.Count <= 1) return harmonicOcclusionDict;
            foreach (Tone predictedTone in tones) {
                List<SpectralPeak> predictedHarmonicsPeaks = predictedTone.Harmonics.Select(t => t.Peak).ToList();
                foreach (Tone testTone in tones) {
                    if (predictedTone == testTone) continue;
                    // peakIndex only advances across the harmonics of the test tone, which keeps
                    // one pass linear; the match is located by the peak FindClosestPeak returns.
                    int peakIndex = 0;
                    // The forward-only peakIndex relies on both harmonic lists running in
                    // ascending frequency, since a test harmonic can match only peaks not yet
                    // passed.
                    foreach (Harmonic testHarmonic in testTone.Harmonics) {
                        float overlapFactor;
                        SpectralPeak closestPeak = FindClosestPeak(testHarmonic.Peak, predictedHarmonicsPeaks, ref peakIndex, out overlapFactor);
                        if (overlapFactor <= 0.9f) continue;
                        int matchIndex = predictedHarmonicsPeaks.FindIndex(p => ReferenceEquals(p, closestPeak));
                        // When the test tone's first harmonic lands on the predicted tone's first
                        // peak, the rest of this pair is skipped and nothing is recorded for it.
                        if (testHarmonic.Order == 1 && matchIndex == 0) break;

                        KeyValuePair<Harmonic, float> commonHarmonic = new KeyValuePair<Harmonic, float>(predictedTone.Harmonics[matchIndex], overlapFactor);
                        if (!harmonicOcclusionDict.ContainsKey(testHarmonic)) {
                            List<KeyValuePair<Harmonic, float>> newList = new List<KeyValuePair<Harmonic, float>>();
                            newList.Add(commonHarmonic);
                            harmonicOcclusionDict.Add(testHarmonic, newList);
                        } else {
                            harmonicOcclusionDict[testHarmonic].Add(commonHarmonic);
                        }
                    }
                }
            }
            return harmonicOcclusionDict;
        }

        /// <summary>
        /// Each listed harmonic gets weight 1/(1 + sum of its overlaps); unlisted ones keep theirs.
        /// One overlap of 0.95 gives about 0.51, two give 1/2.9, about 0.34.
        /// </summary>
        public static void WeightOccludedHarmonics(Dictionary<Harmonic, List<KeyValuePair<Harmonic, float>>> harmonicOcclusionDict) {
            foreach (var tmpValue in harmonicOcclusionDict) {
                Harmonic harmonic = tmpValue.Key;
                List<KeyValuePair<Harmonic, float>> commonHarmonics = tmpValue.Value;
                float strength = 1.0f;
                foreach (KeyValuePair<Harmonic, float> harmonicOverlapValuePair in commonHarmonics) {
                    strength += harmonicOverlapValuePair.Value;
                }

                // 1/s => strength = 1.0f -> Weight = 0.5f
                // 1/s => strength = 2.0f -> Weight = 0.33f
                harmonic.Weight = 1.0f / strength;
            }
        }

        /// <summary>
        /// Per tone, spreads the weight lost by occluded harmonics over its unique ones. Example:
        /// weights 0.5, 1, 1, 1 lose 0.5 in total, so the three unique harmonics become 1 + 0.5/3,
        /// about 1.17. A tone with no unique harmonic stays unchanged.
        /// </summary>
        public static void WeightUniqueHarmonics(List<Tone> tones) {
            foreach (Tone tone in tones) {
                float cumulatedOcclusionDifferences = 0.0f;
                List<Harmonic> uniqueHarmonics = new List<Harmonic>();
                foreach (Harmonic harmonic in tone.Harmonics) {
                    if (harmonic.Weight < 1.0f) {
                        cumulatedOcclusionDifferences += (1.0f - harmonic.Weight);
                    } else {
                        uniqueHarmonics.Add(harmonic);
                    }
                }
                if (uniqueHarmonics.Count == 0) continue;
                // 1/s => cumulatedOcclusionDifferences/uniqueHarmonics.Count = 0 => harmonicWeight = 1
                // 1/s => cumulatedOcclusionDifferences/uniqueHarmonics.Count = 1 => harmonicWeight = 2
                float harmonicWeight = 1.0f + cumulatedOcclusionDifferences / uniqueHarmonics.Count;
                foreach (Harmonic uniqueHarmonic in uniqueHarmonics) {
                    uniqueHarmonic.Weight = harmonicWeight;
                }
            }
        }

        /// <summary>
        /// Sets CurrentSpectralSignal and CurrentPitchOffset on every IPM tone, pairing qtones[i]
        /// with the prediction built from it at the same index. Tones on a staff without
        /// PitchMonitor, and tones FindTone rejects, get 0 for both. Returns the background energy.
        /// </summary>
        public static float CalculateToneAndBgEnergy(ToneFindingPipelineData data, List<IpmTone> qtones) {

            // erstellt aus den vorhergesagten toenen hypothesen, welche harmonischen vorhanden sind
            // und damit kann performant ueber den gesamten lokalen noisefloor FFT wert mehr pitch erkannt werden, da lastIpm3Tones schon uebergeben
            List<Tone> qTonewithWeight = new List<Tone>();
            foreach (IpmTone qton in qtones) {
                Tone qHarmTone = qton.GetPredictedTone(data.PeakFinderHighFrequencyCutoff);
                qTonewithWeight.Add(qHarmTone);
            }

            // Order matters: occlusions first, then the reduced weights, so that unique harmonics
            // can be told apart by a weight of 1 or more.
            var occlusions = AbstractToneFinder.calculateHarmonicOcclusions(qTonewithWeight);
            AbstractToneFinder.WeightOccludedHarmonics(occlusions);
            AbstractToneFinder.WeightUniqueHarmonics(qTonewithWeight);

            for (int i = 0; i < qTonewithWeight.Count; i++) {
                Tone qHarmTone = qTonewithWeight[i];
                IpmTone qTone = qtones[i];
                float pitchOffset = 0;
                float snr = 0;
                if (qTone.ParentNote.ParentStaff.PitchMonitor) {
                    AbstractToneFinder.FindTone(data, qHarmTone, out snr, out pitchOffset);
                }
                qTone.CurrentSpectralSignal = snr;
                qTone.CurrentPitchOffset = pitchOffset;
            }

            float toneEnergy = GetSpectralEnergyOfBackground(data, qTonewithWeight);
            return toneEnergy;
        }

        /// <summary>
        /// Builds a result tone from real peaks at the predicted harmonics up to order 7, plus
        /// synthesized peaks where noise allows. It returns null and bumps one debugCounter key
        /// when a check fails: a gap in the series, too few real or unique harmonics, too little
        /// signal, a missing low harmonic, or an excluded odd/even pattern. The outputs are set
        /// only on success and otherwise stay 0.
        /// </summary>
        public static Tone FindTone(ToneFindingPipelineData data, Tone tone, out float signalToNoise, out float pitchOffset) {
            pitchOffset = 0;
            signalToNoise = 0;
            Tone resultTone = new Tone();

            List<float> pitchDeviations = new List<float>();
            double oddHarmonicsAmplitudes = 0; //Summierte Amplituden der ungeraden Harmonischen
            double evenHarmonicsAmplitudes = 0; //Summierte Amplituden der geraden Harmonischen
            List<int> oddHarmonics = new List<int>(); //Welche ungeraden Harmonischen gefunden werden
            List<int> evenHarmonics = new List<int>(); //Welche geraden Harmonischen gefunden werden
            int highestHarmFound = 0;
            float tonePeakAmplitude = 0;

            int harmonicsFoundInFft = 0;

            int shallHaveBeenFound = 0;
            int harmonicsWithWeight1AndFound = 0;

            foreach (Harmonic tHarm in tone.Harmonics) { //Nachschauen ob das Teilton auch in der FFT gefunden wurde
                // Stops at the first order above 7, so harmonics are expected in ascending order.
                if (tHarm.Order > 7) {
                    break;
                }

                bool isUniqueHarmonic = tHarm.Weight >= 1.0f;
                if (isUniqueHarmonic) {
                    ++shallHaveBeenFound;
                }

                float overlapFactor;
                float onDemandPeakAmplitude;
                float noiseEnergy;
                SpectralPeak matchingPeak = PeakFinding.AbstractSpectralPeakFinder.IsPeakAtPosition(tHarm.Peak.Frequency, tHarm.Peak.Width, data, out overlapFactor, out onDemandPeakAmplitude, out noiseEnergy);
                if (matchingPeak != null) {
                    ++harmonicsFoundInFft;
                    // Dividing by the order gives the implied fundamental deviation: a third
                    // harmonic predicted at 1320 Hz and found at 1323 Hz means 1 Hz.
                    pitchDeviations.Add((matchingPeak.Frequency - tHarm.Peak.Frequency) / tHarm.Order);
                } else {
                    // Without a real peak the harmonic is dropped when noiseEnergy is under 15.
                    // Otherwise a peak is synthesized from the on-demand amplitude, and overlap
                    // 0.5 halves its weight; it adds no pitch deviation but still counts as a
                    // found unique harmonic.
                    if (noiseEnergy < 15) {
                        continue;
                    }
                    matchingPeak = new SpectralPeak(tHarm.Peak.Frequency, 0, tHarm.Peak.Width, onDemandPeakAmplitude / tHarm.Peak.Width, onDemandPeakAmplitude);
                    matchingPeak.NoiseEnergy = onDemandPeakAmplitude / noiseEnergy;
                    matchingPeak.foundOnDemand = true;
                    overlapFactor = 0.5f;
                }

                if (isUniqueHarmonic) {
                    ++harmonicsWithWeight1AndFound;
                }
                // Largest on-demand amplitude among kept harmonics; the 5 percent threshold below
                // is relative to it.
                if (tonePeakAmplitude < onDemandPeakAmplitude) {
                    tonePeakAmplitude = onDemandPeakAmplitude;
                }

                resultTone.addHarmonic(new Harmonic(matchingPeak, tHarm.Order, tHarm.Weight * overlapFactor));
            }

            float highestNoiseEnergy = 0;
            int lastOrder = Int32.MaxValue;
            foreach (Harmonic harmonic in resultTone.Harmonics) {
                int order = harmonic.Order;
                float harmonicAmplitude = harmonic.Peak.Energy;
                // Only harmonics above 5 percent of tonePeakAmplitude enter the odd/even checks.
                if (harmonicAmplitude > 0.05 * tonePeakAmplitude) {
                    if (highestHarmFound == 0) {
                        highestHarmFound = order;
                    }

                    if (order % 2 == 0) {
                        evenHarmonics.Add(order);
                        evenHarmonicsAmplitudes += harmonicAmplitude;
                    } else {
                        oddHarmonics.Add(order);
                        oddHarmonicsAmplitudes += harmonicAmplitude;
                    }
                }

                // Consecutive kept orders may differ by at most 2: 1, 3, 5 passes, 1, 2, 5 is
                // rejected. Starting at Int32.MaxValue makes the first difference negative.
                if (order - lastOrder > 2) {
                    debugCounter["1"]++;
                    return null;
                }
                lastOrder = order;

                // Lower orders weigh more: the factor is 1.0 at order 1, 0.5 at 5 and 0.4 at 7,
                // then scaled by the harmonic's weight.
                float effectiveHarmonicFactor = 4.0f / (3.0f + order);
                highestNoiseEnergy += harmonic.Peak.SignalToNoiseRatio * effectiveHarmonicFactor * harmonic.Weight;
            }

            // At least 40 percent of kept harmonics must be real peaks; of five, two.
            if (harmonicsFoundInFft < 0.4 * resultTone.Harmonics.Count) {
                debugCounter["2"]++;
                return null;
            }

            // At least 70 percent of the unique harmonics up to order 7 must be kept; of four,
            // three.
            if (harmonicsWithWeight1AndFound < 0.7 * shallHaveBeenFound) {
                debugCounter["3"]++;
                return null;
            }

            // Updated before the threshold is computed, so a tone that raises the level faces only
            // the floor of 25. With the level at 1000 the threshold is 40.
            if (AdaptingSignalToNoiseLevel < highestNoiseEnergy) {
                AdaptingSignalToNoiseLevel = highestNoiseEnergy;
            } else {
                AdaptingSignalToNoiseLevel *= 0.998f;
            }
            float absoluteMinNoiseEnergy = (float)Math.Max(25, AdaptingSignalToNoiseLevel * 0.04);
            if (highestNoiseEnergy < absoluteMinNoiseEnergy) {
                debugCounter["4"]++;
                return null;
            }

            // f.e. ton is rejected if 1st partial is overblown with noise
            if (resultTone.Harmonics.Count > 0 && resultTone.Harmonics[0].Order > 3) { // 2 usually usable as well
                debugCounter["5"]++;
                return null;
            }

            // Rejects when even harmonics outnumber odd ones by more than one, or when the mean
            // odd energy is under a quarter of the even mean: 10 against 50 fails, since 10 is
            // below 12.5.
            if (oddHarmonics.Count < evenHarmonics.Count - 1 ||
                 (oddHarmonics.Count > 0 && evenHarmonics.Count > 0 && (oddHarmonicsAmplitudes / oddHarmonics.Count < evenHarmonicsAmplitudes / evenHarmonics.Count / 4.0))) { //Ton ist kein Flöten-Ton
                debugCounter["6"]++;
                return null;
            } else if (oddHarmonics.Count == 0 || oddHarmonics.Count == 1 && oddHarmonics[0] == 3 || (oddHarmonics.Count == 2 && oddHarmonics[0] == 3 && oddHarmonics[1] == 5 && evenHarmonics.Count == 0)) {
                debugCounter["7"]++;
                return null;
            }

            // At least one odd harmonic survived, so the 40 percent check forces at least one real
            // peak and the deviation list is not empty.
            float[] pitchDeviationArray = pitchDeviations.ToArray();
            float pitchDeviationMean = MathExtensions.meanSimple(pitchDeviationArray);

            // Example: fundamental 440 Hz with mean deviation 2.2 Hz gives log10(442.2/440) times
            // halftoneFactor, about 0.086 semitones.
            float freqOfFundamental = tone.Harmonics[0].Peak.Frequency;
            pitchOffset = (float)(Math.Log10((freqOfFundamental + pitchDeviationMean) / freqOfFundamental) * halftoneFactor);
            signalToNoise = highestNoiseEnergy;
            resultTone.calculateAllCharacteristicsFromHarmonics();
            return resultTone;
        }

        /// <summary>
        /// Sorts all predicted harmonic peaks and adds a ratio for every gap between the highest
        /// upper edge so far and the next lower edge. Overlaps leave no gap, and nothing below the
        /// first or above the last peak is measured. At least one harmonic is needed, since
        /// allHarms[0] is read unconditionally.
        /// </summary>
        public static float GetSpectralEnergyOfBackground(ToneFindingPipelineData data, List<Tone> tones) {
            float[] amplitude = data.SignalData.NoiseCorrectedAmplitude;
            float[] unmodifiedAmplitude = data.SignalData.NoiseLevel;
            float samplesPerSecondToFreqFactor = data.SignalData.Amplitude.Scale;

            List<SpectralPeak> allHarms = new List<SpectralPeak>();
            foreach (Tone tone in tones) {
                foreach (Harmonic harm in tone.Harmonics) {
                    allHarms.Add(harm.Peak);
                }
            }

            allHarms.Sort(new SpectralPeakLowerFrequencyComparer());

            double energy = 0;

            float lastHarmonicsUpperFrequencyBoundry = allHarms[0].Frequency + allHarms[0].Width/2;
            for (int i = 1; i < allHarms.Count; i++) {
                SpectralPeak harm = allHarms[i];
                float lowerFrequencyBoundry = harm.Frequency - harm.Width / 2;
                if (lowerFrequencyBoundry > lastHarmonicsUpperFrequencyBoundry) {
                    float correctedHarmSum;
                    float correctedHarmWidthSumWithoutSimPartials;
                    // The same range routine runs on the noise-corrected amplitude and on the
                    // noise level, and only a positive ratio is added. Peaks at 100 and 120 Hz, 10
                    // Hz wide, leave the gap 105 to 115 Hz.
                    FftHelper.getSpectralRangeParams(amplitude, samplesPerSecondToFreqFactor, lastHarmonicsUpperFrequencyBoundry, lowerFrequencyBoundry, out correctedHarmWidthSumWithoutSimPartials, out correctedHarmSum);

                    float snSum;
                    float snDivider;
                    FftHelper.getSpectralRangeParams(unmodifiedAmplitude, samplesPerSecondToFreqFactor, lastHarmonicsUpperFrequencyBoundry, lowerFrequencyBoundry, out snDivider, out snSum);

                    float energyFactor = correctedHarmWidthSumWithoutSimPartials / snDivider;
                    if (energyFactor > 0) {
                        energy += energyFactor;
                    }
                }
                // The boundary is the highest upper edge seen so far.
                lastHarmonicsUpperFrequencyBoundry = Math.Max(lastHarmonicsUpperFrequencyBoundry, harm.Frequency + harm.Width/2);
            }

            return (float)energy;
        }

        /// <summary>
        /// Attemtps to find a specific positions of higher tone harmonics and even the fundamental tone that were not recognized during the peak finding process because of
        /// to high or to low peak detection convention requirement levels. Attempts to search for unrecognized harmonics of the tone in the actual data for harmonics higher (or including) the one used
        /// for detection and the factor given. This method is particularilly useful for not recognize fundamentals and is therefore very helpful in the detection functionality.
        /// </summary>
        /// <param name="tone">The tone to attempt searching for not yet found harmonics in data</param>
        protected static void TryFindMissingHarmonics(ref Tone tone, ToneFindingPipelineData data, int highestOrder) {
            // Each order from 1 to highestOrder that the tone lacks is searched at that multiple
            // of tone.Frequency with the tone's width, and a found peak is added with its overlap
            // factor as weight.
            for (int i = 1; i <= highestOrder; i++) {
                if (tone.getHarmonic(i) != null) continue;
                float overlapFactor;
                float q;
                float en;
                SpectralPeak matchingPeak = PeakFinding.AbstractSpectralPeakFinder.IsPeakAtPosition(tone.Frequency * i, tone.Width, data, out overlapFactor, out q, out en);
                if (matchingPeak != null) {
                    tone.addHarmonic(new Harmonic(matchingPeak, i, overlapFactor));
                }
            }
        }


        /// <summary>
        /// Returns the peak from peakIndex onward with the largest overlap, or null and 0 when none
        /// overlaps. Example: predicted 200 Hz, width 10, spans 195 to 205; a peak spanning 187 to
        /// 193 is passed, one spanning 200 to 206 is measured, and one starting at 210 ends the
        /// scan with peakIndex on it.
        /// </summary>
        static internal SpectralPeak FindClosestPeak(SpectralPeak predictedPeak, List<SpectralPeak> peaks, ref int peakIndex, out float maxOverlapFactor) {
            maxOverlapFactor = 0.0f;
            SpectralPeak matchingPeak = null;
            while (peakIndex < peaks.Count) {
                SpectralPeak peak = peaks[peakIndex];
                if (peak.Frequency - peak.Width / 2.0f > predictedPeak.Frequency + predictedPeak.Width / 2.0f) break;
                if (peak.Frequency + peak.Width / 2.0f > predictedPeak.Frequency - predictedPeak.Width / 2.0f) {
                    float overlapFactor = SpectralPeak.calculateFrequencyOverlap(peak, predictedPeak);
                    if (maxOverlapFactor < overlapFactor) {
                        maxOverlapFactor = overlapFactor;
                        matchingPeak = peak;
                    }
                }
                // peakIndex advances past every examined peak, including the best match, so
                // callers take the match from the returned peak.
                ++peakIndex;
            }
            return matchingPeak;
        }
    }
}
