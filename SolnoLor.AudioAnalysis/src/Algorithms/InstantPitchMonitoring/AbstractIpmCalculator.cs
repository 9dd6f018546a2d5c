/*
 * Provides the shared state and bookkeeping for instant pitch monitoring over a list of timestep
 * storages, limited to a window starting at startTime and optionally ending before endTime.
 * Subclasses implement calculate, which is fed one pipeline frame at a time, and EndReached, which
 * finishes evaluation. Both locate their place in the list through
 * GetCurrentPositionInExpectedTones, which binary-searches with IpmTonesTimestepStorageComparer,
 * so the list must stay ordered under that comparer. SetFeedbackValues can be called at any point
 * to summarize the tones validated so far into a result entry.
 */
using System;
using System.Collections.Generic;
using SolnoLor.Common.Collections;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using SolnoLor.Common.PracticeSessions;

namespace SolnoLor.AudioAnalysis.Algorithms.InstantPitchMonitoring;

public abstract class AbstractIpmCalculator
{
    /// <summary>
    /// Must stay sorted under IpmTonesTimestepStorageComparer, because
    /// GetCurrentPositionInExpectedTones binary-searches it.
    /// </summary>
    protected List<IpmTonesTimestepStorage> expectedTones;

    protected Fraction startTime;

    protected Fraction endTime;

    /// <summary>
    /// Delegate that subclasses invoke with each batch of newly validated tones; null means nobody
    /// is notified.
    /// </summary>
    public IpmCalculationIterationFinished IpmCalculationIterationFinished
    {
        get;
        set;
    }

    public abstract void calculate(global::SolnoLor.AudioAnalysis.DataObjects.ToneFindingPipelineData data, PlaybackSettings playbackSettings);

    public abstract void EndReached();

    public double SummedSignalEnergy
    {
        get;
        protected set;
    }

    public double SummedBgEnergy
    {
        get;
        protected set;
    }

    protected readonly Fraction extendToneLengthBy = null;

    /// <summary>
    /// endTime may be null, which leaves the evaluation window open-ended after startTime.
    /// </summary>
    public AbstractIpmCalculator(List<IpmTonesTimestepStorage> expectedTones, Fraction extendToneLengthBy, Fraction startTime, Fraction endTime = null)
    {
        this.expectedTones = expectedTones;
        this.extendToneLengthBy = extendToneLengthBy;
        this.startTime = startTime;
        this.endTime = endTime;
    }

    public Fraction ExtendToneLengthBy => extendToneLengthBy;

    public List<IpmTonesTimestepStorage> AudibleTones => expectedTones;

    /// <summary>
    /// Tallies note counts and mean pitch and timing accuracy for all pitch-monitored tones inside
    /// the time window and writes them into the given entry.
    /// </summary>
    public void SetFeedbackValues(ref PsIpmResult entry)
    {
        int overallNotes = 0;
        int notesPlayed = 0;
        int notesHit = 0;
        float summedPitchScores = 0f;
        float summedTimingScores = 0f;
        // A tone can belong to more than one storage, so this list ensures each one is counted
        // once.
        List<IpmTone> ipmTones = new List<IpmTone>();
        foreach (IpmTonesTimestepStorage expectedTone in expectedTones)
        {
            if (expectedTone.IpmTones == null)
            {
                continue;
            }
            try
            {
                // The window test uses only the first tone of the storage; an empty IpmTones list
                // throws here, and the error is logged while the storage is still tallied.
                Fraction stepStartTimestep = expectedTone.IpmTones[0].BasicExpectedTone.Note.getAbsoluteTimestamp();
                if (stepStartTimestep < startTime)
                {
                    continue;
                }
                if (endTime != null && stepStartTimestep >= endTime)
                {
                    continue;
                }
            }
            catch (Exception e)
            {
                System.Reflection.MethodBase method = System.Reflection.MethodInfo.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.ERROR, method.DeclaringType.Name + ": " + method.Name, e);
            }
            foreach (IpmTone expectedTone2 in expectedTone.IpmTones)
            {
                // A tone counts only when both its staff and that staff's instrument have pitch
                // monitoring switched on.
                if (!expectedTone2.ParentNote.ParentStaff.PitchMonitor || !expectedTone2.ParentNote.ParentStaff.ParentInstrument.PitchMonitor)
                {
                    continue;
                }
                if (!ipmTones.Contains(expectedTone2))
                {
                    ipmTones.Add(expectedTone2);
                    overallNotes++;
                    if (expectedTone2.HasBeenAlreadyBeenValidated)
                    {
                        notesPlayed++;
                        // Validated tones with an overall score of zero count as played but not
                        // hit, so they add nothing to the accuracy sums.
                        if (expectedTone2.getOverallIpmScore() > 0f)
                        {
                            notesHit++;
                            summedPitchScores += expectedTone2.PitchScore;
                            summedTimingScores += expectedTone2.TimingScore;
                        }
                    }
                }
            }
        }
        entry.OverallNotes = overallNotes;
        entry.NotesHit = (uint)notesHit;
        entry.NotesPlayed = (uint)notesPlayed;
        // Accuracies are averaged over hit notes only, for example pitch scores 0.8 and 0.6 give
        // 0.7; with no hits both are set to 0 to avoid dividing by zero.
        if (notesHit > 0)
        {
            entry.PitchAccuracy = summedPitchScores / (float)notesHit;
            entry.TimingAccuracy = summedTimingScores / (float)notesHit;
        }
        else
        {
            entry.PitchAccuracy = 0f;
            entry.TimingAccuracy = 0f;
        }
    }

    /// <summary>
    /// True once pos is past the last index of expectedTones.
    /// </summary>
    protected bool IsEndReached(int pos)
    {
        return pos >= expectedTones.Count;
    }

    /// <summary>
    /// Returns the index of the matching storage, or the index where a storage for currentTimestamp
    /// would be inserted, so the result ranges from 0 to Count; an empty list gives 0.
    /// </summary>
    public int GetCurrentPositionInExpectedTones(Fraction currentTimestamp, out bool exceededLastPosition)
    {
        // Probe entry with no tones, built only to be compared against the list entries.
        IpmTonesTimestepStorage toneSearchTimestep = new IpmTonesTimestepStorage(currentTimestamp, null, extendToneLengthBy);
        int position = expectedTones.BinarySearch(toneSearchTimestep, new IpmTonesTimestepStorageComparer());
        if (position < 0)
        {
            // A negative BinarySearch result is the bitwise complement of the insertion point.
            position = ~position;
        }
        if (expectedTones.Count > 0)
        {
            // Set once the current time has reached the entry timestamp of the last storage.
            exceededLastPosition = expectedTones[expectedTones.Count - 1].EntryTimestamp <= currentTimestamp;
        }
        else
        {
            exceededLastPosition = false;
        }
        return position;
    }
}
