using System;
using System.Collections.Generic;
using SolnoLor.AudioAnalysis.Algorithms.PeakFinding;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.AudioAnalysis.DataObjects.Sorting;
using SolnoLor.Common.Algorithms.Comparison;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Parametrization;
using static SolnoLor.Common.Parametrization.Parameters;

namespace SolnoLor.AudioAnalysis.Algorithms.ToneFinding
{
	/// <summary>
	/// Builds tones from spectral peaks, drops ghost and weak tones, and links surviving tones to
	/// tracked persistent tones. findTones locks on the instance, so calls on one finder run one at
	/// a time.
	/// </summary>
	public class ToneFinder : AbstractToneFinder
	{
		// SORTING COMPARERS
		IComparer<Tone> toneQualityComparer = new ToneQualityComparer();
		IComparer<Harmonic> harmonicOrderComparer = new HarmonicOrderComparer();

		// CONSTRUCTOR
		public ToneFinder(float frequencyResolution, HistoryMaker historyMaker, Parameters parameters, InstrumentAudioCharacteristics instrumentAudioCharacteristics)
			: base(frequencyResolution, historyMaker, parameters, instrumentAudioCharacteristics)
		{
			// most of constructor is in base class
		}

		// HELPERS
		private static void associateHarmonic(SpectralPeak peak, Tone tone, int harmonicOrder, float confidence)
		{
			// A tone keeps at most one harmonic per order, so a second peak for the same order
			// competes with the first.
			Harmonic existingHarmonic = tone.getHarmonic(harmonicOrder);
			if (existingHarmonic == null) // if no harmonic of the relevant order exists, simply add it
			{
				tone.addHarmonic(new Harmonic(peak, harmonicOrder, confidence));
			}
			else // else if an exsisting harmonic is there, check if he new one gives an advantage
			{
				// The new peak replaces the old one only if its confidence is strictly higher; on
				// a tie the earlier peak stays.
				if (confidence > existingHarmonic.Weight)
				{ // replace with new harmonic if it gives advantage
					tone.removeHarmonicByOrder(harmonicOrder);
					tone.addHarmonic(new Harmonic(peak, harmonicOrder, confidence));
				}
			}
		}

		public override List<Tone> findTones(
			ref ToneFindingPipelineData data
			, List<ReducedPersistentToneEntry> currentlyPossibleTones
			)
		{
			lock (this)
			{
				// setup algorithm
				data.ToneFinder = this;
				// get peak-finder tones and a cloned list of peaks (on which we can work without altering the original list)
				List<Tone> tones = new List<Tone>();
				// The peak list is copied so the loops below never change the list held in
				// data.Peaks; the peak objects themselves are still shared.
				List<SpectralPeak> peaks = new List<SpectralPeak>(data.Peaks);

				// generate simple tone objects
				foreach (SpectralPeak peak in peaks)
				{
					// Only peaks inside the instrument's range become fundamentals. Peaks outside
					// it can still join a tone later as harmonics.
					if ((peak.Frequency >= instrumentAudioCharacteristics.LowestToneFrequency)
						&& (peak.Frequency <= instrumentAudioCharacteristics.HighestToneFrequency)
						)
					{
						Tone newTone = new Tone(new Harmonic(peak, 1, 1.0f));
						tones.Add(newTone);
					}
				}
				// build tones from multiple peak relations
				buildTonesFromPeaks(peaks, tones);

				// sort tones by criteria
				// We wish to remove ghost tones on harmonics of valid tones as soon as possible in order not to
				// allow them to take harmonics away from the actual tones
				removeTonesLocatedOnHarmonicsOfStrongerTones(ref tones);
				// findLowerTones scans only the first three tones, so the list must be sorted by
				// quality before it runs.
				tones.Sort(toneQualityComparer);
				findLowerTones(peaks, ref tones);
				searchForMissingPeaks(data, tones);
				// This second pass catches ghost tones that appear once findLowerTones and the
				// missing-peak search have added harmonics.
				removeTonesLocatedOnHarmonicsOfStrongerTones(ref tones);

				// The copy is filtered and re-sorted by frequency during persistent-tone matching;
				// this keeps the quality order of tones intact for the limits below.
				List<Tone> freshToneCopy = new List<Tone>(tones);
				data.ConfirmedPersistentTones = confirmPersistentTonesFromTones(currentlyPossibleTones, ref freshToneCopy, ref data);

				// remove tones with very low signal to noise ratio
				float signalToNoiseRatioLimit = 8.0f;
				int n = 0;
				// Index-based removal: n moves forward only when nothing was removed, so the
				// element that slides into slot n is still checked.
				while (n < tones.Count)
				{
					if (tones[n].SignalToNoiseRatio < signalToNoiseRatioLimit)
					{
						// Unregister before removing, or the peaks keep pointing at a dropped tone
						// and later overlap checks count it.
						tones[n].unregisterToneInHarmonicPeaks();
						tones.RemoveAt(n);
					}
					else
						n++;
				}

				// remove tones on our polyphon-limit
				int maxIndex = parameters.MaxPolyphonTones.Value;
				// Tones are in quality order, so trimming from maxIndex keeps the strongest
				// MaxPolyphonTones. A limit of 0 empties the list.
				while (maxIndex < tones.Count)
				{
					tones[maxIndex].unregisterToneInHarmonicPeaks();
					tones.RemoveAt(maxIndex);
				}

				data.Tones = tones;
				return tones;
			}
		}

		/// <summary>
		/// Fills gaps below each tone's highest harmonic by probing the spectrum at order times
		/// frequency. Peaks found this way are then offered to every tone.
		/// </summary>
		private void searchForMissingPeaks(ToneFindingPipelineData data, List<Tone> tones)
		{
			List<SpectralPeak> toneIndependentSpectralPeaks = new List<SpectralPeak>();
			foreach (Tone tone in tones)
			{
				int highestOrderWithPeak = tone.getOrderOfHighestHarmonic();
				// search for missing peaks:
				for (int i = 1; i < highestOrderWithPeak; ++i)
				{
					Harmonic currentHarmonic = tone.getHarmonic(i);
					if (currentHarmonic == null)
					{
						float weight, normalizedFrequencyDistance, normalizedFrequencyWidth;
						// The search window is twice the tone width, to allow for drift of the
						// fundamental estimate. Example: a 220 Hz tone with 4 Hz width searches
						// near 660 Hz with an 8 Hz window at order 3.
						SpectralPeak newPeak = AbstractSpectralPeakFinder.IsPeakAtPosition(tone.Frequency * i,
							tone.Width * 2,
							data, out weight, out normalizedFrequencyDistance,
							out normalizedFrequencyWidth);
						if (newPeak != null)
						{
							// as we try search for peaks in areas where existing peaks are not yet assigned,
							// this may happen multiple times, check if we already merged the peak with another
							bool peakAlreadyMerged = false;
							foreach (SpectralPeak testPeak in toneIndependentSpectralPeaks)
							{
								float truePeakOverlap = SpectralPeak.calculateNormalizedOverlap(newPeak, testPeak);
								float truePeakEnvelopmentMergeLimit = 0.7f;
								// If more than 70% of the new peak overlaps a peak already found,
								// both are treated as the same peak. The stored object is reused,
								// so one peak can serve several tones.
								if (truePeakOverlap > truePeakEnvelopmentMergeLimit)
								{
									// merge found peak position into existing list entry
									peakAlreadyMerged = true;
									newPeak = testPeak;
									break;
								}
							}
							// if peak is different from known cases -> add
							if (!peakAlreadyMerged)
							{
								toneIndependentSpectralPeaks.Add(newPeak);
							}

							// associate the found peak with out tone
							associateHarmonic(newPeak, tone, i, weight);

							tone.calculateAllCharacteristicsFromHarmonics();
						}
					}
				}
			}
			// Second pass: each gap-fill peak can also be a harmonic of other tones, not just the
			// tone it was found for.
			foreach (Tone tone in tones)
			{
				bool amended = false;
				foreach (SpectralPeak peak in toneIndependentSpectralPeaks)
				{
					if (addPeakIfHarmonic(tone, peak))
					{
						amended = true;
					}
				}
				if (amended)
				{
					tone.calculateAllCharacteristicsFromHarmonics();
				}
			}
		}

		private void splitIntensitiesOfMultiUsedPeaks(List<SpectralPeak> peaks)
		{
			foreach (SpectralPeak peak in peaks)
			{
				if (peak.tones.Count > 0)
				{
					foreach (Tone tone in peak.tones)
					{
					}
				}
			}
		}

		/// <summary>
		/// Candidates are sorted, then every later entry whose frequency is within a quarter tone
		/// of an earlier one is dropped and counted as a lost competition for its persistent tone.
		/// </summary>
		private void removeJoiningPersistentToneUpdates(ref List<CompObject<ToneToPersistentToneLinker>> comparablePersistentTones)
		{
			// now search all pairs of close legal interpretations:
			// sort list by persistent tone to see where problematic entries are located
			comparablePersistentTones.Sort();

			for (int i = 0; i < comparablePersistentTones.Count - 1; i++)
			{
				float tone1Frequency = comparablePersistentTones[i].obj.tone.Frequency;
				int j = i + 1;
				while (j < comparablePersistentTones.Count)
				{
					float frequencyRatio = tone1Frequency / comparablePersistentTones[j].obj.tone.Frequency;
					// if quarter-notes are very close (as in tone1Frequency / Tone2Frequency is about 1),
					// we can't decide which to use and have to reject both:
					if (frequencyRatio > Parameters.quartertoneDownRatio
						&& frequencyRatio < Parameters.quartertoneUpRatio)
					{
						PersistentTone pt2 = comparablePersistentTones[j].obj.PersistentTone;
						pt2.LostUpdateCompetitionCount++;
						// j is not incremented after RemoveAt, because the next entry has shifted
						// into slot j.
						comparablePersistentTones.RemoveAt(j);
						// don't let j grow here!
					}
					else
						j++;
				}
			}
		}

		/// <summary>
		/// Find even lower tones by searching for harmonic partials
		/// </summary>
		/// <param name="peaks"></param>
		/// <param name="tones"></param>
		private void findLowerTones(List<SpectralPeak> peaks, ref List<Tone> tones)
		{
			// Tests whether one of the three best tones is really an upper harmonic of a lower
			// fundamental. Its harmonics are re-indexed by a factor from 2 to 6.
			if (tones.Count == 0)
				return;
			List<Tone> changedTones = new List<Tone>();
			int amountOfTonesToScan = Math.Min(tones.Count, 3);
			for (int i = 0; i < amountOfTonesToScan; ++i)
			{
				Tone tone = tones[i];
				float quality = tone.Quality;
				Tone highestHarmonicSeries = null; // the best series from which we use the harmonics for merging
				float minimumLowTone = 55.0f; // does not need to be user variable
				float maximumLowTone = 300.0f;
				// The factor is capped so the implied fundamental stays at or above 55 Hz.
				// Example: 440 Hz / 55 gives 8, capped at 6; 100 Hz gives 1, so the loop does not
				// run.
				int maximumOrderToScan = Math.Min(6, (int)Math.Floor(tone.Frequency / minimumLowTone));
				for (int order = 2; order <= maximumOrderToScan; ++order)
				{
					// Candidate fundamentals above 300 Hz are skipped, since only low fundamentals
					// are searched.
					if (((tone.Frequency / order) > maximumLowTone))
						continue;
					Tone newTone = new Tone();
					foreach (Harmonic harmonic in tone.Harmonics)
					{
						newTone.addHarmonic(new Harmonic(harmonic.Peak, harmonic.Order * order, 1));
					}

					// NOTE: Calculate new tone characeristics before the partial score tries to measure
					// the harmonics completeness (which needs the widths attribute)
					newTone.calculateAllCharacteristicsFromHarmonics();

					// associate all harmonics to new tone if order lower -> add more harmonics
					buildTonesFromPeaks(peaks, new List<Tone> { newTone });
					// A candidate is accepted only if its quality is more than 1.4 times the best
					// so far and it keeps over 80% of the expected harmonics. Example: 5 harmonics
					// at factor 2 need more than 8.
					if ((newTone.Quality > quality * 1.4f) && (newTone.Harmonics.Count > tone.Harmonics.Count * order * 0.80f))
					{ // if substantially better with more harmonics (than the higher tone used!), use
						// A candidate that is beaten must release its peaks, or it remains
						// registered on them.
						if (highestHarmonicSeries != null)
						{
							// remove from peaks
							highestHarmonicSeries.unregisterToneInHarmonicPeaks();
						}
						quality = newTone.Quality;
						highestHarmonicSeries = newTone;
					}
					else
					{
						// remove from peaks
						newTone.unregisterToneInHarmonicPeaks();
					}
				}
				if (highestHarmonicSeries != null)
				{
					highestHarmonicSeries.calculateAllCharacteristicsFromHarmonics();
					changedTones.Add(highestHarmonicSeries); // add changed tone to changed tone list
				}
			}
			// New lower tones are added and the original tones are kept; the later
			// harmonic-overlap pass decides which survive.
			tones.InsertRange(0, changedTones);
			// resort after insertion:
			tones.Sort(toneQualityComparer);
		}
		/// <summary>
		/// First step in peak handling, find tones as harmonic base containers
		/// and populate harmonics, finally check on weird tones and overlapping peaks
		/// </summary>
		/// <param name="peaks">the listed spectral peaks from SpectralPeakFinder</param>
		private void buildTonesFromPeaks(List<SpectralPeak> peaks, List<Tone> tones)
		{
			// declare variables used in the loop (minor performance check as allocation is slightly faster outside the loop)
			int peakAmount = peaks.Count;
			// Harmonic relations need at least two peaks, so fewer than two leaves the tones
			// untouched.
			if (peakAmount < 2)
				return; // no working data -> done!
			int peakIndex_i = (peakAmount - 1);
			while (peakIndex_i > 0)
			{
				SpectralPeak peak = peaks[peakIndex_i];
				{
					int toneCount = tones.Count - 1;
					int toneIndex_j = toneCount;
					while (toneIndex_j >= 0)
					{
						Tone tone = tones[toneIndex_j];

						int order;
						// order check for lower range (equaling our frequency)
						order = (int)Math.Round(peak.Frequency / (tone.Frequency + tone.Width / 2.0f));
						// An order of 1 means the peak is the tone's own fundamental region.
						if (order == 1) // if harmonic order is 1, we would match our tone, leave!
						{
							toneIndex_j--;
							continue;
						}
						// order check for higher range (complementing the lower one, as we need the smallest possible order)
						int calculatedOrder = (int)Math.Round(peak.Frequency / (tone.Frequency - tone.Width / 2.0f));
						if (order == calculatedOrder)
						{
							// variation in peak belongs to the width of the tone (if so we have a valid harmonic potentially)
							float maxFrequencyDeviation = (float)Math.Max(Math.Max(peak.Width / order, tone.Width / order) / 2.5,
								Math.Max(frequencyResolution * 0.4, tone.Frequency * 0.0));

							// NOTE: We removed the recursive peak overlap check and instead simply check the harmonics
							// frequency. This has the drawback of failing if we find peaks excatly midway but we will find another peak then anyways!
							float frequencyDeviation = Math.Abs(tone.Frequency - (peak.Frequency / order));
							if (frequencyDeviation < maxFrequencyDeviation)
							{ // check if harmonic offset is in narrow limits
							  // add harmonic to tone if it matches the attributes
								float confidence =
									(maxFrequencyDeviation - frequencyDeviation) / maxFrequencyDeviation;
								associateHarmonic(peak, tone, order, confidence);
								tone.calculateFundamentalParametersFromHarmonics();
							}
						}
						toneIndex_j--;
					}
				}
				peakIndex_i--;
			}

			/* loop generate harmonic tones */
			for (int toneIndex_j = 0; toneIndex_j < tones.Count; toneIndex_j++)
			{
				Tone tone = tones[toneIndex_j];
				int lastOrder = tone.Harmonics[tone.Harmonics.Count - 1].Order;
				// A tone is only offered peaks whose index is above its own index. This relies on
				// peaks and tones sharing index order, as they do when every peak produced a tone.
				for (peakIndex_i = peakAmount - 1; peakIndex_i > toneIndex_j; peakIndex_i--)
				{
					// search relateable peaks
					SpectralPeak peak = peaks[peakIndex_i];
					addPeakIfHarmonic(tone, peak);
					tone.calculateFundamentalParametersFromHarmonics();
				}
			}

			// enrich data by tone based calculations for next loop
			foreach (Tone t in tones)
			{
				checkCombQuality(t);
				t.calculateAllCharacteristicsFromHarmonics();
			}
		}

		/// <summary>
		/// Check if measured peak suit the assumption of its surrounding tone, therefore use its stored diviant from theoretic harmonic to assess a possible harmonic order.
		/// </summary>
		/// <param name="possibleFundamental">TONE assumed lowest frequency in harmonic line</param>
		/// <param name="peak">Possibly harmonic one for the selected tone</param>
		private bool addPeakIfHarmonic(Tone possibleFundamental, SpectralPeak peak)
		{
			float absoluteOrder = peak.Frequency / possibleFundamental.Frequency;
			int intermediateOrder = (int)Math.Round(absoluteOrder);
			// The tolerance is the larger of one third of the peak or tone width per order and 40%
			// of one frequency bin. A 0 Hz width therefore still allows 0.4 bins.
			float maxFrequencyDeviation = (float)Math.Max(
				Math.Max(peak.Width / intermediateOrder, possibleFundamental.Width / intermediateOrder) / 3.0f,
				Math.Max(frequencyResolution * 0.4, possibleFundamental.Frequency * 0.0));

			float frequencyDeviation = Math.Abs(possibleFundamental.Frequency - (peak.Frequency / intermediateOrder));

			if (frequencyDeviation < maxFrequencyDeviation)
			{
				float confidence = (maxFrequencyDeviation - frequencyDeviation) / maxFrequencyDeviation;
				associateHarmonic(peak, possibleFundamental, intermediateOrder, confidence);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Removes upper harmonics when fewer than half of the harmonics follow directly on the
		/// previous order. The cutoff is the last order of the first unbroken run starting at 1.
		/// </summary>
		private void checkCombQuality(Tone tone)
		{
			int amountOfHarmonics = tone.Harmonics.Count;
			if (amountOfHarmonics == 1)
				return;

			// Sort method:
			tone.Harmonics.Sort(harmonicOrderComparer);
			int last = 1;
			int density = 0;
			int cutUpperOrders = 1;
			bool foundSignificantLowerOrder = false;
			{
				foreach (Harmonic harmonic in tone.Harmonics)
				{
					int currentOrder = harmonic.Order;
					// Only consecutive orders count toward density. A gap after order 1 freezes
					// cutUpperOrders.
					if (currentOrder - last == 1)
					{ // quality = highest density + 1
						if (!foundSignificantLowerOrder)
						{
							cutUpperOrders = currentOrder;
						}
						density++;
					}
					else
					{
						if (currentOrder > 1)
						{
							foundSignificantLowerOrder = true;
						}
					}
					last = currentOrder;
				}
			}
			// % of 0.5 base density gatheres all backslope ghosts, that may have been left by the peak finder
			if (density / (float)amountOfHarmonics < 0.5)
			{
				// cut off overtone ghosts on upper partials
				int i = 1;
				// Starts at index 1 so the lowest harmonic is always kept.
				while (i < tone.Harmonics.Count)
				{
					Harmonic harmonic = tone.Harmonics[i];
					if (harmonic.Order > cutUpperOrders)
					{
						tone.removeHarmonicByIndex(i);
					}
					else
					{
						i++;
					}
				}
			}
		}

		/// <summary>
		/// Runs from the end so RemoveAt does not shift tones that are still to be checked.
		/// </summary>
		private void removeTonesLocatedOnHarmonicsOfStrongerTones(ref List<Tone> tones)
		{
			for (int toneIndex = tones.Count - 1; toneIndex >= 0; toneIndex--)
			{
				Tone tone = tones[toneIndex];
				bool tonemoved = false;
				Dictionary<Tone, float> alreadyCheckedCounters = new Dictionary<Tone, float>(); // list of already checked tones
				foreach (Harmonic harmonic in tone.Harmonics)
				{
					// check harmonic peak adoption
					if (harmonic.Peak.tones.Count <= 1)
						continue; // is just one tone on that peak

					// get instance of the tone that uses our harmonic in its back with the other
					foreach (Tone other in harmonic.Peak.tones)
					{
						if (tone.Equals(other))
							continue; // don"t compare with own

						// if the tone was already checked due to different harmonic
						if (!alreadyCheckedCounters.ContainsKey(other))
						{
							alreadyCheckedCounters.Add(other, 0.0f); // count entry initialization
						}
						float amountHarmonicsMatched = alreadyCheckedCounters[other] + 1.0f;

						// A tone is removed when more than 85% of its harmonics lie on peaks
						// shared with one other tone whose quality exceeds 80% of this tone's
						// quality.
						bool allHarmonicsCovered = amountHarmonicsMatched > (0.85f * tone.Harmonics.Count); // check amount of harmonics

						bool isStronger = other.Quality > (0.8f * tone.Quality);

						if (allHarmonicsCovered && isStronger)
						{
							// remove backtracility of harmonic distribution
							tonemoved = true;
							tones.RemoveAt(toneIndex);
							// update spectral location dependencies:
							tone.unregisterToneInHarmonicPeaks();
							break; // inner harmonic loop for the tone
						}
						else
							alreadyCheckedCounters[other] = amountHarmonicsMatched; // count already matched harmonics
					}
					if (tonemoved)
						break; // stop iterating tones for inner harmonic loop if we removed the tone actually
				}
			}
		}

		private Tone confirmPersistentToneFromIntensity(PersistentTone toneToConfirm, ToneFindingPipelineData data)
		{
			Tone sumTone = new Tone();
			foreach (PersistentHarmonic harmonic in toneToConfirm.persistentHarmonics)
			{
				// get values from new intensity spectrum
				SpectralPeak sp = harmonic.Newest.peak;
				// NOTE: The sinus wave fitting is not influenced by teh width so extending the range
				// would make the algorithm insensitive to the amplitude!
				// The correction machine should change it by lookahead width calculations as used in the tone peak
				// assumption.
				float power = data.IntensityFFT.getPeakEnergy(sp.Frequency, sp.Width, out sp.height);
				sumTone.addHarmonic(new Harmonic(new SpectralPeak(sp.Frequency, sp.phase, sp.Width, sp.height, power), harmonic.Order, 1));

			}
			sumTone.calculateAllCharacteristicsFromHarmonics();
			return sumTone;
		}

		private Tone confirmPersistentToneFromPeaks(PersistentTone toneToConfirm, ToneFindingPipelineData data)
		{
			// get predicted harmonic list
			List<SpectralPeak> currentPeaks = data.Peaks;
			// Each predicted harmonic is matched against the current peaks. Where no peak is
			// found, the spectrum is probed, and if that fails the intensity is tested.
			List<Harmonic> predictedHarmonics = toneToConfirm.Newest.Tone.getCompletePredictedHarmonicsList(data.PeakFinderHighFrequencyCutoff);

			// list of peaks used in confirmation:
			Tone confirmationTone = new Tone();
			float sumWeights = 0.0f;
			int start = 0;
			int queriedPeakCounter = 0;
			foreach (Harmonic predictedHarmonic in predictedHarmonics)
			{
				// start only moves forward, so predictedHarmonics must be in ascending frequency,
				// like currentPeaks.
				if (start >= currentPeaks.Count)
					break;
				SpectralPeak predictionPeak = predictedHarmonic.Peak;
				if (predictionPeak == null)
					continue;
				int harmonicOrder = predictedHarmonic.Order;
				float deviation;
				SpectralPeak foundPeak = FindClosestPeak(predictionPeak, currentPeaks, ref start, out deviation);
				// if we found a closer peak in app-comparison
				if (foundPeak != null)
				{
					Harmonic addedHarmonic = new Harmonic(foundPeak, harmonicOrder, deviation);
					confirmationTone.addHarmonic(addedHarmonic);
					sumWeights += deviation * Harmonic.calcOrderDependentWeight(addedHarmonic);
				}
				else // if no closer peak exists in peaks, check if it is someways plausible, if, add it to the list
				{
					float deviationY = 0.0f;

					// try to extract a midway frequency by assuming a lookahead width, to ensure that the peak
					// exists and has the expected amplitude
					float predictionFrequency = predictionPeak.Frequency;

					float peakPhase;
					float peakWidth;

					SpectralPeak strictSpectralPeak = AbstractSpectralPeakFinder.IsPeakAtPosition(predictedHarmonic.Peak.Frequency,
						predictedHarmonic.Peak.Width,
						data, out deviationY, out peakWidth, out peakPhase);
					// if spectral peak was found: Add to peaks (sorted) and add harmonic to our tone
					if (strictSpectralPeak != null)
					{
						if (start == currentPeaks.Count)
						{
							// This inserts into data.Peaks itself, not a copy, so later stages see
							// the added peak. start is advanced to step past it.
							currentPeaks.Add(strictSpectralPeak);
						}
						else
						{
							currentPeaks.Insert(start, strictSpectralPeak);
						}
						start++;

						Harmonic addedHarmonic = new Harmonic(strictSpectralPeak, harmonicOrder, deviationY);
						confirmationTone.addHarmonic(addedHarmonic);
						sumWeights += deviationY * Harmonic.calcOrderDependentWeight(addedHarmonic);
						queriedPeakCounter++;
					}
					else
					{
						// NOTE: The "arbitrary" spectral peak search has high potential to fail because of
						// some special features (like persistent note power higher than the one played forte)
						// Therefore it is recommended to check if stronger harmonics are signed when your tone
						// fails (33% of harmonics found in case of arbi-peaks) to confirm even in this case
						// which we call "beautiful note" and search for peak association even in powers overlapping
						// with other harmonics

						// try to find the intensity at the spot:
						float amplitude;
						float power = data.IntensityFFT.getPeakEnergy(predictionFrequency, predictedHarmonic.Peak.Width, out amplitude);

						// and mark "beautiful note" state if
						PersistentHarmonic pHarm = toneToConfirm.tryGetPersistentHarmonic(harmonicOrder);
						if (pHarm != null)
						{
							// An artificial peak is accepted when its power is above 40% of the
							// persistent harmonic's stored intensity.
							if (power / pHarm.Intensity > 0.4f) // and intensities are similar~
							{
								SpectralPeak artificialPeak = new SpectralPeak(predictionFrequency, predictionPeak.phase,
									predictionPeak.Width, amplitude, power);

								Harmonic addHarm = new Harmonic(artificialPeak, harmonicOrder, deviationY);
								confirmationTone.addHarmonic(addHarm);
								sumWeights += deviationY * Harmonic.calcOrderDependentWeight(addHarm);
								queriedPeakCounter++;
							}
						}
					}
				}
			}
			// deviation check to accept or reject this tone -> INVALID
			if (confirmationTone.Harmonics.Count == 0)
				return null;
			// The tone is rejected if too large a share of its harmonics came from probing or
			// artificial peaks rather than measured peaks.
			if (queriedPeakCounter / (float)confirmationTone.Harmonics.Count > parameters.ConfirmTonesFromPeaks_MaxRelativeQueriedPeaksAmount.Value)
			{
				// if the relation between measured peaks and queried peaks exceeds a given limit: reject
				// this means that the weight for only queried peaks is below "ConfirmTonesFromPeaks_maxRelativeQueriedPeaksAmount"%
				return null;
			}
			// calculate the order dependent weight for the similar amount of harmonics
			List<Harmonic> thresholdHarmonics = new List<Harmonic>();
			int minAmountHarmonics = Math.Min(confirmationTone.Harmonics.Count, predictedHarmonics.Count);
			for (int i = 0; i < minAmountHarmonics; i++)
			{
				thresholdHarmonics.Add(predictedHarmonics[i]);
			}
			float sumThresholdWeights = Tone.calcHarmonicsWeight(thresholdHarmonics);

			// The summed weights are compared with the weight of the same number of predicted
			// harmonics, so tones with few harmonics are not penalised for their count.
			if (sumWeights / sumThresholdWeights < parameters.ConfirmTonesFromPeaks_MinRelativeConfidence.Value)
			{
				return null;
			}

			// if passed, continue with final calculations for the confirmed tone:
			confirmationTone.calculateAllCharacteristicsFromHarmonics();
			return confirmationTone;
		}

		/// <summary>
		/// Confirm persistent tones from a given tone list
		/// Simply executes a frequency-adjusted search on similar persistentTone-tone pair-deviations
		/// and exchanges the smallest ones if ...
		/// </summary>
		/// <returns>an estimated list of persistent tones for "tone.update"</returns>   
		/// <param name="persistentTones">list of persistent tones that may be confirmed</param>
		/// <param name="tones">tones.</param>
		private List<ToneToPersistentToneLinker> confirmPersistentTonesFromTones(List<ReducedPersistentToneEntry> persistentTones, ref List<Tone> tones, ref ToneFindingPipelineData data)
		{
			data.FreshTones = tones;
			float lowerValidityAcceptanceLimit = 3.0f;
			int toneIndex = 0;
			while (toneIndex < tones.Count)
			{
				// A looser SNR limit of 3 applies here than the limit of 8 in findTones, so weaker
				// tones can still keep a persistent tone alive.
				if (tones[toneIndex].SignalToNoiseRatio < lowerValidityAcceptanceLimit)
				{
					tones[toneIndex].unregisterToneInHarmonicPeaks();
					tones.RemoveAt(toneIndex);
				}
				else
					toneIndex++;
			}
			// create sorted tone list
			tones.Sort(new ToneFrequencyComparer());
			// create sorted (descending) persistent tone list
			persistentTones.Sort(new ReducedPersistentToneQualityComparer());
			// use the new tones to update old major persistent tones

			List<ToneFinder.PersistentToneToMatchingTonesLink> pt2tones = new List<ToneFinder.PersistentToneToMatchingTonesLink>();
			List<ToneToPersistentToneLinker> initialTrackedPersistentTones = new List<ToneToPersistentToneLinker>();
			if (tones.Count > 0 && persistentTones.Count > 0)
			{
				foreach (ReducedPersistentToneEntry rpt in persistentTones)
				{
					// search corresponding tones to persistent tone
					ToneFinder.PersistentToneToMatchingTonesLink link =
						new ToneFinder.PersistentToneToMatchingTonesLink(rpt.Parent);
					pt2tones.Add(link);
					// search frequency-nearest tones for persisent tone in both directions
					foreach (Tone t in tones)
					{
						float frequencyLower = rpt.ShortTimeAverageFrequency;
						float frequencyUpper = rpt.Tone.Frequency;
						if (frequencyUpper < frequencyLower)
						{
							frequencyLower = rpt.Tone.Frequency;
							frequencyUpper = rpt.ShortTimeAverageFrequency;
						}
						// The window covers both the short-time average and the current frequency,
						// widened by a quarter tone or one bin, whichever is larger. Example: with
						// 440 Hz and a 2 Hz bin, the upper bound is max(442, 440 ×
						// quartertoneUpRatio).
						float lowerDelimiter = Math.Max(frequencyLower - (frequencyResolution),
							frequencyLower * (float)Parameters.quartertoneDownRatio);
						float upperDelimiter = Math.Max(frequencyUpper + (frequencyResolution),
							frequencyUpper * (float)Parameters.quartertoneUpRatio);
						if (t.Frequency < lowerDelimiter)
						{
							continue;
						}
						if (t.Frequency < upperDelimiter)
						{
							float difference = Math.Abs(t.Frequency - rpt.ShortTimeAverageFrequency);
							link.matchingTones.Add(
								new CompObject<Tone>(difference, t));
						}
						else
						{
							// Tones are sorted by frequency, so the first tone above the window
							// ends the scan.
							break;
						}
					}
				}
				// filter tone updates if candidates have the same deviation and add them to an initial update list
				foreach (ToneFinder.PersistentToneToMatchingTonesLink link in pt2tones)
				{
					Tone addTone = null;
					// check if linking for this candidate overlaps
					if (link.matchingTones.Count > 1)
					{
						link.matchingTones.Sort();
						// After reversing, the largest frequency difference is tried first. Every
						// match is taken out of the tone list even if it is not claimed.
						link.matchingTones.Reverse(); // reverse sorting order!
					}
					foreach (CompObject<Tone> comparableMatch in link.matchingTones)
					{
						// remove this candidate tone from the overall tone list
						Tone match = comparableMatch.obj;
						tones.Remove(match);
						// The associated flag stops one tone from being claimed by two persistent
						// tones.
						if (addTone == null && match.associated == false)
						{
							match.associated = true;
							addTone = match;
						}
					}
					int highestOrder;
					if (addTone != null)
					{ // if we got to claim a maximum of one tone to pass to new persisent tone "#DetecteDTone"
						highestOrder = addTone.getHighestPossibleOrder(parameters.PeakFinder_HighFrequencyLimit.Value);
						float harmonicsCoverage = (float)addTone.Harmonics.Count / (highestOrder);
						// Missing harmonics are only searched when more than 60% of the possible
						// orders are already present.
						if (harmonicsCoverage > 0.6f)
						{
							AbstractToneFinder.TryFindMissingHarmonics(ref addTone, data, highestOrder);
						}
					}
					else
					{ // if no candidate could be found / claimed: "#FindANewTone"
					  // generate the tone on peak base
						float confidence;
						float deviationMeasure;
						addTone = AbstractToneFinder.FindTone(data, link.pt.Newest.Tone, out confidence, out deviationMeasure);
						if (addTone != null)
						{
							AbstractToneFinder.TryFindMissingHarmonics(ref addTone, data, 15); // do not accept higher orders
						}
					}
					if (addTone != null)
					{
						initialTrackedPersistentTones.Add(new ToneToPersistentToneLinker(link.pt, addTone));
					}
				}
			}
			return initialTrackedPersistentTones;
		}
		private class PersistentToneToMatchingTonesLink
		{
			public PersistentTone pt = null;
			public List<CompObject<Tone>> matchingTones = null;
			public PersistentToneToMatchingTonesLink(PersistentTone pt)
			{
				this.pt = pt;
				matchingTones = new List<CompObject<Tone>>();
			}
		}
	}
}
