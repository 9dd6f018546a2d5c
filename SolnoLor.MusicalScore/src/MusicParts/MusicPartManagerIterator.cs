/*
 * Walks the score's timeline one position at a time and keeps position, repetition passes,
 * per-staff dynamics and tempo in step with it. The constructor sets every repetition's pass
 * counter to 1 and every staff's dynamic slot to null, then calls moveToNext until the start
 * timestamp is reached. Each moveToNext first hands listeners the entities of the position being
 * left, then recursiveMove reads the timeline and handles repetition instructions at measure start
 * and end. It then updates dynamics and tempo, collects the voice entries of the new position and
 * advances the timeline. Back and forward jumps reposition the shared timeline and report the new
 * timestamp through jumpToTimestampFired. The query methods filter the current voice entry list by
 * visibility, audibility, score following or pitch monitoring flags.
 */
using SolnoLor.AudioIO;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.MusicalScore.MusicParts;
using SolnoLor.MusicalScore.MusicSource;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Expressions;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using SolnoLor.MusicalScore.VoiceData.HelperObjects;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SolnoLor.MusicalScore.MusicParts
{
    /// <summary>
    /// Defines over its moveToNext a bunch of getCurrentXY() calls which get the next entries of the VerticalSourceStaffEntryContainer or aggregated lists 
    /// </summary>
    public class MusicPartManagerIterator
    {
        /// <summary>
        /// Backing field of CurrentMeasure. Assigning through the property also recomputes the
        /// measure start and end timestamps. It becomes null once the end of the timeline is
        /// reached.
        /// </summary>
        protected SolnoLor.MusicalScore.VoiceData.SourceMeasure _currentMeasure;
        /// <summary>
        /// Start of the current measure in source time. recursiveMove subtracts it from the
        /// timeline's timestamp to get the in-measure offset. For example, a measure starting at
        /// 3/1 with the timeline at 13/4 gives an offset of 1/4.
        /// </summary>
        protected Common.DataObjects.Fraction CurrentMeasureStartTimestamp;
        /// <summary>
        /// Start plus measure duration. For example, a start of 3/1 and a duration of 3/4 give
        /// 15/4.
        /// </summary>
        protected Common.DataObjects.Fraction CurrentMeasureEndTimestamp;
        private MusicPartManager manager;
        private int currentPartIndex = 0;
        /// <summary>
        /// Position in TimestampSortedDynamicExpressionsList. After
        /// activateCurrentDynamicOrTempoInstructions it points at the first entry later than the
        /// current source timestamp, or at the list's count.
        /// </summary>
        private int currentDynamicEntryIndex = 0;
        /// <summary>
        /// Index in TimestampSortedTempoExpressionsList of the tempo expression found to be active
        /// at the current timestamp.
        /// </summary>
        private int currentTempoEntryIndex = 0;
        /// <summary>
        /// Entities at the current position, replaced by the timeline's list on each step and
        /// cleared on jumps. Listeners receive it at the start of the next moveToNext, so they see
        /// the entities of the position being left.
        /// </summary>
        public List<ITimelineEntity> CurrentTimelineEntities { get; private set; } = new List<ITimelineEntity>();
        /// <summary>
        /// Dynamics that start at, or are in progress at, the current timestamp, each paired with
        /// its staff index. It is rebuilt on every step.
        /// </summary>
        private List<SolnoLor.MusicalScore.VoiceData.HelperObjects.DynamicsContainer> currentDynamicChangingExpressions = new List<SolnoLor.MusicalScore.VoiceData.HelperObjects.DynamicsContainer>();


        /// <summary>
        /// Whether the iterator's current position is in the front of the piece
        /// </summary>
        public bool FrontReached { get; private set; } = false;
        /// <summary>
        /// Supplies the timestamps and entities that drive iteration. A clone holds the same
        /// timeline object, so advancing one iterator also advances the timeline the other reads.
        /// </summary>
        protected MusicPartManagerIteratorTimeline timeline;
        MappingSourceMusicPart currentMappingPart;
        /// <summary>
        /// Pass number per repetition, starting at 1. doBackJump increments it. It is compared with
        /// UserNumberOfRepetitions to decide on a back jump and is passed to
        /// getForwardJumpTargetForIteration to choose a forward jump target. It is reset to 1 when
        /// a nested repetition is re-entered.
        /// </summary>
        private Dictionary<MusicalScore.MusicSource.Repetition, int> repetitionIterationCountDict = new Dictionary<MusicalScore.MusicSource.Repetition, int>();
        /// <summary>
        /// The last repetition whose instruction was met at the start of a measure. It is set for
        /// every instruction that has a parent repetition, so with several instructions the last
        /// one wins.
        /// </summary>
        public MusicalScore.MusicSource.Repetition CurrentRepetition { get; private set; } = null;
        /// <summary>
        /// Index into SourceMeasures. After the measure-end handling it names the measure to play
        /// next.
        /// </summary>
        public int CurrentMeasureIndex { get; private set; } = 0;
        /// <summary>
        /// Absolute position in the score as written. A back jump moves it backwards;
        /// CurrentUnrolledTimestamp keeps increasing.
        /// </summary>
        public Common.DataObjects.Fraction CurrentSourceTimestamp { get; private set; } = new Common.DataObjects.Fraction(0, 1, 0, true);
        public Common.DataObjects.Fraction CurrentRelativeInMeasureTimestamp { get; private set; } = new Common.DataObjects.Fraction(0, 1, 0, true);

        /// <summary>
        /// One slot per staff, indexed by staff number, holding the last dynamic reached on that
        /// staff. A slot stays null until its staff meets a dynamic.
        /// </summary>
        public List<SolnoLor.MusicalScore.VoiceData.Expressions.AbstractExpression> ActiveDynamicExpressions { get; } = new List<SolnoLor.MusicalScore.VoiceData.Expressions.AbstractExpression>();

        /// <summary>
        /// Set when the timeline runs out, when SelectionEnd is passed, or when a forward jump
        /// target is -2. Once it is set, moveToNext returns at once.
        /// </summary>
        private bool endReached = false;
        /// <summary>
        /// Total duration of every measure finished so far in playback order, repeated measures
        /// included. It is increased in place with add.
        /// </summary>
        private SolnoLor.Common.DataObjects.Fraction currentUnrolledMeasureTimestamp = new Common.DataObjects.Fraction(0, 1, 0, true);

        /// <summary>
        /// Responsible Repetition is the last Repetition that caused a repetition jump
        /// </summary>
        public MusicalScore.MusicSource.Repetition JumpResponsibleRepetition { get; private set; } = null;

        /// <summary>
        /// A null startTimestamp means the start of the piece. reactOnSelectionEnd decides whether
        /// the sheet's SelectionEnd stops iteration. With a null manager, everything keeps its
        /// defaults and no timeline is created.
        /// </summary>
        public MusicPartManagerIterator(MusicPartManager manager, Common.DataObjects.Fraction startTimestamp = null, bool reactOnSelectionEnd = true)
        {
            // Any exception during setup is logged rather than thrown, which can leave the
            // iterator only partly positioned.
            try
            {
                this.FrontReached = true;
                this.manager = manager;
                this.currentVoiceEntries = null;
                this.reactOnSelectionEnd = reactOnSelectionEnd;
                this.FrontReached = false;
                if (startTimestamp == null)
                {
                    startTimestamp = new Common.DataObjects.Fraction(0, 1, 0, true);
                }
                if (this.manager != null)
                {
                    // The user's start tempo applies until a tempo expression is reached.
                    this.CurrentBpm = this.manager.MusicSheet.UserStartTempoInBPM;
                    this.timeline = new MusicPartManagerIteratorTimeline(this.manager.MusicSheet);

                    foreach (var repetition in this.manager.MusicSheet.Repetitions)
                    {
                        // Every known repetition starts on pass 1, so the dictionary indexers used
                        // at measure end find a key. A repetition listed twice makes Add throw,
                        // and the catch below logs it.
                        this.repetitionIterationCountDict.Add(repetition, 1);
                    }

                    /**
                     * initialize the ActiveDynamicExpressions with null, so we can access 
                     * with the index at startup
                     */
                    for (int i = 0; i < this.manager.MusicSheet.getCompleteNumberOfStaves(); i++)
                    {
                        this.ActiveDynamicExpressions.Add(null);
                    }

                    // Iteration begins at the first measure. An empty measure list throws here,
                    // and the exception is logged.
                    this.CurrentMeasure = this.manager.MusicSheet.SourceMeasures[0];
                    //Seek iterator to startTimestamp
                    do
                    {
                        // Each seek step also runs the listeners. The loop stops at the first
                        // position at or after startTimestamp once a container's entries have been
                        // collected, or stops at the end. For example, with quarter-note positions
                        // and a start of 2/1, it stops at the position whose source timestamp is
                        // 2/1.
                        this.moveToNext(true);
                    } while ((this.currentVoiceEntries == null ||
                            this.CurrentSourceTimestamp < startTimestamp) &&
                            !this.endReached);

                    // Adds a container for every staff that already has an active dynamic, so a
                    // start in mid-piece reports the dynamics in force, not only those beginning
                    // exactly there.
                    for (int i = 0; i < this.ActiveDynamicExpressions.Count; i++)
                    {
                        if (this.ActiveDynamicExpressions[i] != null)
                        {
                            if (this.ActiveDynamicExpressions[i] is SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions.ContinuousDynamicExpression)
                            {
                                var dynamicContExpr = (SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions.ContinuousDynamicExpression)this.ActiveDynamicExpressions[i];
                                this.currentDynamicChangingExpressions.Add(new DynamicsContainer(dynamicContExpr, i));
                            }
                            else
                            {
                                // Any active expression that is not continuous is treated as
                                // instantaneous here.
                                var dynamicInstExpr = (SolnoLor.MusicalScore.VoiceData.Expressions.InstantaniousDynamicExpression)this.ActiveDynamicExpressions[i];
                                this.currentDynamicChangingExpressions.Add(new DynamicsContainer(dynamicInstExpr, i));
                            }
                        }
                    }

                    // Reporting the active tempo as the changing one makes the first moveToNext
                    // compute CurrentBpm from it.
                    this.CurrentTempoChangingExpression = this.ActiveTempoExpression;
                }
            }
            catch (Exception ex)
            {
                // The log entry names the declaring type and the method in which the exception was
                // caught.
                System.Reflection.MethodBase methodInfo = System.Reflection.MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.NORMAL, methodInfo.DeclaringType.Name + ": " + methodInfo.Name, ex);
            }
        }

        /// <summary>
        /// Attaches an audio sample to be played concurrently
        /// </summary>
        /// <param name="sample"></param>
        public void addAudioSample(SheetSyncedAudioSample sample)
        {
            // The sample joins the timeline, so it shows up in CurrentTimelineEntities at the
            // positions the timeline assigns it.
            this.timeline.addAudioSample(sample);
        }

        /// <summary>
        /// Removes an audio sample that was due to this iterator
        /// </summary>
        /// <param name="sample"></param>
        public void removeAudioSample(SheetSyncedAudioSample sample)
        {
            this.timeline.removeAudioSample(sample);
            // It is also dropped from the current entities so that listeners do not receive it on
            // the next step.
            this.CurrentTimelineEntities.Remove(sample);
        }

        /// <summary>
        /// Set only by the step that performed a jump. Every moveToNext clears both flags first.
        /// </summary>
        public bool BackJumpOccurred { get; private set; }
        public bool ForwardJumpOccurred { get; private set; }
        /// <summary>
        /// This property is needed for overriding iterators.
        /// </summary>
        public virtual bool EndReached
        {
            get { return this.endReached; }
        }

        public SolnoLor.MusicalScore.VoiceData.SourceMeasure CurrentMeasure
        {
            get
            {
                return this._currentMeasure;
            }

            private set
            {
                // Start and end are recomputed on every non-null assignment. Assigning null leaves
                // the previous measure's timestamps in place.
                this._currentMeasure = value;
                if (this._currentMeasure != null)
                {
                    this.CurrentMeasureStartTimestamp = Common.DataObjects.Fraction.createFromFraction(this._currentMeasure.AbsoluteTimestamp);
                    this.CurrentMeasureEndTimestamp = Common.DataObjects.Fraction.plus(this.CurrentMeasureStartTimestamp, this._currentMeasure.Duration);
                }
            }
        }
        public int CurrentRepetitionIteration
        {
            get
            {
                // Returns the pass number of CurrentRepetition, or 0 when none has been met.
                if (this.CurrentRepetition != null)
                {
                    return this.repetitionIterationCountDict[this.CurrentRepetition];
                }
                return 0;
            }
        }
        public int CurrentJumpResponsibleRepetitionIterationBeforeJump
        {
            get
            {
                if (this.JumpResponsibleRepetition != null)
                {
                    // doBackJump increments the counter before recording the responsible
                    // repetition, so subtracting 1 gives the pass that ended with the jump. For
                    // example, the first back jump moves the counter from 1 to 2, and this
                    // property returns 1.
                    return this.repetitionIterationCountDict[this.JumpResponsibleRepetition] - 1;
                }
                return 0;
            }
        }

        /// <summary>
        /// This property is needed for overriding iterators.
        /// </summary>
        public virtual List<VoiceEntry> CurrentVoiceEntries
        {
            get
            {
                return this.currentVoiceEntries;
            }
        }

        /// <summary>
        /// This property is needed for overriding iterators.
        /// </summary>
        public virtual SolnoLor.Common.DataObjects.Fraction CurrentUnrolledTimestamp
        {
            // Adds the finished measures' total to the offset in the current measure. For example,
            // after a 3/4 measure played twice through a repeat (6/4) and an offset of 1/4, this
            // gives 7/4 while the source timestamp may still be 1/4.
            get { return Common.DataObjects.Fraction.plus(this.currentUnrolledMeasureTimestamp, this.CurrentRelativeInMeasureTimestamp); }
        }

        public bool JumpOccurred { get { return this.BackJumpOccurred || this.ForwardJumpOccurred; } }

        /// <summary>
        /// The tempo expression that is in effect for the current timestamp.
        /// </summary>
        public MultiTempoExpression ActiveTempoExpression { get; private set; }

        /// <summary>
        /// The tempo expression that changes the tempo at the current timestamp (either to a new tempo or start a continuous
        /// expression)
        /// </summary>
        public MultiTempoExpression CurrentTempoChangingExpression { get; private set; }

        /// <summary>
        /// The bpm at the current timestamp .
        /// </summary>
        public float CurrentBpm { get; private set; }

        /// <summary>
        /// Null before the first container is reached and after the end. Otherwise it holds the
        /// list built by getVoiceEntries, which moveToNext and the jumps clear in place, so callers
        /// holding it see it emptied.
        /// </summary>
        private List<VoiceEntry> currentVoiceEntries;

        private bool reactOnSelectionEnd;

        /// <summary>
        /// Flattens the voice entries of all staff entries in staff order into a new list, skipping
        /// empty staff slots.
        /// </summary>
        private List<VoiceEntry> getVoiceEntries(SolnoLor.MusicalScore.VoiceData.VerticalSourceStaffEntryContainer container)
        {
            List<VoiceEntry> entries = new List<VoiceEntry>();
            for (int i = 0; i < container.StaffEntries.Count; i++)
            {
                SourceStaffEntry sse = container.StaffEntries[i];
                if (sse == null)
                {
                    continue;
                }
                for (int j = 0, cnt = sse.VoiceEntries.Count; j < cnt; j++)
                {
                    VoiceEntry entry = sse.VoiceEntries[j];
                    entries.Add(entry);
                }
            }
            return entries;
        }

        /// <summary>
        /// Aggregates all in the current VerticalSourceStaffEntryContainer score following VoiceEntries.
        /// </summary>
        /// <returns> Aggregated list out all current score following entries
        /// </returns>
        public virtual List<VoiceEntry> currentScoreFollowingVoiceEntries()
        {
            // Keeps an entry only when both its voice and the voice's parent are marked Following.
            // It returns an empty list when there are no current entries.
            List<VoiceEntry> currentVisibleEntries = new List<VoiceEntry>();
            if (this.currentVoiceEntries != null)
            {
                for (int i = 0, cnt = this.currentVoiceEntries.Count; i < cnt; i++)
                {
                    var entry = this.currentVoiceEntries[i];
                    this.getScoreFollowingEntries(entry, ref currentVisibleEntries);
                }
            }
            return currentVisibleEntries;
        }

        public virtual List<VoiceEntry> currentPitchMonitoringVoiceEntries()
        {
            // Keeps an entry only when both its voice and the voice's parent are marked
            // PitchMonitor.
            List<VoiceEntry> currentVisibleEntries = new List<VoiceEntry>();
            if (this.currentVoiceEntries != null)
            {
                for (int i = 0, cnt = this.currentVoiceEntries.Count; i < cnt; i++)
                {
                    var entry = this.currentVoiceEntries[i];
                    this.getPitchMonitorEntries(entry, ref currentVisibleEntries);
                }
            }
            return currentVisibleEntries;
        }

        /// <summary>
        /// Register a listener with the iterator that gets called when on moveToNext.
        /// </summary>
        /// <param name="listener">
        /// </param>
        public virtual void registerListener(IMusicPartManagerIteratorListener listener)
        {
            // Registration does not check for duplicates, so a listener added twice is called
            // twice on every step and jump.
            this.listeners.Add(listener);
        }

        protected List<IMusicPartManagerIteratorListener> listeners = new List<IMusicPartManagerIteratorListener>();

        /// <summary>
        /// moves the Iterator to the next VerticalSourceStaffEntryContainer.
        /// </summary>
        /// <param name="playNotes">Notes are played when this is true.
        /// Set this false and the Iterator will behave as if this was set but not
        /// actually play the notes
        /// </param>
        public virtual void moveToNext(bool playNotes = true)
        {
            // Both jump flags are cleared before the end check, so they describe only this call
            // even after the end is reached.
            ForwardJumpOccurred = BackJumpOccurred = false;
            if (this.endReached)
            {
                return;
            }

            if (this.currentVoiceEntries != null)
            {
                this.currentVoiceEntries.Clear();
            }


            // Listeners receive the entities of the position being left, together with playNotes,
            // before recursiveMove replaces them.
            foreach (var listener in this.listeners)
            {
                listener.moveToNextFired(this.CurrentTimelineEntities, this, playNotes);
            }
            this.recursiveMove();
            // CurrentMeasure is null only after recursiveMove has reached the end of the timeline.
            if (this.CurrentMeasure == null)
            {
                this.CurrentSourceTimestamp = new Common.DataObjects.Fraction(99999, 1, 0, true);  // Set a high value: equals loooong pause
            }

            // A continuous tempo is interpolated at the new source timestamp, and an instantaneous
            // one gives its QuarterBpm. Without any tempo expression, CurrentBpm keeps its
            // previous value.
            if (this.CurrentTempoChangingExpression != null)
            {
                if (this.CurrentTempoChangingExpression.ContinuousTempo != null)
                {
                    this.CurrentBpm = this.CurrentTempoChangingExpression.ContinuousTempo
                        .getInterpolatedTempo(this.CurrentSourceTimestamp);
                }
                else
                {
                    this.CurrentBpm = this.CurrentTempoChangingExpression.InstantaniousTempo.QuarterBpm;
                }
            }
        }

        public MusicPartManagerIterator clone()
        {
            // The new iterator runs its own seek from the piece start before these fields are
            // overwritten. That seek notifies no listeners, because the new iterator has none yet.
            MusicPartManagerIterator iter = new MusicPartManagerIterator(this.manager);
            // Only position fields are copied. The timeline and the voice entry list are the same
            // objects, while repetition counters, dynamics, tempo and timestamps come from the new
            // iterator's own seek.
            iter.timeline = this.timeline;
            iter.CurrentMeasure = this.CurrentMeasure;
            iter.currentMappingPart = this.currentMappingPart;
            iter.currentPartIndex = this.currentPartIndex;
            iter.currentVoiceEntries = this.currentVoiceEntries;
            iter.endReached = this.endReached;
            iter.FrontReached = this.FrontReached;
            return iter;
        }

        public List<VoiceEntry> currentVisibleVoiceEntries(Instrument instrument)
        {
            List<VoiceEntry> currentVisibleEntries = new List<VoiceEntry>();
            if (this.currentVoiceEntries == null)
            {
                return currentVisibleEntries;
            }

            for (int i = 0, cnt = this.currentVoiceEntries.Count; i < cnt; i++)
            {
                VoiceEntry entry = this.currentVoiceEntries[i];
                // Instruments are matched by IdString. Only the first matching entry is passed to
                // the filter, and the method returns straight after it, so later voices of the
                // same instrument are not considered.
                if (entry.ParentVoice.Parent.IdString == instrument.IdString)
                {
                    this.getVisibleEntries(entry, ref currentVisibleEntries);
                    return currentVisibleEntries;
                }
            }
            return currentVisibleEntries;
        }

        /// <summary>
        /// Aggregates all in the current VerticalSourceStaffEntryContainer visible VoiceEntries.
        /// </summary>
        /// <returns> Aggregated list out all current visible entries
        /// </returns>
        public List<VoiceEntry> currentVisibleVoiceEntries()
        {
            List<VoiceEntry> currentVisibleEntries = new List<VoiceEntry>();
            if (this.currentVoiceEntries != null)
            {
                for (int i = 0, cnt = this.currentVoiceEntries.Count; i < cnt; i++)
                {
                    var entry = this.currentVoiceEntries[i];
                    this.getVisibleEntries(entry, ref currentVisibleEntries);
                }
            }
            return currentVisibleEntries;
        }

        public List<VoiceEntry> currentAudibleVoiceEntries()
        {
            List<VoiceEntry> currentAudibleEntries = new List<VoiceEntry>();
            if (this.currentVoiceEntries != null)
            {
                for (int i = 0, cnt = this.currentVoiceEntries.Count; i < cnt; i++)
                {
                    var entry = this.currentVoiceEntries[i];
                    // Entries that are not audible are skipped entirely.
                    if (entry.isAudible())
                    {
                        bool addThisEntry = true;
                        if (entry.hasTie())
                        {
                            // Only the first note decides. A tied entry is kept only where that
                            // note starts its tie, so continuations are not sounded again. For
                            // example, a quarter tied to an eighth is returned at the quarter's
                            // position and skipped at the eighth's.
                            Note note = entry.Notes[0];
                            if (note.NoteTie != null && !ReferenceEquals(note.NoteTie.StartNote, note))
                            {
                                addThisEntry = false;
                            }
                        }
                        if (addThisEntry)
                        {
                            currentAudibleEntries.Add(entry);
                        }
                    }
                }
            }
            return currentAudibleEntries;
        }

        public List<DynamicsContainer> getCurrentDynamicChangingExpressions()
        {
            // Returns the live list, which is cleared and refilled on each step.
            return this.currentDynamicChangingExpressions;
        }

        /// <summary>
        /// Aggregates all in the current VerticalSourceStaffEntryContainer score following VoiceEntries of the given instrument.
        /// </summary>
        /// <returns> Aggregated list out all current score following entries
        /// </returns>
        public List<VoiceEntry> currentScoreFollowingVoiceEntries(Instrument instrument)
        {
            List<VoiceEntry> currentVisibleEntries = new List<VoiceEntry>();
            if (this.currentVoiceEntries == null)
            {
                return currentVisibleEntries;
            }

            // As in the visible-entries overload, only the first entry belonging to the instrument
            // is filtered, and the method returns after it.
            for (int i = 0, cnt = this.currentVoiceEntries.Count; i < cnt; i++)
            {
                var entry = this.currentVoiceEntries[i];
                if (entry.ParentVoice.Parent.IdString == instrument.IdString)
                {
                    this.getScoreFollowingEntries(entry, ref currentVisibleEntries);
                    return currentVisibleEntries;
                }
            }
            return currentVisibleEntries;
        }


        public Common.DataObjects.PlaybackSettings currentPlaybackSettings()
        {
            // This is the sheet-wide settings object whose Rhythm is overwritten when a measure
            // with a rhythm instruction is entered.
            return this.manager.MusicSheet.SheetPlaybackSetting;
        }

        public void moveToNextVisibleVoiceEntry(bool notesOnly)
        {
            // Steps at least once, then stops at the first position with a visible entry, or with
            // a pitched visible entry when notesOnly is set, or at the end.
            while (!this.endReached)
            {
                this.moveToNext();
                if (this.checkEntries(notesOnly))
                {
                    break;
                }
            }
        }

        private int resetRepetitionIterationCount(Repetition repetition)
        {
            // A pass count of 1 means the repetition is played again from its first pass. The
            // method always returns 1.
            this.setRepetitionIterationCount(repetition, 1);
            return 1;
        }

        private int incrementRepetitionIterationCount(Repetition repetition)
        {
            // A repetition with no counter yet is inserted with 1 instead of being incremented, so
            // it counts as being on its first pass.
            if (this.repetitionIterationCountDict.ContainsKey(repetition))
            {
                int iterationCount = this.repetitionIterationCountDict[repetition];
                iterationCount += 1;
                this.repetitionIterationCountDict[repetition] = iterationCount;
                return iterationCount;
            }
            else
            {
                this.repetitionIterationCountDict.Add(repetition, 1);
                return 1;
            }
        }
        private void setRepetitionIterationCount(Repetition repetition, int iterationCount)
        {
            if (this.repetitionIterationCountDict.ContainsKey(repetition))
            {
                this.repetitionIterationCountDict[repetition] = iterationCount;
            }
            else
            {
                this.repetitionIterationCountDict.Add(repetition, iterationCount);
            }
        }

        private void moveToNextDynamic()
        {
            // Advances one entry, then gathers every following entry with the same timestamp,
            // leaving the index on the last of that group. If the index is already on the last
            // entry, the list lookup throws.
            this.currentDynamicEntryIndex++;
            this.currentDynamicChangingExpressions.Clear();
            var newDynamicExpression = this.manager.MusicSheet.TimestampSortedDynamicExpressionsList[this.currentDynamicEntryIndex];
            this.currentDynamicChangingExpressions.Add(newDynamicExpression);
            //check for other expressions with the same timestamp
            var currentTimestamp = newDynamicExpression.parMultiExpression().AbsoluteTimestamp;
            for (int i = this.currentDynamicEntryIndex + 1; i < this.manager.MusicSheet.TimestampSortedDynamicExpressionsList.Count; i++)
            {
                newDynamicExpression = this.manager.MusicSheet.TimestampSortedDynamicExpressionsList[i];
                if (newDynamicExpression.parMultiExpression().AbsoluteTimestamp != currentTimestamp)
                {
                    return;
                }
                this.currentDynamicEntryIndex = i;
                this.currentDynamicChangingExpressions.Add(newDynamicExpression);
            }
        }

        private void moveDynamicIndexToTimestamp(SolnoLor.Common.DataObjects.Fraction absoluteTimestamp)
        {
            List<DynamicsContainer> e = this.manager.MusicSheet.TimestampSortedDynamicExpressionsList;
            for (int i = 0; i < e.Count; i++)
            {
                // Places the index one before the first entry at or after the timestamp, with a
                // minimum of 0. For example, with entries at 0, 1 and 2 and a target of 3/2, the
                // first match is index 2, so the index becomes 1. When nothing matches, the index
                // is unchanged.
                if (e[i].parMultiExpression().AbsoluteTimestamp >= absoluteTimestamp)
                {
                    this.currentDynamicEntryIndex = Math.Max(0, i - 1);
                    break;
                }
            }
        }

        private Common.DataObjects.Fraction getNextDynamicsEntryTimestamp()
        {
            // When no entry follows the index, it returns the same far-off timestamp that
            // moveToNext uses after the end.
            if (this.currentDynamicEntryIndex >= this.manager.MusicSheet.TimestampSortedDynamicExpressionsList.Count - 1)
            {
                return new Common.DataObjects.Fraction(99999, 1, 0, true);
            }
            return this.manager.MusicSheet.TimestampSortedDynamicExpressionsList[this.currentDynamicEntryIndex + 1].parMultiExpression().AbsoluteTimestamp;
        }

        private void handleRepetitionsAtMeasureBegin()
        {
            // Runs at the first position of a measure, including right after a jump.
            for (int i = 0, cnt = this.CurrentMeasure.FirstRepetitionInstructions.Count; i < cnt; i++)
            {
                SolnoLor.MusicalScore.VoiceData.Instructions.RepetitionInstruction repetitionInstruction = this.CurrentMeasure.FirstRepetitionInstructions[i];
                if (repetitionInstruction.ParentRepetition == null)
                {
                    continue;
                }
                Repetition repetition = repetitionInstruction.ParentRepetition;
                this.CurrentRepetition = repetition;
                // A repetition that starts here and lies inside the repetition that caused the
                // last jump (starting no earlier and ending no later) is reset to pass 1. For
                // example, after an outer repeat of measures 2 to 9 jumps back, reaching an inner
                // repeat of 4 to 5 lets it play all its passes again.
                if (repetition.StartIndex == this.CurrentMeasureIndex)
                {
                    if (this.JumpResponsibleRepetition != null)
                    {
                        if (!ReferenceEquals(repetition, this.JumpResponsibleRepetition))
                        {
                            if (repetition.StartIndex >= this.JumpResponsibleRepetition.StartIndex &&
                                 !(repetition.EndIndex > this.JumpResponsibleRepetition.EndIndex))
                            {
                                this.resetRepetitionIterationCount(repetition);
                            }
                        }
                    }
                }
            }
        }

        private void handleRepetitionsAtMeasureEnd()
        {
            for (int i = 0, cnt = this.CurrentMeasure.LastRepetitionInstructions.Count; i < cnt; i++)
            {
                // End instructions are checked in order, and the first jump taken ends the method.
                SolnoLor.MusicalScore.VoiceData.Instructions.RepetitionInstruction repetitionInstruction = this.CurrentMeasure.LastRepetitionInstructions[i];
                SolnoLor.MusicalScore.MusicSource.Repetition repetition = repetitionInstruction.ParentRepetition;
                if (repetition == null)
                {
                    continue;
                }
                //BACKJUMP:
                if (repetition.BackwardJumpInstructions.Contains(repetitionInstruction) )
                {
                    // Jumps back while the pass count is below the wanted number. For example,
                    // with UserNumberOfRepetitions of 2, the first arrival has count 1, so it
                    // jumps and the count becomes 2. The second arrival has count 2 and continues.
                    if (this.repetitionIterationCountDict[repetition] < repetition.UserNumberOfRepetitions)
                    {
                        this.doBackJump(repetition);
                        return;
                    }
                }
                //repetition has bwjump dalsegno, but last volta has been played
                //(or there is no bwjump) and FWJump found (fine)
                if (ReferenceEquals(repetitionInstruction, repetition.ForwardJumpInstruction))
                {
                    if (this.JumpResponsibleRepetition != null)
                    {
                        if (!ReferenceEquals(repetition, JumpResponsibleRepetition))
                        {
                            // The same nesting rule as at measure start: a repetition inside the
                            // one responsible for the last jump starts over at pass 1.
                            if (repetition.StartIndex >= this.JumpResponsibleRepetition.StartIndex &&
                                    !(repetition.EndIndex > this.JumpResponsibleRepetition.EndIndex))
                            {
                                this.resetRepetitionIterationCount(repetition);
                            }
                        }
                    }
                    // FORWARDJUMP:
                    if (this.repetitionIterationCountDict.ContainsKey(repetition))
                    {
                        // The target depends on the current pass. A value of 0 or more is a
                        // measure index, -2 ends iteration, and any other negative value falls
                        // through to the normal one-measure advance.
                        int target = repetition.getForwardJumpTargetForIteration(this.repetitionIterationCountDict[repetition]);
                        if (target >= 0)
                        {
                            this.CurrentMeasureIndex = target;
                            this.CurrentMeasure = this.manager.MusicSheet.SourceMeasures[this.CurrentMeasureIndex];
                            // Clears the current entities and voice entries, moves the timeline to
                            // the target measure's start and notifies listeners. The offset is
                            // then zeroed so the next recursiveMove treats this position as a
                            // measure start.
                            this.CurrentTimelineEntities.Clear();
                            this.currentVoiceEntries.Clear();
                            this.timeline.jumpToTimestamp(this.CurrentMeasure.AbsoluteTimestamp);
                            foreach (var listener in this.listeners)
                            {
                                listener.jumpToTimestampFired(this.CurrentMeasure.AbsoluteTimestamp, this);
                            }
                            this.CurrentRelativeInMeasureTimestamp = new Common.DataObjects.Fraction(0, 1, 0, true);
                            this.JumpResponsibleRepetition = repetition;
                            ForwardJumpOccurred = true;
                            return;
                        }
                        if (target == -2)
                        {
                            // Ending here does not stop the loop or the index advance below. Later
                            // calls of moveToNext return at once.
                            this.endReached = true;
                        }
                    }
                }
            }
            // Without a jump, playback continues with the next measure.
            this.CurrentMeasureIndex++;
            if (this.JumpResponsibleRepetition != null)
            {
                // The jump's repetition stops being responsible once playback moves past its last
                // measure, which ends the nesting resets.
                if (this.CurrentMeasureIndex > this.JumpResponsibleRepetition.EndIndex)
                {
                    this.JumpResponsibleRepetition = null;
                }
            }
        }

        private void doBackJump(MusicalScore.MusicSource.Repetition currentRepetition)
        {
            // Repositions exactly like a forward jump, but also increments the pass counter, which
            // later back and forward decisions read.
            this.CurrentMeasureIndex = currentRepetition.getBackwardJumpTarget();
            this.CurrentMeasure = this.manager.MusicSheet.SourceMeasures[this.CurrentMeasureIndex];
            this.CurrentTimelineEntities.Clear();
            this.currentVoiceEntries.Clear();
            this.timeline.jumpToTimestamp(this.CurrentMeasure.AbsoluteTimestamp);
            foreach (var listener in this.listeners)
            {
                listener.jumpToTimestampFired(this.CurrentMeasure.AbsoluteTimestamp, this);
            }
            this.CurrentRelativeInMeasureTimestamp = new Common.DataObjects.Fraction(0, 1, 0, true);
            this.incrementRepetitionIterationCount(currentRepetition);
            this.JumpResponsibleRepetition = currentRepetition;
            BackJumpOccurred = true;
            return;
        }

        private void activateCurrentRhythmInstructions()
        {
            // Only the first entry of FirstInstructionsStaffEntries is examined. If it holds
            // several rhythm instructions, the last one ends up in the shared playback settings.
            if (this.CurrentMeasure != null && this.CurrentMeasure.FirstInstructionsStaffEntries.Count > 0
                    && this.CurrentMeasure.FirstInstructionsStaffEntries[0] != null)
            {
                List<AbstractNotationInstruction> notationInstructions = this.CurrentMeasure.FirstInstructionsStaffEntries[0].Instructions;
                for (int i = 0, cnt = notationInstructions.Count; i < cnt; i++)
                {
                    AbstractNotationInstruction notationInstruction = notationInstructions[i];
                    if (notationInstruction is RhythmInstruction)
                    {
                        this.manager.MusicSheet.SheetPlaybackSetting.Rhythm = ((RhythmInstruction)notationInstruction).Rhythm;
                    }
                }
            }
        }


        private void activateCurrentDynamicOrTempoInstructions()
        {
            var dynamicExpressions = this.manager.MusicSheet.TimestampSortedDynamicExpressionsList;

            //reverse iterating might be necessary for repetitions with jumps
            while (this.currentDynamicEntryIndex > 0 && (this.currentDynamicEntryIndex >= dynamicExpressions.Count ||
                    dynamicExpressions[this.currentDynamicEntryIndex].parMultiExpression().AbsoluteTimestamp >= this.CurrentSourceTimestamp))
            {
                this.currentDynamicEntryIndex--;
            }
            // Skips entries that lie before the current timestamp.
            while (this.currentDynamicEntryIndex < dynamicExpressions.Count &&
                    dynamicExpressions[this.currentDynamicEntryIndex].parMultiExpression().AbsoluteTimestamp < this.CurrentSourceTimestamp)
            {
                this.currentDynamicEntryIndex++;
            }

            // Consumes every entry exactly at the current timestamp and stores each in its staff's
            // slot. For example, with entries at 0, 2 and 4 and a current timestamp of 2, the
            // index walks back to 0, forward to 1, then consumes entry 1 and ends at 2.
            while (this.currentDynamicEntryIndex < dynamicExpressions.Count &&
                    dynamicExpressions[this.currentDynamicEntryIndex].parMultiExpression().AbsoluteTimestamp == this.CurrentSourceTimestamp)
            {
                var dynamicsContainer = dynamicExpressions[this.currentDynamicEntryIndex];
                int currentStaffIndex = dynamicsContainer.StaffNumber;
                if (this.CurrentSourceTimestamp == dynamicsContainer.parMultiExpression().AbsoluteTimestamp)
                {
                    if (dynamicsContainer.ContinuousDynamicExpression != null)
                    {
                        this.ActiveDynamicExpressions[(currentStaffIndex)] = dynamicsContainer.ContinuousDynamicExpression;
                    }
                    else if (dynamicsContainer.InstantaniousDynamicExpression != null)
                    {
                        this.ActiveDynamicExpressions[(currentStaffIndex)] = dynamicsContainer.InstantaniousDynamicExpression;
                    }
                }
                this.currentDynamicEntryIndex++;
            }
            // A continuous dynamic is reported while the timestamp lies between its start and end,
            // both inclusive. An instantaneous one is reported only exactly at its own timestamp.
            this.currentDynamicChangingExpressions.Clear();
            for (int i = 0; i < this.ActiveDynamicExpressions.Count; i++)
            {
                if (this.ActiveDynamicExpressions[i] != null)
                {
                    if (this.ActiveDynamicExpressions[i] is ContinuousDynamicExpression)
                    {
                        var expr = (ContinuousDynamicExpression)this.ActiveDynamicExpressions[i];
                        var startTimestamp = expr.StartMultiExpression.AbsoluteTimestamp;
                        var endTimestamp = expr.EndMultiExpression.AbsoluteTimestamp;
                        if (this.CurrentSourceTimestamp >= startTimestamp && this.CurrentSourceTimestamp <= endTimestamp)
                        {
                            this.currentDynamicChangingExpressions.Add(new SolnoLor.MusicalScore.VoiceData.HelperObjects.DynamicsContainer(expr, i));
                        }
                    }
                    else
                    {
                        var expr = (InstantaniousDynamicExpression)this.ActiveDynamicExpressions[i];

                        if (this.CurrentSourceTimestamp == expr.ParentMultiExpression.AbsoluteTimestamp)
                        {
                            this.currentDynamicChangingExpressions.Add(new SolnoLor.MusicalScore.VoiceData.HelperObjects.DynamicsContainer(expr, i));
                        }
                    }
                }
            }
            // The list is scanned in order for the expression at or before the current timestamp
            // whose successor lies after it. For example, with tempi at 0 and 8 and a current
            // timestamp of 5, index 0 is chosen. Before the first tempo, nothing is updated.
            List<MultiTempoExpression> tempoExpressions = this.manager.MusicSheet.TimestampSortedTempoExpressionsList;
            for (int i = 0; i < tempoExpressions.Count; i++)
            {
                var currentTempoExpression = tempoExpressions[i];
                MultiTempoExpression nextTempoExpression = null;
                if (i + 1 < tempoExpressions.Count)
                {
                    nextTempoExpression = tempoExpressions[i + 1];
                }
                if (currentTempoExpression.AbsoluteTimestamp <= this.CurrentSourceTimestamp)
                {

                    // Check if "currentTempoExpression" is really the active one, and not the next
                    if (nextTempoExpression == null || nextTempoExpression.AbsoluteTimestamp > this.CurrentSourceTimestamp)
                    {
                        // This is the active expression => store it as active one
                        this.currentTempoEntryIndex = i;
                        this.ActiveTempoExpression = currentTempoExpression;
                        // Setting the changing expression on every step makes moveToNext recompute
                        // CurrentBpm each time, which keeps continuous tempi interpolated.
                        this.CurrentTempoChangingExpression = currentTempoExpression;
                        break;
                    }
                }
            }
        }

        private void recursiveMove()
        {
            // Once the timeline has no more positions, the source timestamp is taken as the end of
            // the current measure.
            if (this.timeline.atEnd())
            {
                this.CurrentSourceTimestamp = Common.DataObjects.Fraction.plus(this.CurrentMeasure.AbsoluteTimestamp, this.CurrentMeasure.Duration);
            }
            else
            {
                this.CurrentSourceTimestamp = this.timeline.currentTimestamp();
            }

            // A zero offset marks the first position of a measure, including the position right
            // after a jump.
            if (this.CurrentRelativeInMeasureTimestamp == new Common.DataObjects.Fraction(0, 1, 0, true))
            {
                this.handleRepetitionsAtMeasureBegin();
                this.activateCurrentRhythmInstructions();
            }

            this.activateCurrentDynamicOrTempoInstructions();

            // The offset checked here is the one stored on the previous call. It reaches the
            // measure's duration when the recorded position lies at or beyond the measure's end.
            // For example, for a 3/4 measure starting at 0, a position at 3/4 gives an offset of
            // 3/4, so the measure is closed.
            if (this.CurrentRelativeInMeasureTimestamp >= this.CurrentMeasure.Duration)
            {
                this.currentUnrolledMeasureTimestamp.add(this.CurrentMeasure.Duration);

                //this is the case at the end of a measure. We want to advance to the next measure.
                this.handleRepetitionsAtMeasureEnd();

                // The index can be out of range after the last measure. In that case
                // CurrentMeasure keeps the old measure.
                if (this.CurrentMeasureIndex >= 0 && this.CurrentMeasureIndex < this.manager.MusicSheet.SourceMeasures.Count)
                {
                    this.CurrentMeasure = this.manager.MusicSheet.SourceMeasures[this.CurrentMeasureIndex];
                    this.CurrentRelativeInMeasureTimestamp = new Common.DataObjects.Fraction(0, 1, 0, true);
                    this.CurrentSourceTimestamp = Common.DataObjects.Fraction.plus(this.CurrentMeasure.AbsoluteTimestamp, this.CurrentRelativeInMeasureTimestamp);
                }
            }
            // At the end, the position, measure and voice entries are emptied, and later
            // moveToNext calls return immediately.
            if (this.timeline.atEnd())
            {
                this.CurrentRelativeInMeasureTimestamp = new Common.DataObjects.Fraction(0, 1, 0, true);
                this.CurrentMeasure = null;
                this.currentVoiceEntries = null;
                this.endReached = true;
                return;
            }
            // The offset is measured from the current measure's start, which is the jump target
            // after a jump. For example, after a back jump to a measure starting at 6/4, the
            // timeline sits at 6/4 and the offset is 0.
            this.CurrentRelativeInMeasureTimestamp = Common.DataObjects.Fraction.minus(this.timeline.currentTimestamp(), this.CurrentMeasureStartTimestamp);
            this.CurrentTimelineEntities.Clear();
            this.CurrentTimelineEntities = this.timeline.currentTimelineEntities();
            foreach (var curr2 in this.CurrentTimelineEntities)
            {
                // When the timeline holds several containers at one position, the last one
                // supplies the voice entries.
                if (curr2 is VerticalSourceStaffEntryContainer)
                {
                    this.currentVoiceEntries = this.getVoiceEntries((VerticalSourceStaffEntryContainer)curr2); // This creates a new VoiceEntryList
                }
            }

            // The position that reaches SelectionEnd is still fully set up and exposed. Only later
            // steps are blocked.
            if (this.reactOnSelectionEnd && this.manager.MusicSheet.SelectionEnd != null)
            {
                if (this.CurrentSourceTimestamp >= this.manager.MusicSheet.SelectionEnd)
                {
                    this.endReached = true;
                }
            }
            // The timeline advances last, so the next call reads the following position.
            this.timeline.moveToNext();
        }

        private bool checkEntries(bool notesOnly)
        {
            // Returns true when any visible entry exists. With notesOnly, at least one of them
            // must have a non-null Pitch on its first note.
            var entries = this.currentVisibleVoiceEntries();
            if (entries.Count > 0)
            {
                if (!notesOnly)
                {
                    return true;
                }
                for (int i = 0, cnt = entries.Count; i < cnt; i++)
                {
                    var entrie = entries[i];
                    if (entrie.Notes[0].Pitch != null)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private void getVisibleEntries(VoiceEntry entry, ref List<VoiceEntry> visibleEntries)
        {
            // Only the voice's Visible flag is checked, not its parent's.
            if (entry.ParentVoice.Visible)
            {
                visibleEntries.Add(entry);
            }
        }

        private void getScoreFollowingEntries(VoiceEntry entry, ref List<VoiceEntry> followingEntries)
        {
            if (entry.ParentVoice.Following && entry.ParentVoice.Parent.Following)
            {
                followingEntries.Add(entry);
            }
        }

        private void getPitchMonitorEntries(VoiceEntry entry, ref List<VoiceEntry> pitchMonitoringEntries)
        {
            if (entry.ParentVoice.PitchMonitor && entry.ParentVoice.Parent.PitchMonitor)
            {
                pitchMonitoringEntries.Add(entry);
            }
        }
    }
}
