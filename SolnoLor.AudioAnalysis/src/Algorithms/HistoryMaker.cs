/*
 * Builds a time-ordered history of persistent tones from per-step tone-finding results, and edits
 * that history as tones are confirmed, split or merged. Every pipeline's data is stored in its own
 * buffer, but only pipeline 0 drives the history. For that pipeline, updateHistory builds a
 * TimeStepEntry from confirmed and fresh tones and appends it. It then prunes the working set
 * currentlyValidTones, detects note-on events that split tones, and merges overtone tones into
 * lower tones. The history, currentlyValidTones and noteOnDict carry state from one call to the
 * next. Debug ring buffers record per-step lists under locks so other threads can read them.
 */
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.AudioAnalysis.DataObjects.Sorting;
using SolnoLor.Common.Algorithms.Comparison;
using SolnoLor.Common.Collections;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Parametrization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolnoLor.AudioAnalysis.Algorithms
{
    /// <summary>
    /// Holds mutable state across calls, so updateHistory must be called once per step, in
    /// timestamp order, with pipeline 0 data for every step.
    /// </summary>
    public class HistoryMaker : IDisposable
    {
        #region declarations
   

        /// <summary>
        /// Thresholds and limits read by all pruning, onset and eating decisions.
        /// </summary>
        Parameters parameters;
       
        /// <summary>
        /// Only its HighestToneFrequency is read, as an upper bound when scanning comb orders in
        /// checkForNoteOnEvents.
        /// </summary>
        InstrumentAudioCharacteristics instrumentAudioCharacteristics;
        /// <summary>
        /// One buffer per tone-finding pipeline, indexed by pipeline index. Each element is locked
        /// on its own when data is added or read.
        /// </summary>
        RingBuffer<ToneFindingPipelineData>[] pipelineDataBuffer;

        /// <summary>
        /// Raised at the end of every updateHistory call with that step's timestamp and the
        /// History's change flag.
        /// </summary>
        public HistoryMakerIterationFinished IterationFinished;

        
        /// <summary>
        /// Each entry holds the tones present at one pipeline-0 step. The pruning and eating steps
        /// remove tones from it or re-add them after the entry for the current step has been added.
        /// </summary>
        private History history = new History(1000);
        /// <summary>
        /// Orders tones by frequency. Adjacent-pair drift checks and the lower-tone search in
        /// findTonesToEat depend on that order.
        /// </summary>
        private PersistentToneFrequencyComparer frequencySorter = new PersistentToneFrequencyComparer();
        /// <summary>
        /// keepOnlyStrongestTones takes index 0 after this sort as the reference quality, so it
        /// relies on this comparer putting the best tone first.
        /// </summary>
        private PersistentToneQualityComparer qualitySorter = new PersistentToneQualityComparer();
        
        /// <summary>
        /// Working set of live tones shared by all pruning, onset and eating steps. A tone joins it
        /// only in the step where it starts; later it may be removed, replaced by its split
        /// product, or merged away. Its order changes as methods re-sort it.
        /// </summary>
        private List<PersistentTone> currentlyValidTones = new List<PersistentTone>();

        /// <summary>
        /// Each debug buffer receives one list per step. The debug_get methods read these lists
        /// while locking the same buffer objects.
        /// </summary>
        public RingBuffer<List<PersistentTone>> debug_weakTones = new RingBuffer<List<PersistentTone>>(1000);
        public RingBuffer<List<PersistentTone>> debug_eatenTones = new RingBuffer<List<PersistentTone>>(1000);
        public RingBuffer<List<PersistentTone>> debug_eatingTones = new RingBuffer<List<PersistentTone>>(1000);
        public RingBuffer<List<PersistentTone>> debug_bornByEatingTones = new RingBuffer<List<PersistentTone>>(1000);
        public RingBuffer<List<PersistentTone>> debug_splitTones = new RingBuffer<List<PersistentTone>>(1000);
        public RingBuffer<List<PersistentTone>> debug_splitFromTones = new RingBuffer<List<PersistentTone>>(1000);

        /// <summary>
        /// Counts, per harmonic order, how many steps that order won the comb rise scoring in
        /// checkForNoteOnEvents. The counts are pooled across all tones and cleared after each
        /// split attempt.
        /// </summary>
        private Dictionary<int, int> overtoneNoteOnOrdersDict = new Dictionary<int, int>();
        /// <summary>
        /// Onset state per persistent tone, kept across steps while onsets keep being detected.
        /// When a step detects none, the state is consumed and the entry removed.
        /// </summary>
        private Dictionary<PersistentTone, PersistentToneOnsetParameters> noteOnDict = new Dictionary<PersistentTone, PersistentToneOnsetParameters>();


        #endregion

        #region constructors
        /// <summary>
        /// numOfToneFindingPipelines must be at least one, because the history and several getters
        /// always use pipeline 0.
        /// </summary>
        public HistoryMaker(Parameters parameters, InstrumentAudioCharacteristics instrumentAudioCharacteristics, int numOfToneFindingPipelines)
        {
            this.parameters = parameters;

            // Each pipeline buffer is created with 50 as its size argument.
            pipelineDataBuffer = new RingBuffer<ToneFindingPipelineData>[numOfToneFindingPipelines];
            for (int i = 0; i < pipelineDataBuffer.Length; i++)
            {
                pipelineDataBuffer[i] = new RingBuffer<ToneFindingPipelineData>(50);
            }
            this.instrumentAudioCharacteristics = instrumentAudioCharacteristics;
        }
        #endregion

        #region properties
        /// <summary>
        /// Read Only
        /// </summary>
        public History History
        {
            // Returns the same History instance that this class keeps mutating, not a snapshot.
            get { return history; }
        }

        /// <summary>
        /// Returns null while no step has been recorded; otherwise returns the entry for the most
        /// recent pipeline-0 step.
        /// </summary>
        public TimeStepEntry LastHistoryEntry
        {
            get
            {
                if (history.Count < 1)
                {
                    return null;
                }
                else
                {
                    return history[history.Count - 1];
                }
            }
        }

        #endregion

        #region public functions

    
        /// <summary>
        /// Only pipeline 0's buffer is read, whatever the number of pipelines.
        /// </summary>
        public ToneFindingPipelineData[] getToneFindingPipelingDataCopy()
        {
            return pipelineDataBuffer[0].getBufferCopy();
        }

        /// <summary>
        /// Main entry point, called once per pipeline step. The data is always buffered, but only
        /// pipeline 0 advances and edits the history.
        /// </summary>
        public void updateHistory(ref ToneFindingPipelineData data, int toneFindingPipelineIndex)
        {
            // Cleared first so the flag handed to IterationFinished reflects only what this call
            // changed.
            history.HistoryEntriesChanged = false;

            // Empties the tone lists on this step's peaks. checkForNoteOnEvents2 later reads
            // peak.tones on harmonic peaks to judge whether a peak is shared.
            foreach (SpectralPeak item in data.Peaks)
            {
                item.tones.Clear();
            }

            // The lock matches the one in getLastToneFindingPipelineData, so a reader never sees a
            // half-finished Add.
            lock (pipelineDataBuffer[toneFindingPipelineIndex])
            {
                pipelineDataBuffer[toneFindingPipelineIndex].Add(data);
            }

            // For pipeline 0 the order of the following steps matters. The entry is added before
            // pruning, so removeToneFromHistory and history.Last see the current step.
            // keepOnlyStrongestTones runs before tones born this step join currentlyValidTones, so
            // new tones escape pruning in their first step.
            if (toneFindingPipelineIndex == 0)
            {
                TimeStepEntry tse = createNewHistoryTimeStepEntry(ref data);
                // Keeps each stored entry in ascending frequency order.
                // createNewHistoryTimeStepEntry appends fresh tones after the confirmed ones.
                tse.tones.Sort(frequencySorter);
                history.add(tse);

                keepOnlyStrongestTones();
                updateValidTonesAndDeleteWeakTones(data.Timestamp, tse);
                checkForNoteOnEvents2(data.Timestamp);
                checkForTonesToBeEaten(data.Timestamp);
            }
            else
            {
                // Data from other pipelines goes only to updateHistoryEntries and does not touch
                // currentlyValidTones.
                updateHistoryEntries(ref data, toneFindingPipelineIndex);
            }

            if (IterationFinished != null)
            {
                // Invoked for every pipeline index, not only pipeline 0.
                IterationFinished(this, data.Timestamp, history.HistoryEntriesChanged);
            }
        }

        /// <summary>
        /// Writes the newest entry's tones, and every stored entry of each tone, to the console
        /// named "sam" at verbose level.
        /// </summary>
        public void printHistory()
        {
            if (history.Count < 1)
            {
                return;
            }
            List<PersistentTone> list = history[history.Count - 1].tones;
            int count = 0;
            IConsole cons = IndependentMultiConsole.getConsole("sam");
            cons.println("Number of persistentTones at Timestamp " + history[history.Count - 1].timestamp + ": " + list.Count,
                LogCategory.SOLNOLOR, Common.Enums.LogLevel.VERBOSE);

            foreach (PersistentTone pTone in list)
            {
                cons.println("\nPersistentTone #" + pTone.ID + ", harmonics " + pTone.Newest.Tone.Harmonics.Count + ", history length: " + pTone.history.Count,
                    LogCategory.SOLNOLOR, Common.Enums.LogLevel.VERBOSE);

                
                foreach (PersistentToneEntry pEntry in pTone.history)
                {
                    cons.println("frequency: " + pEntry.Tone.Frequency + "; harmonics: " + pEntry.Tone.Harmonics.Count, 
                        LogCategory.SOLNOLOR, Common.Enums.LogLevel.VERBOSE);
                }

                count++;
            }

            cons.println("\n\n--------------------------------------------------------------\n\n",
                LogCategory.SOLNOLOR, Common.Enums.LogLevel.INFO);
        }

        /// <summary>
        /// Returns the live list, so callers see later additions, removals and re-sorting.
        /// </summary>
        public List<PersistentTone> getCurrentlyValidTones()
        {
            return currentlyValidTones;
        }

        /// <summary>
        /// Returns the tones of the newest entry that is at least
        /// History_PToneSurvivalTimeWithoutUpdate older than the newest entry, plus the newest
        /// pipeline-0 data not later than that entry. For example, with a 200 ms survival time, a
        /// newest endMs of 1000 and 50 ms steps, the search stops at the entry ending at 800.
        /// </summary>
        public void getValidatedTones(out AudioTimestamp timestamp, out List<PersistentTone> validTones, out ToneFindingPipelineData pipelineData)
        {
            List<PersistentTone> tones = new List<PersistentTone>();
            AudioTimestamp ts = null;
            ToneFindingPipelineData td = null;

            // The scan runs from newest to oldest, and the break keeps the youngest entry that is
            // old enough. If no entry is that old, all three outputs stay empty or null.
            for (int i = history.Count - 1; i >= 0; i--)
            {
                double historyDuration = history[history.Count - 1].timestamp.endMs - history[i].timestamp.endMs;
                if (historyDuration >= parameters.History_PToneSurvivalTimeWithoutUpdate.Value)
                {
                    tones.AddRange(history[i].tones);
                    ts = history[i].timestamp;
                    break;
                }
            }

            if (ts != null)
            {
                // Finds the newest buffered data whose endMs does not pass the chosen entry. If
                // none of the buffered data is that old, pipelineData is null.
                for (int i = pipelineDataBuffer[0].Count - 1; i >= 0; i--)
                {
                    if (pipelineDataBuffer[0][i].Timestamp.endMs <= ts.endMs)
                    {
                        td = pipelineDataBuffer[0][i];
                        break;
                    }
                }
            }

            validTones = tones;
            timestamp = ts;
            pipelineData = td;
        }

        /// <summary>
        /// Collects the distinct non-null tones of the newest n entries and sorts them by
        /// frequency. If n is zero or less, the result is an empty list.
        /// </summary>
        public List<PersistentTone> getTonesFromLastNHistoryEntries(int n)
        {
            if (history.Count == 0)
            {
                return new List<PersistentTone>();
            }

            List<PersistentTone> toneList = new List<PersistentTone>();

            for (int i = 0; i < n; i++)
            {
                // Stops early when n exceeds the number of stored entries.
                if ((history.Count - 1 - i) < 0)
                {
                    break;
                }

                PersistentTone[] tones = history[history.Count - 1 - i].tones.ToArray();
                foreach (PersistentTone pTone in tones)
                {
                    // Contains makes this a linear check per tone. It keeps one copy of a tone
                    // that appears in several entries.
                    if (pTone != null && !toneList.Contains(pTone))
                    {
                        toneList.Add(pTone);
                    }
                }
            }

            toneList.Sort(frequencySorter);
            return toneList;
        }

        /// <summary>
        /// Returns whatever Newest gives for that pipeline's buffer, read under the same lock used
        /// by updateHistory.
        /// </summary>
        public ToneFindingPipelineData getLastToneFindingPipelineData(int pipelineIndex)
        {
            lock (pipelineDataBuffer[pipelineIndex])
            {
                return pipelineDataBuffer[pipelineIndex].Newest;
            }
        }

        /// <summary>
        /// Returns the newest n entries, oldest first because each one is inserted at the front.
        /// Each entry gets a new list, but the PersistentTone objects are shared with the live
        /// history.
        /// </summary>
        public List<TimeStepEntry> ListgetLastNHistoryEntries(int n)
        {
            List<TimeStepEntry> tList = new List<TimeStepEntry>();

            // The lower bound clamps at zero, so an n larger than the stored count returns every
            // entry.
            for (int i = (history.Count - 1); i >= Math.Max(0, (history.Count - n)); i--)
            {
                tList.Insert(0, new TimeStepEntry(history[i].timestamp, 
                    new List<PersistentTone>(history[i].tones)));
            }

            return tList;
        }
              
        #endregion


        public void Dispose()
        {

        }
        #region private functions

        /// <summary>
        /// Admits tones born this step, then works through the frequency-sorted working set. It
        /// merges near-duplicate neighbours, drops faded tones whose intensity comes from a base
        /// tone, and deletes expired tones. Expired weak tones are also erased from the history.
        /// </summary>
        private void updateValidTonesAndDeleteWeakTones(AudioTimestamp currentTime, TimeStepEntry tse)
        {

            foreach (PersistentTone pTone in tse.tones)
            {
                // A tone is admitted only in the step where it starts, so it must be present at
                // its starting step to ever join the working set.
                if (pTone.StartTimeMs == currentTime.startMs && !currentlyValidTones.Contains(pTone))
                {
                    currentlyValidTones.Add(pTone);
                }
            }

            List<PersistentTone> weakTones = new List<PersistentTone>();
            List<PersistentTone> strongTones = new List<PersistentTone>();
            // Frequency order is needed so that a drifting duplicate sits right next to the tone
            // it drifted from.
            currentlyValidTones.Sort(frequencySorter);

            int i = 0;
            while (i < currentlyValidTones.Count)
            {
                PersistentTone pTone = currentlyValidTones[i];

                // Two adjacent tones within 4% count as one drifting tone. For example, 440 and
                // 455 Hz pair up because 440 × 1.04 = 457.6. The tone with the smaller
                // TotalQualitySum is removed unless it lasted at least 1.5 times as long as the
                // other. A weaker tone of 300 ms against 100 ms (ratio 3) survives.
                if (i + 1 < currentlyValidTones.Count) // remove the weakest harmonic caused by drifting on the drift harmonic, e.g. at the end of the tone
                {
                    PersistentTone pTone2 = currentlyValidTones[i + 1];

                    if ((pTone.Frequency * 1.04f) > pTone2.Frequency)
                    {
                        if (pTone2.TotalQualitySum < pTone.TotalQualitySum)
                        {
                            if ((pTone2.AlternativeDurationMs / pTone.AlternativeDurationMs) < 1.5)
                            {
                                currentlyValidTones.RemoveAt(i + 1);
                                history.removeToneFromHistory(pTone2);
                                // The index is not advanced, so the survivor at this index is
                                // compared with its new neighbour.
                                continue;
                            }
                        }
                        else
                        {
                            if ((pTone.AlternativeDurationMs / pTone2.AlternativeDurationMs) < 1.5)
                            {
                                currentlyValidTones.RemoveAt(i);
                                history.removeToneFromHistory(pTone);
                                continue;
                            }
                        }
                    }
                }

                // Tones whose intensity is computed from a base tone leave the working set once
                // their newest intensity drops below 10% of their peak. Their history entries
                // stay, and a tone marked as split by request is exempt.
                if (pTone.IntensityCalculationBaseTone != null && !pTone.HasBeenOvertoneSplitByRequest && pTone.Newest.Intensity < (0.1 * pTone.MaxIntensity))
                {
                    currentlyValidTones.RemoveAt(i);
                    continue;
                }

                /// strong tones
                if (currentTime.endMs - pTone.StartTimeMs > parameters.History_PToneSurvivalTimeWithoutUpdate.Value)
                {
                    if (!isWeakTone(pTone))
                    {
                        strongTones.Add(pTone);
                    }
                }

                // Deletion applies only to tones without an intensity base tone. A deleted tone
                // that is not weak keeps its history entries. A weak one is erased from the
                // history and recorded for debugging.
                if (pTone.IntensityCalculationBaseTone == null && checkDeletionCriteria(currentTime, pTone))
                {
                    // Removing shifts the list, so the next tone is now at index i and i is not
                    // advanced.
                    currentlyValidTones.Remove(pTone);

                    if (isWeakTone(pTone))
                    {
                        history.removeToneFromHistory(pTone);
                        weakTones.Add(pTone);
                    }
                }
                else
                {
                    i++;
                }
            }

            // One list is appended per call, even an empty one, so the buffer keeps one entry per
            // step.
            lock (debug_weakTones)
            {
                debug_weakTones.Add(weakTones);
            }
        }

        /// <summary>
        /// A tone is due for deletion when its last entry ends before the current step ends,
        /// meaning it was not extended this step. It is also due when its current run of
        /// intensity-based updates has gone on too long.
        /// </summary>
        private bool checkDeletionCriteria(AudioTimestamp currentTime, PersistentTone tone)
        {
            bool cond1 = (currentTime.endMs - tone.EndTimeMs) > 0;

            bool cond2 = false;
            if (tone.IntensityBasedUpdatesStartTimeStamp != null)
            {
                // Either the run has lasted longer than the survival time, or the run is at least
                // as long as the tone's life before it. For example, with an alternative start at
                // 0 and a run whose first step ends at 500, an EndTimeMs of 1000 against a run
                // alternativeStartTimeMs of 450 gives 550 ≥ 500, so the tone is deleted.
                cond2 = (currentTime.endMs - tone.IntensityBasedUpdatesStartTimeStamp.endMs) > parameters.History_PToneSurvivalTimeWithoutUpdate.Value
                        || (tone.EndTimeMs - tone.IntensityBasedUpdatesStartTimeStamp.alternativeStartTimeMs) >= (tone.IntensityBasedUpdatesStartTimeStamp.endMs - tone.AlternativeStartTimeMs);
            }

            return (cond1 || cond2);
        }

        /// <summary>
        /// Limits the working set to the MaxPolyphonTones best tones and drops those far below the
        /// best one. This leaves the list in quality order until the next re-sort.
        /// </summary>
        private void keepOnlyStrongestTones()
        {
            if (currentlyValidTones.Count == 0)
            {
                return;
            }

            currentlyValidTones.Sort(qualitySorter);
            // The threshold is relative to the best tone's quality. For example, a best quality of
            // 0.8 with a relative threshold of 0.5 gives qb = 0.4.
            double qb = (currentlyValidTones[0].MaxShortTimeAverageQuality * parameters.Eating_RelativeQualityThreshold.Value);

            int i = 0;
            while (i < currentlyValidTones.Count)
            {
                PersistentTone pTone = currentlyValidTones[i];

                // Removing at i keeps the index fixed, so every tone past the limit is removed and
                // the count ends at no more than MaxPolyphonTones. Tones with a base tone count
                // toward the limit too.
                if (i >= parameters.MaxPolyphonTones.Value)
                {
                    currentlyValidTones.RemoveAt(i);
                    history.removeToneFromHistory(pTone);
                    continue;
                }
                else if (pTone.MaxShortTimeAverageQuality < qb && pTone.IntensityCalculationBaseTone == null)
                {
                    currentlyValidTones.RemoveAt(i);
                    history.removeToneFromHistory(pTone);
                    continue;
                }

                i++;
            }
        }

        /// <summary>
        /// A tone is weak if any one test fails: too short, too low harmonic-match or comb quality,
        /// too many gaps, or more than three lost update competitions. The result can change as the
        /// tone grows, so callers evaluate it again each time.
        /// </summary>
        private bool isWeakTone(PersistentTone tone) 
        {
            bool cond1 = tone.AlternativeDurationMs <= parameters.History_minToneLength.Value;
            bool cond2 = tone.MaxShortTimeAverageHarmonicMatchQuality < parameters.WeakTones_MinHarmonicMatchQuality.Value;
            bool cond3 = tone.MaxShortTimeAverageCombQuality < parameters.WeakTones_MinCombQuality.Value;
            // For example, with a maximum holes ratio of 0.3, a tone whose entries cover less than
            // 70% of its duration is weak.
            bool cond4 = tone.EntriesToCompleteDurationRatio < (1.0f - parameters.WeakTones_MaxHolesToCompleteLengthRatio.Value);
            bool cond6 = hasLostCompetingUpdates(tone);

            bool condAll = cond1 || cond2 || cond3 || cond4 || cond6;

            return condAll;
        }

        private bool hasLostCompetingUpdates(PersistentTone tone)
        {
            // The fourth lost update competition makes a tone weak.
            bool cond1 = tone.LostUpdateCompetitionCount > 3;

            return cond1;
        }

        /// <summary>
        /// Extends each confirmed persistent tone with the tone linked to it at this step, handled
        /// in order of the frequency key. It then starts a new PersistentTone for every fresh tone.
        /// Confirmed tones come first in the result and new ones last.
        /// </summary>
        private TimeStepEntry createNewHistoryTimeStepEntry(ref ToneFindingPipelineData data)
        {
            List<PersistentTone> pToneList = new List<PersistentTone>();

            List<CompObject<ToneToPersistentToneLinker>> pToneComparisonList = new List<CompObject<ToneToPersistentToneLinker>>();
            foreach (ToneToPersistentToneLinker link in data.ConfirmedPersistentTones)
            {
                // Each link is wrapped with its persistent tone's frequency as the comparison key.
                pToneComparisonList.Add(new CompObject<ToneToPersistentToneLinker>(link.PersistentTone.Frequency, link));
            }
            pToneComparisonList.Sort();

            foreach (CompObject<ToneToPersistentToneLinker> compObj in pToneComparisonList)
            {
                ToneToPersistentToneLinker link = compObj.obj;
                PersistentTone pTone = link.PersistentTone;
                pTone.addTone(data.Timestamp, link.tone);

                // The start stamp is set at the first intensity-based update and kept through the
                // ones that follow. Any regular update clears it and ends the run.
                // checkDeletionCriteria measures the run from this stamp.
                if (link.IntensityBased)
                {
                    if (pTone.IntensityBasedUpdatesStartTimeStamp == null)
                    {
                        pTone.IntensityBasedUpdatesStartTimeStamp = data.Timestamp;
                    }
                }
                else
                {
                    pTone.IntensityBasedUpdatesStartTimeStamp = null;
                }

                pToneList.Add(pTone);
            }

            // A null FreshTones is allowed and simply adds no new tones.
            if (data.FreshTones != null)
            {
                foreach (Tone newTone in data.FreshTones)
                {
                    pToneList.Add(new PersistentTone(data.Timestamp, newTone));
                }
            }

            return new TimeStepEntry(data.Timestamp, pToneList);
        }

        private void updateHistoryEntries(ref ToneFindingPipelineData data, int peakFinderIndex)
        {

        }
        
        /// <summary>
        /// Detects note-on events by checking, for each harmonic order of a candidate, whether that
        /// order's comb is rising after a falling trend. Detections are added up over consecutive
        /// steps in noteOnDict. When a step brings no detection, the tone is split at the
        /// best-scoring order: order 1 restarts the whole tone, higher orders split off an overtone
        /// tone.
        /// </summary>
        private void checkForNoteOnEvents2(AudioTimestamp timestamp)
        {
            /// first collect all tone candidates
            Dictionary<Tone, PersistentTone> candidates = new Dictionary<Tone, PersistentTone>();
            // Candidates are tones older than the ignore duration, or tones whose last overtone
            // split is older than that. Each is keyed by its newest Tone, so the shared-peak test
            // below can look up tones directly.
            foreach (PersistentTone pTone in currentlyValidTones)
            {
                if (pTone.AlternativeDurationMs > parameters.NoteOnFinder_IgnoreDurationMs.Value
                        || (pTone.LastOvertoneSplitTime != null && timestamp.startMs - pTone.LastOvertoneSplitTime.startMs > parameters.NoteOnFinder_IgnoreDurationMs.Value))
                {
                    candidates.Add(pTone.Newest.Tone, pTone);
                }
            }

            /// next, for each candidate, create a new decision matrix for note on events/overtone splitting
            /// for this, calculate the intensity_rise of each harmonic over all harmonics UNTIL this timestamp

            foreach (KeyValuePair<Tone, PersistentTone> pair in candidates)
            {
                PersistentTone pTone = pair.Value;

                if (isWeakTone(pTone))
                {
                    continue;
                }

                // This reads the last persistent harmonic's order as the highest, so it needs at
                // least one harmonic and relies on the list being ordered by Order.
                int highestOrder = pTone.persistentHarmonics[pTone.persistentHarmonics.Count - 1].Order;


                List<int> harmonicnoteOnEventLocations = new List<int>();
                bool tooneOnEventDetected = false;
                List<PersistentHarmonic> firstHarmonicNoteOnEvents = new List<PersistentHarmonic>();
                List<PersistentHarmonic> allPersistentHarmonicsToCheck = new List<PersistentHarmonic>();

                for (int i = 0; i < pTone.persistentHarmonics.Count; i++)
                {
                    PersistentHarmonic pHarmonic = pTone.persistentHarmonics[i];
                    // Harmonics not updated in this step carry no current intensity change.
                    if (timestamp.isNewerThan(pHarmonic.Newest.timestamp))
                    {
                        continue;
                    }

                    // CompareIntensity is summed into the divisors of the rise ratios below. A
                    // harmonic with zero compare intensity would add no weight, so it is skipped.
                    if (pHarmonic.CompareIntensity == 0.0f)
                    {
                        continue;
                    }

                    bool continueToNextHarmonic = false;
                    // A peak also claimed by a tone outside the candidates cannot be attributed to
                    // this tone, so the whole harmonic is skipped.
                    foreach (Tone itone in pHarmonic.Newest.peak.tones)
                    {
                        if (!candidates.ContainsKey(itone))
                        {
                            continueToNextHarmonic = true;
                            break;
                        }
                    }

                    if (continueToNextHarmonic)
                    {
                        continue;
                    }

                    allPersistentHarmonicsToCheck.Add(pHarmonic);

                    // Only orders up to half the highest order, and at most 6, can be onset
                    // sources, so each comb has at least one higher member. For example, a highest
                    // order of 10 allows orders 1 to 5, and 15 allows 1 to 6.
                    if ((pHarmonic.Order * 2) > highestOrder)
                    {
                        continue;
                    }

                    if (pHarmonic.Order > 6)
                    {
                        continue;
                    }

                    
                    // A source harmonic must sit on a peak claimed by a single tone.
                    if (pHarmonic.Newest.peak.tones.Count > 1)
                    {
                        continue;
                    }
                    

                    firstHarmonicNoteOnEvents.Add(pHarmonic);

                }

                // Scores each source order k. Harmonics whose order is a multiple of k form its
                // comb, and all other checked harmonics form the background.
                for (int fHIndex = 0; fHIndex < firstHarmonicNoteOnEvents.Count; fHIndex++)
                {
                    PersistentHarmonic fHSource = firstHarmonicNoteOnEvents[fHIndex];
                    float fHirise = 0;
                    float fHcomp = 0;
                    float fHiavg = 0;
                    float fHfirst = 0;
                    bool firstHarmonicEventFound = false;

                    float otherRise = 0;
                    float otherComp = 0;
                    int otherCount = 0;

                    for (int pHIndex = 0; pHIndex < allPersistentHarmonicsToCheck.Count; pHIndex++)
                    {
                        PersistentHarmonic pHCurrent = allPersistentHarmonicsToCheck[pHIndex];
                        if (timestamp.isNewerThan(pHCurrent.Newest.timestamp))
                        {
                            continue;
                        }

                        if (pHCurrent.CompareIntensity == 0.0f)
                        {
                            continue;
                        }

                        if (pHCurrent.Order % fHSource.Order == 0)
                        {
                            if (pHCurrent.Order == fHSource.Order)
                            {
                                if (pHCurrent.RisingSignal)
                                {
                                    firstHarmonicEventFound = true;
                                }
                            }

                            fHirise += Math.Max(0, pHCurrent.IntensityChange);
                            fHcomp += pHCurrent.CompareIntensity;
                            fHiavg += pHCurrent.IntensityChangeAverage;

                            fHfirst += Math.Max(0, pHCurrent.IntensityChange);
                        }
                        else
                        {
                            otherRise += Math.Max(0, pHCurrent.IntensityChange);
                            otherComp += pHCurrent.CompareIntensity;
                            otherCount++;
                        }
                    }

                    // The comb's relative rise, minus the background's relative rise, divided by
                    // √k. For example, comb rise 2 over compare 4 gives 0.5, background 1 over 10
                    // gives 0.1, and with k = 4 the merit is 0.4 / 2 = 0.2.
                    float ris = fHfirst / fHcomp;
                    if (otherCount > 0)
                    {
                        ris -= otherRise / otherComp;
                    }
                    ris /= (float)Math.Sqrt(fHSource.Order);

                    // r2 below −4 needs a negative average change, because the rise sum is never
                    // negative. For example, a rise of 2 with an average of −0.4 gives −5.
                    // Together with r above 0.25, this means the comb is rising now after a
                    // falling trend.
                    float r = fHirise / fHcomp;
                    float r2 = fHirise / fHiavg;


                    if (r > 0.25f && r2 < -4.0f)
                    {
                        tooneOnEventDetected = true;
                        if (!noteOnDict.ContainsKey(pTone))
                        {
                            noteOnDict.Add(pTone, new PersistentToneOnsetParameters());
                        }

                        PersistentToneOnsetParameters onsetParams = noteOnDict[pTone];
                        Dictionary<int, OvertoneOnsetParameters> overtoneOnsetDict = onsetParams.OvertonesOnsetDict;

                        // The start time and tone history index are fixed at an order's first
                        // detection. Later detections only add merit and flags.
                        if (!overtoneOnsetDict.ContainsKey(fHSource.Order))
                        {
                            OvertoneOnsetParameters overtoneParams = new OvertoneOnsetParameters();
                            overtoneParams.startTimestamp = timestamp;
                            overtoneParams.startHistoryIndex = pTone.history.Count - 1;
                            overtoneOnsetDict.Add(fHSource.Order, overtoneParams);
                        }

                        overtoneOnsetDict[fHSource.Order].merit += ris;
                        overtoneOnsetDict[fHSource.Order].firstHarmonicOnsets.Add(firstHarmonicEventFound);
                        harmonicnoteOnEventLocations.Add(fHSource.Order);
                    }

                    // Orders that are already tracked record this step's first-harmonic flag even
                    // in steps without a detection.
                    if (noteOnDict.ContainsKey(pTone))
                    {
                        PersistentToneOnsetParameters onsetParams = noteOnDict[pTone];
                        Dictionary<int, OvertoneOnsetParameters> overtoneOnsetDict = onsetParams.OvertonesOnsetDict;
                        if (overtoneOnsetDict.ContainsKey(fHSource.Order))
                        {
                            overtoneOnsetDict[fHSource.Order].firstHarmonicOnsets.Add(firstHarmonicEventFound);
                        }
                    }
                }

                if (noteOnDict.ContainsKey(pTone))
                {
                    /// current note on events checking for this pTone is now finished
                    
                    PersistentToneOnsetParameters onsetParams = noteOnDict[pTone];

                    // No detection in this step means the onset phase for this tone has ended, so
                    // its collected state is turned into a split.
                    if (!tooneOnEventDetected)
                    {
                        List<KeyValuePair<int, OvertoneOnsetParameters>> list = new List<KeyValuePair<int, OvertoneOnsetParameters>>();
                        foreach (var kvPair in onsetParams.OvertonesOnsetDict)
                        {
                            list.Add(kvPair);
                        }

                        // After sorting by descending merit, element 0 is the best order. The list
                        // is never empty, because a tone's entry is only created together with a
                        // detected order.
                        list.Sort(new OrderCountComparer());
                        KeyValuePair<int, OvertoneOnsetParameters> bestOver = list[0];

                        int bestCountOrder = bestOver.Key;
                        OvertoneOnsetParameters bestOTParams = bestOver.Value;
                        /// now construct the new tone out of persistent tone
                        if (bestCountOrder == 1)
                        {
                            /// split at base tone
                            PersistentTone newPTone = pTone.split(bestOTParams.startTimestamp.startMs);
                            if (newPTone != null)
                            {
                                int ind = currentlyValidTones.IndexOf(pTone);
                                // The split product takes the old tone's place in the working set.
                                // The old tone is erased from the history if weak; otherwise only
                                // its entries from the onset time on are removed.
                                currentlyValidTones[ind] = newPTone;

                                if (isWeakTone(pTone))
                                {
                                    history.removeToneFromHistory(pTone);
                                }
                                else
                                {
                                    history.removeToneEntriesFromTimestampToNow(pTone, bestOTParams.startTimestamp.startMs);
                                }

                                history.addToneToHistory(newPTone);

                                // The split is recorded only if the buffer already holds a list;
                                // it is appended to the newest one.
                                if (debug_splitTones.Count > 0)
                                {
                                    lock (debug_splitTones)
                                    {
                                        debug_splitTones[debug_splitTones.Count - 1].Add(newPTone);
                                    }
                                }
                            }
                        }
                        else
                        {
                            /// split overtone from current persistentTone
                            PersistentTone newPTone = pTone.splitOffOvertone(bestOTParams.startHistoryIndex, bestCountOrder, false);
                            // The overtone tone is added to the current step's entry and to the
                            // working set, which this loop does not revisit.
                            if (newPTone != null)
                            {
                                history.Last.tones.Add(newPTone);
                                currentlyValidTones.Add(newPTone);

                                if (debug_splitTones.Count > 0)
                                {
                                    lock (debug_splitTones)
                                    {
                                        debug_splitTones[debug_splitTones.Count - 1].Add(newPTone);
                                    }
                                }
                            }
                        }

                        // The state is dropped whether or not the split produced a tone.
                        noteOnDict.Remove(pTone);
                    }
                }

            }
        }

        /// <summary>
        /// Step-wise onset detector that tests, per tone, for a broad intensity rise, pending
        /// overtone split requests, or a rising comb of a single order. Comb winners are counted
        /// over several steps in overtoneNoteOnOrdersDict, and the overtone is split off once no
        /// harmonic rises any more.
        /// </summary>
        private void checkForNoteOnEvents(AudioTimestamp timestamp)
        {
            int i = 0;
            while (i < currentlyValidTones.Count)
            {
                PersistentTone pTone = currentlyValidTones[i];

                if (isWeakTone(pTone))
                {
                    i++;
                    continue;
                }

                if (!pTone.HasHadIntensityFalls)
                {
                    i++;
                    continue;
                }

                // This is the reverse of the candidate condition in checkForNoteOnEvents2, so it
                // skips tones too young to judge.
                if (pTone.AlternativeDurationMs <= parameters.NoteOnFinder_IgnoreDurationMs.Value
                    && (pTone.LastOvertoneSplitTime == null || timestamp.startMs - pTone.LastOvertoneSplitTime.startMs <= parameters.NoteOnFinder_IgnoreDurationMs.Value))
                {
                    i++;
                    continue;
                }

                int bestHistoryIndex = pTone.history.Count - 1;
                PersistentToneEntry pEntry = pTone.history[bestHistoryIndex];
                Dictionary<int, HarmonicParametersEntry> alternativeHarmonicDict = new Dictionary<int, HarmonicParametersEntry>();
                float totalRise = 0.0f;
                // Collects the harmonics whose relative rise passes the detection threshold, and
                // sums their absolute rises.
                foreach (KeyValuePair<int, HarmonicParametersEntry> pair in pTone.HarmonicParameters)
                {
                    if (pair.Value.relativeIntensityRise > parameters.NoteOnFinder_SingleHarmonicRiseDetectionThreshold.Value)
                    {
                        alternativeHarmonicDict.Add(pair.Key, pair.Value);
                        totalRise += pair.Value.intensityRise;
                    }
                }

                /// more than 60 percent of harmonics are rising
                if (((float)alternativeHarmonicDict.Count / (float)pEntry.Tone.Harmonics.Count) > 0.6f)
                {
                    /// yes, a note on event has happened
                    if ((totalRise / pTone.Newest.Intensity) < parameters.NoteOnFinder_IntensityRiseThreshold.Value)
                    {
                        i++;
                        continue;
                    }

                    PersistentTone newTone = pTone.split(timestamp.startMs);
                    if (newTone != null)
                    {
                        // The new tone replaces the old one at this index and is not re-examined
                        // in this pass.
                        currentlyValidTones[i] = newTone;

                        if (isWeakTone(pTone))
                        {
                            history.removeToneFromHistory(pTone);
                        }
                        else
                        {
                            history.removeToneEntriesFromTimestampToNow(pTone, timestamp.startMs);
                        }

                        history.addToneToHistory(newTone);

                        if (debug_splitTones.Count > 0)
                        {
                            lock (debug_splitTones)
                            {
                                debug_splitTones[debug_splitTones.Count - 1].Add(newTone);
                            }
                        }
                    }
                }
                else if (pTone.OvertoneSplitRequests != null)
                {
                    // A request is skipped when a tone already lies within a quarter tone of the
                    // requested multiple of this tone's frequency. The requests are cleared once
                    // they have been handled.
                    foreach (int requestedHarmonicNumber in pTone.OvertoneSplitRequests)
                    {
                        bool toneExists = checkIfPersistentToneExistsAtFrequency(pTone.Frequency * requestedHarmonicNumber);
                        if (toneExists)
                        {
                            continue;
                        }

                        PersistentTone newTone = pTone.splitOffOvertone(bestHistoryIndex, requestedHarmonicNumber, true);
                        if (newTone != null)
                        {
                            history.Last.tones.Add(newTone);
                            currentlyValidTones.Add(newTone);
                        }
                    }

                    pTone.OvertoneSplitRequests = null;
                }
                else if (alternativeHarmonicDict.Count > 0)
                {
                    if (pTone.IntensityCalculationBaseTone != null)
                    {
                        i++;
                        continue;
                    }

                    int currentIndex = 1;
                    int highestHarmonicOrder = pTone.persistentHarmonics[pTone.persistentHarmonics.Count - 1].Order;
                    int bestHarmonicNumber = 1;
                    float bestRise = 0.0f;
                    float bestFrequency = 0.0f;
                    float bestQuality = 0.0f;

                    // currentIndex is raised before use, so comb orders 2 up to min(6, highest
                    // order) are scored. For example, a highest order of 4 scores orders 2, 3 and
                    // 4. Scanning stops at a missing harmonic or one above the instrument's
                    // highest tone frequency.
                    while (currentIndex < Math.Min(6, highestHarmonicOrder))
                    {
                        currentIndex++;

                        Harmonic basisCombHarmonic = pEntry.Tone.getHarmonic(currentIndex);
                        if (basisCombHarmonic == null)
                        {
                            break;
                        }

                        float basisFrequency = basisCombHarmonic.Peak.Frequency;

                        if (basisFrequency > instrumentAudioCharacteristics.HighestToneFrequency)
                        {
                            break;
                        }

                        float combRiseSum = 0;
                        float combEnergySum = 0;
                        foreach (KeyValuePair<int, HarmonicParametersEntry> pair in pTone.HarmonicParameters)
                        {
                            if (pair.Key % currentIndex == 0)
                            {
                                combEnergySum += pair.Value.harmonic.Peak.Energy;
                                combRiseSum += pair.Value.intensityRise;
                            }
                        }

                        // Rise per energy of the order's comb, weighted by k^0.1. The weight
                        // gently favours higher orders, about 1.07 for order 2 and 1.20 for order
                        // 6.
                        float newIntensityRiseRatio = combRiseSum / combEnergySum * (float)Math.Pow(currentIndex, 0.1f);

                        if (bestQuality < newIntensityRiseRatio)
                        {
                            bestQuality = newIntensityRiseRatio;
                            bestRise = combRiseSum / combEnergySum;
                            bestHarmonicNumber = currentIndex;
                            bestFrequency = basisFrequency;
                        }
                    }


                    if (bestHarmonicNumber <= 1)
                    {
                        i++;
                        continue;
                    }

                    if (bestRise <= parameters.NoteOnFinder_OvertoneIntensityRiseThreshold.Value)
                    {
                        i++; // skip all other checks
                        continue;
                    }

                    bool toneExists = checkIfPersistentToneExistsAtFrequency(bestFrequency);
                    if (toneExists)
                    {
                        i++; // skip all other checks
                        continue;
                    }

                    // Every step in which the same order wins adds one to its count. Counts from
                    // different tones share this dictionary.
                    if (!overtoneNoteOnOrdersDict.ContainsKey(bestHarmonicNumber))
                    {
                        overtoneNoteOnOrdersDict.Add(bestHarmonicNumber, 1);
                    }
                    else
                    {
                        overtoneNoteOnOrdersDict[bestHarmonicNumber] = overtoneNoteOnOrdersDict[bestHarmonicNumber] + 1;
                    }
                }
                else
                {
                    // No harmonic is rising any more, so the most often counted order is split
                    // off. Because the comparison is strict, the first order reaching the top
                    // count in enumeration order is kept.
                    if (overtoneNoteOnOrdersDict.Count > 0)
                    {
                        /// find the most frequently detected order
                        int bestOrder = 0;
                        int bestOrderCount = 0;
                        foreach (KeyValuePair<int, int> pair in overtoneNoteOnOrdersDict)
                        {
                            if (pair.Value > bestOrderCount)
                            {
                                bestOrderCount = pair.Value;
                                bestOrder = pair.Key;
                            }
                        }

                        // Goes back as many entries as the order was counted. For example, a
                        // newest index of 40 with a count of 5 splits at index 35.
                        int historyIndex = bestHistoryIndex - bestOrderCount;

                        if (historyIndex >= 0 && historyIndex < pTone.history.Count)
                        {
                            PersistentTone newTone = pTone.splitOffOvertone(historyIndex, bestOrder, false);
                            if (newTone != null)
                            {
                                history.Last.tones.Add(newTone);
                                currentlyValidTones.Add(newTone);
                            }
                        }

                        // The counts are cleared even when the index is out of range or no tone is
                        // produced.
                        overtoneNoteOnOrdersDict.Clear();
                    }
                }

                i++;
            }
        }
        
        /// <summary>
        /// Returns true if any working tone's newest frequency lies strictly between
        /// quartertoneDownRatio and quartertoneUpRatio times the given frequency.
        /// </summary>
        private bool checkIfPersistentToneExistsAtFrequency(float bestFrequency)
        {
            bool toneExists = false;
            foreach (PersistentTone otpTone in currentlyValidTones)
            {
                if (bestFrequency < (Parameters.quartertoneUpRatio * otpTone.Newest.Tone.Frequency)
                     && bestFrequency > (Parameters.quartertoneDownRatio * otpTone.Newest.Tone.Frequency))
                {
                    toneExists = true;
                    break;
                }
            }
            return toneExists;
        }

        /// <summary>
        /// Opens this step's list in each eating debug buffer before eating starts, so
        /// findEatenAndEatingTones can append to the last list. Each step gets one list, even when
        /// nothing is eaten.
        /// </summary>
        private void checkForTonesToBeEaten(AudioTimestamp timestamp)
        {
            lock (debug_eatenTones)
            {
                debug_eatenTones.Add(new List<PersistentTone>());
            }

            lock (debug_eatingTones)
            {
                debug_eatingTones.Add(new List<PersistentTone>());
            }

            lock (debug_bornByEatingTones)
            {
                debug_bornByEatingTones.Add(new List<PersistentTone>());
            }

            findEatenAndEatingTones(timestamp);
        }

        /// <summary>
        /// Groups higher tones under the lower tone they sit on as overtones, filters each group,
        /// then merges the surviving tones into their eater. The merged tones are removed from the
        /// working set and the history.
        /// </summary>
        private void findEatenAndEatingTones(AudioTimestamp timestamp)
        {
            /// find all tones to be eaten
            Dictionary<PersistentTone, EatingObject> tonesToEat = new Dictionary<PersistentTone, EatingObject>();
            List<PersistentTone> listOfEaters = new List<PersistentTone>();
            findTonesToEat(listOfEaters, tonesToEat);

            /// eat
            for (int i = (listOfEaters.Count - 1); i >= 0; i--)
            {
                PersistentTone eater = listOfEaters[i];

                /// some tone can be eaten by 2 eaters
                if (!currentlyValidTones.Contains(eater))
                {
                    continue;
                }

                List<PersistentTone> tonesToEatList = tonesToEat[eater].Tones;
                // This filters the list in place. The eater is skipped when no tone passes.
                if (!checkDriftingAndCombQualityCriteria(eater, tonesToEatList))
                {
                    continue;
                }

                foreach (PersistentTone t in tonesToEatList)
                {
                    currentlyValidTones.Remove(t);
                    history.removeToneFromHistory(t);
                }
                // The eater absorbs the surviving tones and is re-added to the history with its
                // merged data. It is recorded as both eating and born by eating.
                eater.merge(tonesToEatList);
                history.addToneToHistory(eater);

                printEatingMessage(eater, tonesToEatList, eater, timestamp);

                lock (debug_eatenTones)
                {
                    debug_eatenTones[debug_eatenTones.Count - 1].AddRange(tonesToEatList);
                }

                lock (debug_eatingTones)
                {
                    debug_eatingTones[debug_eatingTones.Count - 1].Add(eater);
                }

                lock (debug_bornByEatingTones)
                {
                    debug_bornByEatingTones[debug_bornByEatingTones.Count - 1].Add(eater);
                }
            }
        }

        /// <summary>
        /// For each tone, highest frequency first, finds the nearest lower tone whose harmonic at
        /// the rounded frequency ratio lies on the same peak as the higher tone's first harmonic.
        /// It then records the higher tone as food for that lower tone.
        /// </summary>
        private void findTonesToEat(List<PersistentTone> listOfEaters, Dictionary<PersistentTone, EatingObject> tonesToEatDict)
        {
            currentlyValidTones.Sort(frequencySorter);

            for (int i = currentlyValidTones.Count - 1; i >= 0; i--)
            {
                //Comb must not participate in tothe eating process
                if (currentlyValidTones[i].IntensityCalculationBaseTone != null)
                {
                    continue;
                }

                Tone hTone = currentlyValidTones[i].Newest.Tone;

                // Both sides need a Parent, because the dictionary is keyed by the parent
                // persistent tones.
                if (hTone.Parent == null)
                {
                    continue;
                }

                for (int j = i - 1; j >= 0; j--)
                {
                    Tone hParentTone = currentlyValidTones[j].Newest.Tone;
                    if (hParentTone.Parent == null)
                    {
                        continue;
                    }

                    // For example, 660 Hz over 220 Hz rounds to 3, so the lower tone's third
                    // harmonic is compared with the higher tone's first harmonic.
                    int harmonicNumber = (int)Math.Round(hTone.Frequency / hParentTone.Frequency);

                    Harmonic hToneHarmonic = hParentTone.getHarmonic(harmonicNumber);

                    /// ensure that the first harmonic of the lower tone has the same peak
                    if ((hToneHarmonic != null) && (hToneHarmonic.Peak == hTone.Harmonics[0].Peak))
                    {
                        EatingObject curEatingObj;

                        // The first match for a lower tone creates its EatingObject and lists it
                        // as an eater. The break keeps each higher tone in at most one group.
                        if (!tonesToEatDict.TryGetValue(hParentTone.Parent, out curEatingObj))
                        {
                            curEatingObj = new EatingObject(EatingObject.EatingCriteria.UNSPECIFIED);
                            tonesToEatDict.Add(hParentTone.Parent, curEatingObj);
                            listOfEaters.Add(hParentTone.Parent);
                        }

                        tonesToEatDict[hParentTone.Parent].Tones.Add(hTone.Parent);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if any listed tone started earlier than pTone.
        /// </summary>
        private bool checkIfOlderHarmonicIsPresent(PersistentTone pTone, List<PersistentTone> pEatenList)
        {
            foreach(PersistentTone olderTone in pEatenList)
            {
                if (pTone.Oldest.Timestamp.isNewerThan(olderTone.Oldest.Timestamp))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes tones from the list that fail the timing, quality, duration or overlap rules. It
        /// returns true if at least one tone is left to eat.
        /// </summary>
        private bool checkDriftingAndCombQualityCriteria(PersistentTone eater, List<PersistentTone> tonesToEat)
        {
 
            // Iterates over a copy because failing tones are removed from the list being checked.
            PersistentTone[] tonesToEatCopy = tonesToEat.ToArray();

            foreach(PersistentTone toneToEat in tonesToEatCopy)
            {
                /// 1) tones to eat must not be too old
                double startTimeDifferenceMs = eater.StartTimeMs - toneToEat.StartTimeMs; // positive => older than eater | negative => younger than eater

                // A tone that started more than the allowed time before its eater is kept. For
                // example, an eater starting at 1000 and a tone at 700 differ by 300, which
                // exceeds a 200 ms limit.
                if (startTimeDifferenceMs > parameters.Eating_MaxToneToEatBeforeEaterLifetimeMs.Value)
                {
                    tonesToEat.Remove(toneToEat);
                    continue;
                }

                /// 3) eater must have higher harmonic quality than tones to eat
                if (toneToEat.MaxShortTimeAverageQuality > eater.MaxShortTimeAverageQuality * parameters.Eating_MinRelToneQualityToNotEat.Value)
                {
                    tonesToEat.Remove(toneToEat);
                    continue;
                }

                /// 4) tones to eat must have a minimum lifetime
                bool cond4 = toneToEat.AlternativeDurationMs > parameters.Eating_ToneToEatMinDurationMs.Value;

                /// 5) check for tones that have nearly the same start time
                if (Math.Abs(startTimeDifferenceMs) < parameters.Eating_ConcurrentStartIntervalForEating.Value)
                {
                    // Tones starting at nearly the same time as the eater pass at once and skip
                    // the remaining checks.
                    continue;
                }

                // The eater must last at least 70% as long as the tone it eats.
                if (eater.AlternativeDurationMs < (toneToEat.AlternativeDurationMs * 0.7))
                {
                    tonesToEat.Remove(toneToEat);
                    continue;
                }


                /// 6) check minimum union length of both tones
                int harmonicIndex = (int)Math.Round(toneToEat.Frequency / eater.Frequency);

                AudioTimestamp orderBreakTimestamp = toneToEat.Newest.Timestamp;
                int nullCounter = 0; //number of consecutive timestamps during which toneToEat isnt overtone of eater anymore

                // Walks the tone's entries from newest to oldest, tracking the oldest entry in the
                // current run where its first harmonic is the eater's harmonic at the same order.
                // Five consecutive misses end the walk. Steps where the eater has no entry or no
                // such harmonic are skipped without counting as misses.
                for (int hIndex = (toneToEat.history.Count - 1); hIndex >= 0; hIndex--)
                {
                    SpectralPeak tSP = toneToEat.history[hIndex].Tone.Harmonics[0].Peak;
                    bool toneToEatOvertoneAsExpected = false;

                    if (tSP != null)
                    {
                        PersistentToneEntry pEntry = eater.getEntry(toneToEat.history[hIndex].Timestamp);
                        if (pEntry == null)
                        {
                            continue;
                        }

                        Harmonic eaterHarmonic = pEntry.Tone.getHarmonic(harmonicIndex);
                        if (eaterHarmonic == null)
                        {
                            continue;
                        }

                        if (tSP.Equals(eaterHarmonic.Peak))
                        {
                            toneToEatOvertoneAsExpected = true;
                            nullCounter = 0;
                            orderBreakTimestamp = toneToEat.history[hIndex].Timestamp;
                        }
                    }

                    if (!toneToEatOvertoneAsExpected)
                    {
                        nullCounter++;
                    }

                    if (nullCounter > 4)
                    {
                        break;
                    }
                }

                // The matching run must cover enough of the tone's duration. For example, a newest
                // endMs of 2000, a break start of 1400 and a duration of 800 give 0.75, which
                // passes a threshold of 0.5.
                bool cond7 = ((toneToEat.Newest.Timestamp.endMs - orderBreakTimestamp.startMs) / toneToEat.DurationMs) > parameters.Eating_MinRelativeUnionLength.Value;

                if (!cond7)
                {
                    tonesToEat.Remove(toneToEat);
                    continue;
                }

                /// last checks have been passed

            }

            if (tonesToEat.Count > 0)
            {
                return true;
            }
            return false;
        }


        private void printEatingMessage(PersistentTone eater, List<PersistentTone> gettingEaten, PersistentTone newTone, AudioTimestamp timestamp)
        {
        }

        /// <summary>
        /// Gathers the distinct tones of the newest n per-step lists, newest list first, while
        /// holding the lock that the writers use.
        /// </summary>
        private List<PersistentTone> getLastNPersistentTonesFromList(int n, ref RingBuffer<List<PersistentTone>> persistentTones)
        {
            if (persistentTones.Count == 0)
            {
                return new List<PersistentTone>();
            }

            List<PersistentTone> toneList = new List<PersistentTone>();
            lock (persistentTones)
            {
                for (int i = 0; i < n; i++)
                {
                    if ((persistentTones.Count - 1 - i) < 0)
                    {
                        break;
                    }

                    PersistentTone[] tones = persistentTones[persistentTones.Count - 1 - i].ToArray();
                    foreach (PersistentTone pTone in tones)
                    {
                        if (!toneList.Contains(pTone))
                        {
                            toneList.Add(pTone);
                        }
                    }
                }
            }


            return toneList;
        }

        public List<PersistentTone> debug_getWeakTonesFromLastNEntries(int n)
        {
            return getLastNPersistentTonesFromList(n, ref debug_weakTones);
        }

        public List<PersistentTone> debug_getEatenTonesFromLastNEntries(int n)
        {
            return getLastNPersistentTonesFromList(n, ref debug_eatenTones);
        }

        public List<PersistentTone> debug_getEatingTonesFromLastNEntries(int n)
        {
            return getLastNPersistentTonesFromList(n, ref debug_eatingTones);
        }

        public List<PersistentTone> debug_getBornByEatingTonesFromLastNEntries(int n)
        {
            return getLastNPersistentTonesFromList(n, ref debug_bornByEatingTones);
        }

        public List<PersistentTone> debug_getSplitTonesFromLastNEntries(int n)
        {
            return getLastNPersistentTonesFromList(n, ref debug_splitTones);
        }

        public List<PersistentTone> debug_getSplitFromTonesFromLastNEntries(int n)
        {
            return getLastNPersistentTonesFromList(n, ref debug_splitFromTones);
        }


        /// <summary>
        /// Onset data for one harmonic order of one tone. It holds the first detection's timestamp
        /// and history index, the merit summed over steps, and one first-harmonic flag per recorded
        /// step.
        /// </summary>
        private class OvertoneOnsetParameters
        {
            public AudioTimestamp startTimestamp;
            public int startHistoryIndex;
            public float merit = 0.0f;
            public List<bool> firstHarmonicOnsets = new List<bool>();
        }

        /// <summary>
        /// Maps each harmonic order to its onset data for one tone.
        /// </summary>
        private class PersistentToneOnsetParameters
        {
            public Dictionary<int, OvertoneOnsetParameters> OvertonesOnsetDict = new Dictionary<int, OvertoneOnsetParameters>();
        }

        /// <summary>
        /// Sorts onset orders by descending merit, with equal merits comparing as zero. List.Sort
        /// is unstable, so the order among tied orders is unspecified.
        /// </summary>
        class OrderCountComparer : IComparer<KeyValuePair<int, OvertoneOnsetParameters>>
        {
            public int Compare(KeyValuePair<int, OvertoneOnsetParameters> x, KeyValuePair<int, OvertoneOnsetParameters> y)
            {
                if (x.Value.merit < y.Value.merit)
                {
                    return 1;
                }
                else if (x.Value.merit > y.Value.merit)
                {
                    return -1;
                }

                return 0;              
            }
        }
        #endregion
    }
}
