/*
 * Builds a time-sorted list of storages before any audio arrives, recording which score tones
 * should be audible when; later it turns the validated tones into the totals of a practice session
 * entry. The sheet is walked once with a music part iterator. Each pitched note that has no tie,
 * or starts a tie chain, becomes one quality tone. That tone is filed under a storage keyed by its
 * end plus the extension, then copied back into every earlier storage its extended start reaches.
 * Subclasses find the current storage by sheet timestamp with a binary search, so lookup and
 * insertion both rely on the list staying in the comparer's order.
 */
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.Collections;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using SolnoLor.Common.PracticeSessions;
using SolnoLor.MusicalScore.MusicParts;
using SolnoLor.MusicalScore.VoiceData;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SolnoLor.AudioAnalysis.Algorithms.QualityFeedback
{
    /// <summary>
    /// Subclasses supply the per-frame evaluation and the end handling; the shared state is the
    /// storage list and the extension applied to both ends of each tone.
    /// </summary>
    public abstract class AbstractQualityFeedbackCalculator
    {

        /// <summary>
        /// Kept sorted ascending by EntryTimestamp, with at most one storage per timestamp, because
        /// every insertion goes through a binary search index or a strict gap between neighbours.
        /// </summary>
        protected List<QualityFeedbackTonesTimestepStorage> expectedTones = new List<QualityFeedbackTonesTimestepStorage>();
        /// <summary>
        /// Added after each tone's end and subtracted from its start, widening the window in which
        /// the tone is expected; the tone helpers treat null as no widening.
        /// </summary>
        protected readonly Fraction extendToneLengthBy;
        protected MusicPartManager musicPartManager;
        protected Fraction startPosition;


        public AbstractQualityFeedbackCalculator(MusicPartManager musicPartManager,
            Fraction startPosition,
            Fraction extendToneLengthBy)
        {
            this.musicPartManager = musicPartManager;
            this.startPosition = startPosition;
            this.extendToneLengthBy = extendToneLengthBy;
        }

        /// <summary>
        /// Subclasses invoke this with each batch of newly validated tones and the timestamp the
        /// batch was validated at.
        /// </summary>
        public QualityFeedbackCalculationIterationFinished QualityFeedbackCalculationIterationFinished { get; set; }
        /// <summary>
        /// Running sums that subclasses add to on every evaluated frame.
        /// </summary>
        public double SummedSignalEnergy { get; protected set; }
        public double SummedBgEnergy { get; protected set; }
        public Fraction ExtendToneLengthBy { get { return extendToneLengthBy; } }
        /// <summary>
        /// Returns the storage list itself, not a copy, so callers can change the calculator's
        /// state through it.
        /// </summary>
        public List<QualityFeedbackTonesTimestepStorage> AudibleTones { get { return expectedTones; } }


        /// <summary>
        /// Sets all necessary feedback values to the practice session entry.
        /// </summary>
        /// <param name="entry"></param>
        public void SetFeedbackValues(ref PsIpmResult entry)
        {
            // Each monitored tone is counted once in one of three groups: all tones; played tones,
            // which have already been validated; and hit tones, which are validated with an
            // overall score above zero. Pitch and timing accuracy are means over hit tones only.
            // Example: hits with pitch scores 0.9, 0.6 and 0.3 give a PitchAccuracy of 0.6.
            int num_all_tones = 0;
            int num_played_tones = 0;
            int num_hit_tones = 0;

            float sum_pitch_score = 0;
            float sum_timing_score = 0;

            // After back-propagation the same tone object sits in several storages, so this list
            // keeps it from being counted more than once.
            List<QualityFeedbackTone> resultTones = new List<QualityFeedbackTone>();
            foreach (QualityFeedbackTonesTimestepStorage step in expectedTones)
            {
                if (step.QualityFeedbackTones == null)
                {
                    continue;
                }

                try
                {
                    // Only the first tone's note decides whether the whole storage lies in the
                    // selection. Storages that start before SelectionStart, or at or after a set
                    // SelectionEnd, are skipped.
                    Fraction storageStartTs = step.QualityFeedbackTones[0].BasicExpectedTone.Note.getAbsoluteTimestamp();
                    if (storageStartTs < musicPartManager.MusicSheet.SelectionStart)
                    {
                        continue;
                    }
                    if (musicPartManager.MusicSheet.SelectionEnd != null && storageStartTs >= musicPartManager.MusicSheet.SelectionEnd)
                    {
                        continue;
                    }
                }
                catch (Exception e)
                {
                    // An exception here, for example from an empty tone list, is only logged. The
                    // storage is then processed as if it were inside the selection.
                    MethodBase mb = System.Reflection.MethodInfo.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.EXCEPTION, mb.DeclaringType.Name + ": " + mb.Name, e);
                }

                foreach (QualityFeedbackTone tone in step.QualityFeedbackTones)
                {
                    // A tone is skipped when either its staff or that staff's instrument has pitch
                    // monitoring turned off; it then counts toward none of the totals.
                    if (!tone.ParentNote.ParentStaff.PitchMonitor || !tone.ParentNote.ParentStaff.ParentInstrument.PitchMonitor)
                    {
                        continue;
                    }

                    if (resultTones.Contains(tone))
                    {
                        continue;
                    }

                    resultTones.Add(tone);
                    num_all_tones++;

                    if (tone.HasBeenAlreadyBeenValidated)
                    {
                        num_played_tones++;

                        // A validated tone with an overall score of zero or less counts as played
                        // but not hit, and its scores stay out of the averages.
                        if (tone.getOverallQualityFeedbackScore() <= 0)
                        {
                            continue;
                        }

                        num_hit_tones++;

                        sum_pitch_score += tone.PitchScore;
                        sum_timing_score += tone.TimingScore;
                    }
                }
            }

            entry.OverallNotes = num_all_tones;
            entry.NotesHit = (uint)num_hit_tones;
            entry.NotesPlayed = (uint)num_played_tones;
            // With no hit tones both accuracies are set to 0 instead of dividing by zero.
            if (num_hit_tones > 0)
            {
                entry.PitchAccuracy = sum_pitch_score / num_hit_tones;
                entry.TimingAccuracy = sum_timing_score / num_hit_tones;
            }
            else
            {
                entry.PitchAccuracy = 0;
                entry.TimingAccuracy = 0;
            }
        }

        protected bool IsEndReached(int pos)
        {
            // True once a position has moved past the last storage. This matches the index
            // GetCurrentPositionInExpectedTones returns when the timestamp is after every entry.
            return pos >= expectedTones.Count;
        }

        public int GetCurrentPositionInExpectedTones(Fraction currentTimestamp, out bool exceededLastPosition)
        {
            // A probe storage with no tones carries only the timestamp to compare. Example: with
            // entries at 1/4, 1/2 and 1, timestamp 3/8 is not found and ~idx gives 1, the first
            // later entry. Timestamp 1/2 returns 1 directly, and timestamp 2 gives 3, which equals
            // Count.
            int idx = expectedTones.BinarySearch(new QualityFeedbackTonesTimestepStorage(currentTimestamp, null, extendToneLengthBy),
                new QualityFeedbackTonesTimestepStorageComparer());
            if (idx < 0)
            {
                idx = ~idx;
            }

            // True when the list is empty or the last entry is not later than the timestamp. An
            // exact hit on the last entry therefore already counts as exceeded while its index is
            // still valid.
            exceededLastPosition = expectedTones.Count == 0 || expectedTones[expectedTones.Count - 1].EntryTimestamp <= currentTimestamp;

            return idx;
        }

        public abstract void CalculateQualityFeedback(ToneFindingPipelineData data, PlaybackSettings playbackSettings);

        public abstract void EndReached();

        /// <summary>
        /// Create the core structure that is filled with quality tones.
        /// </summary>
        protected void createQualityFeedbackTones2()
        {
            // The iterator starts from the Fraction built from (0, 1, 0, true), not from
            // startPosition.
            MusicPartManagerIterator iter = musicPartManager.getIterator(new Fraction(0, 1, 0, true), false);

            //iterate over the whole sheet and create all necessary quality tones
            List<VoiceEntry> curEntries;
            List<QualityFeedbackTone> curQTones;
            do
            {
                // A position adds nothing when it has no pitch-monitored voice entries or yields
                // no pitched start notes. The do-while evaluates the first position before
                // checking EndReached, and continue jumps straight to that check.
                curEntries = iter.currentPitchMonitoringVoiceEntries();
                if (curEntries.Count == 0)
                {
                    iter.moveToNext();
                    continue;
                }

                curQTones = createQualityFeedbackTonesForVoiceEntries(curEntries, iter.CurrentEnrolledTimestamp);
                if (curQTones.Count == 0)
                {
                    iter.moveToNext();
                    continue;
                }

                addTonesAndCreateEntriesIfNecessary(curQTones);
                iter.moveToNext();

            } while (!iter.EndReached);

            //in the previous loop we just set the events to the FFT intervals when the audible. 
            //Now we set it also to the previous ones, to ensure the quality tones are registered
            //when they actually arrive. Furthermore if an event is registered it means that it was
            //audible at its timestamp (in practice it occurs a little earlier/later).
            for (int i = expectedTones.Count - 1; i >= 0; i--)
            {
                if (expectedTones[i].QualityFeedbackTones == null)
                {
                    continue;
                }

                foreach (QualityFeedbackTone curTone in expectedTones[i].QualityFeedbackTones)
                {
                    // When i later reaches a storage that received tones from a later one, those
                    // tones are walked again, but AddQTone skips any tone already present.
                    Fraction calcStart = curTone.GetExtendedStart(extendToneLengthBy);

                    // Each tone goes into every earlier storage whose timestamp is at or after its
                    // extended start; because timestamps ascend, the walk stops at the first
                    // earlier one. Example: a tone with extended start 1/4, filed at 1, also lands
                    // in 1/2 and 1/4 but not in 1/8.
                    for (int j = i - 1; j >= 0; j--)
                    {
                        if (calcStart <= expectedTones[j].EntryTimestamp)
                        {
                            expectedTones[j].AddQTone(curTone);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
        }

        protected void addTonesAndCreateEntriesIfNecessary(List<QualityFeedbackTone> qualityTones)
        {
            // Each tone is filed under its extended end. Either a new storage is inserted at the
            // complement of the binary search result, which keeps the order, or the tone joins the
            // storage with exactly that timestamp. Example: with storages at 1/2 and 1, an
            // extended end of 3/4 inserts a new storage at index 1.
            foreach (QualityFeedbackTone curTone in qualityTones)
            {
                Fraction toneEnd = curTone.GetExtendedEnd(extendToneLengthBy);

                //create the step storage element
                QualityFeedbackTonesTimestepStorage qtss =
                    new QualityFeedbackTonesTimestepStorage(toneEnd, null, extendToneLengthBy);
                int idx = expectedTones.BinarySearch(qtss, new QualityFeedbackTonesTimestepStorageComparer());
                if (idx < 0)
                {
                    idx = ~idx;
                    qtss.QualityFeedbackTones = new List<QualityFeedbackTone>() { curTone };
                    if (idx == expectedTones.Count)
                    {
                        expectedTones.Add(qtss);
                    }
                    else
                    {
                        expectedTones.Insert(idx, qtss);
                    }
                }
                else
                {
                    // AddQTone ignores a tone that storage already holds.
                    expectedTones[idx].AddQTone(curTone);
                }
            }
        }

        /// <summary>
        /// Creates end-of-tone entries if necessary. This is when a tone ends without following note (e.g rest).
        /// </summary>
        /// <param name="openTones_t"></param>
        /// <param name="currentEnrolledTimestamp"></param>
        private void createToneEndingEntries(List<QualityFeedbackTone> openTones_t, Fraction currentEnrolledTimestamp)
        {
            // Walks the open tones backwards so that RemoveAt does not shift tones not yet
            // visited. Each tone that ended before the current timestamp leaves the open list. If
            // its End falls strictly between two neighbouring storages, a copy of the earlier
            // storage is inserted at End, minus the tones ending before it.
            for (int j = openTones_t.Count - 1; j >= 0; j--)
            {
                QualityFeedbackTone curTone = openTones_t[j];
                if (curTone.End >= currentEnrolledTimestamp)
                {
                    continue;
                }

                openTones_t.RemoveAt(j);

                // Only the first gap found from the end is filled. An End equal to an existing
                // timestamp, at or before the first entry, or at or after the last one, adds no
                // storage.
                for (int k = expectedTones.Count - 1; k >= 1; k--)
                {
                    if (expectedTones[k - 1].EntryTimestamp < curTone.End && curTone.End < expectedTones[k].EntryTimestamp)
                    {
                        QualityFeedbackTonesTimestepStorage qtsCopy = expectedTones[k - 1].GetCopy();
                        qtsCopy.EntryTimestamp = curTone.End;
                        // The copy shares tone objects with the original and only its list is new,
                        // so removing tones here leaves the earlier storage intact.
                        qtsCopy.QualityFeedbackTones.RemoveAll((QualityFeedbackTone tone) => tone.End < curTone.End);
                        expectedTones.Insert(k, qtsCopy);
                        break;
                    }
                }

            }
        }


        /// <summary>
        /// Makes one quality tone per pitched note, timed at the given enrolled timestamp. Rests
        /// (no Pitch) and notes that continue a tie are skipped, so a tie chain yields a single
        /// tone built from its start note. Null input yields null rather than an empty list.
        /// </summary>
        private List<QualityFeedbackTone> createQualityFeedbackTonesForVoiceEntries(List<VoiceEntry> currentVoiceEntries, Fraction currentTimestamp)
        {
            if (currentVoiceEntries == null)
            {
                return null;
            }

            List<QualityFeedbackTone> outputTones = new List<QualityFeedbackTone>();
            foreach (VoiceEntry ve in currentVoiceEntries)
            {
                foreach (Note n in ve.Notes)
                {
                    if (n.Pitch == null)
                    {
                        continue;
                    }

                    if (n.NoteTie != null && n != n.NoteTie.StartNote)
                    {
                        continue; // dont't create separate tones for tied notes        
                    }

                    outputTones.Add(new QualityFeedbackTone(new ScoreFollowing.ExpectedTones.BasicExpectedTone(n, currentTimestamp)));
                }
            }
            return outputTones;
        }

    }
}
