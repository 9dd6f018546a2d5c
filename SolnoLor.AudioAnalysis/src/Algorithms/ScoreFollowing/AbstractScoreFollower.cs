/*
 * Builds a timeline of the tones a score expects to be heard, and lets subclasses match incoming
 * audio tones against it to estimate the current position in the score. createPossibleTones walks
 * the score once and fills three index-aligned lists: tones starting at each timestamp (newTones),
 * tones still sounding from earlier (openTones), and their union keyed by timestamp
 * (possibleTones). findScorePosition is the per-time-step entry point. It rebuilds the timeline
 * when the set of followed instruments changes, passes the step's tones to the subclass's
 * doScoreFollowing, then reports predictedSheetPosition and the search window bounds through
 * TimingSource and ScorePositionChanged. Dispose stops further steps by setting the disposed flag
 * and signalling the iteration handle.
 */
using SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.ExpectedTones;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.Collections;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Interfaces;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.MusicParts;
using SolnoLor.MusicalScore.VoiceData;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing
{
    /// <summary>
    /// Subclasses supply doScoreFollowing and the speed calculator, and must assign searchWindow
    /// before findScorePosition or resetPossibleTones run, because both read its Start and End.
    /// </summary>
    public abstract class AbstractScoreFollower : IDisposable
    {
        #region config variables

        public static bool ColorNotesWhileFollowing = false;


        #endregion

        protected MusicPartManager musicPartManager;
        protected PlaybackSettings playbackSettings;
        protected HistoryMaker     historyMaker;


        protected MusicPartManagerIterator iterator;
        protected Fraction                 estimatedPosition;
        protected Fraction                 predictedSheetPosition;

        protected Task scoreFollowingThread = null;
        protected bool runScoreFollowingThread = false;

        public ScorePositionChanged ScorePositionChanged;
        public ITimingSource        TimingSource;

        protected List<ExpectedTone>                            expectedTones                = new List<ExpectedTone>();
                  protected RingBuffer<PersistentTone>          persistentTonesBuffer        = new RingBuffer<PersistentTone>(100);

        protected List<Instrument> followingInstruments        = new List<Instrument>();
        /// <summary>
        /// An AutoReset event: each Set releases one waiting thread and then returns to the
        /// unsignalled state.
        /// </summary>
        protected EventWaitHandle hMIterationFinishedEventHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

        public enum ScoreFollowerType
        {
            FaultTolerantPredicting, PerfectMatch
        }


        public abstract AbstractPlaybackSpeedCalculator getPlaybackSpeedCalculator();


        protected      ToneFindingPipelineData pipelineData;
        protected      AudioTimestamp          currentAudioTimestamp;
        /// <summary>
        /// resetPossibleTones uses this as the fallback window start when the timeline is empty.
        /// </summary>
        protected Fraction startPosition;

        protected float keyShift = 0.0f;

        public AbstractScoreFollower(MusicPartManager musicPartManager, PlaybackSettings playbackSettings, HistoryMaker historyMaker, Fraction startPosition)
        {
            this.musicPartManager = musicPartManager;
            this.playbackSettings = playbackSettings;
            this.historyMaker = historyMaker;

            iterator = musicPartManager.getIterator();
            estimatedPosition = Fraction.createFromFraction(startPosition);
        }



        /// <summary>
        /// Counts every pair of tones across the two lists with equal FractionalKey, so duplicate
        /// keys are counted once per pair, and scales by the longer list. For example, {C,E,G}
        /// against {C,E} gives 2 matches, and 1 - 0.8*2/3 ≈ 0.47. Lists with no matches give 1, and
        /// identical lists of distinct keys give 0.2.
        /// </summary>
        public static float CalculatePitchDifferenceScore(List<ExpectedTone> expectedTones1, List<ExpectedTone> expectedTones2)
        {
            int equalTones = 0;

            foreach (ExpectedTone expectedTone1 in expectedTones2)
            {
                foreach (ExpectedTone expectedTone2 in expectedTones1)
                {
                    if (expectedTone2.FractionalKey == expectedTone1.FractionalKey)
                    {
                        equalTones++;
                    }
                }
            }
            float difference = 1 - 0.8f * equalTones / Math.Max(expectedTones1.Count, expectedTones2.Count);

            return difference;
        }

        /// <summary>
        /// Returns the live estimatedPosition object itself, not a copy; the lock covers only the
        /// read of the reference.
        /// </summary>
        public Fraction ActualScorePosition
        {
            get
            {
                if (estimatedPosition == null)
                    return null;
                else
                {
                    lock (estimatedPosition)
                        return estimatedPosition;
                }
            }
        }

        /// <summary>
        /// Unlike ActualScorePosition, this returns a new Fraction built while the shared object is
        /// locked, so callers cannot alter the follower's prediction.
        /// </summary>
        public Fraction PredictedPosition
        {
            get
            {
                if (predictedSheetPosition == null)
                    return null;
                else
                {
                    lock (predictedSheetPosition)
                        return Fraction.createFromFraction(predictedSheetPosition);
                }
            }
        }


        public float KeyShift
        {
            get { return keyShift; }
        }
        /// <summary>
        /// Each entry pairs an unrolled score timestamp with every tone expected to sound there,
        /// both new and still held. Entry i corresponds to newTones[i] and openTones[i], and the
        /// entries are in ascending timestamp order.
        /// </summary>
        protected List<KeyValuePair<Fraction, List<ExpectedTone>>> possibleTones = new List<KeyValuePair<Fraction, List<ExpectedTone>>>();

        protected List<List<ExpectedTone>> newTones = new List<List<ExpectedTone>>();
        protected List<List<ExpectedTone>> openTones = new List<List<ExpectedTone>>();

        public List<KeyValuePair<Fraction, List<ExpectedTone>>> PossibleTones
        {
            get { return possibleTones; }
        }
        public List<List<ExpectedTone>> StartingTones
        {
            get { return newTones; }
        }



        protected bool disposed = false;


        public void Dispose()
        {
            runScoreFollowingThread = false;
            hMIterationFinishedEventHandle.Set();
            disposed = true;
        }




        /// <summary>
        /// Copies the list under its lock, so callers can iterate the snapshot while another thread
        /// changes expectedTones.
        /// </summary>
        internal ExpectedTone[] getExpectedTones()
        {
            ExpectedTone[] array;
            lock (expectedTones)
                array = expectedTones.ToArray();
            return array;
        }


        protected abstract void doScoreFollowing(AudioTimestamp lastTimeStepTimestamp, List<PersistentTone> lastTimestepTones);

        protected SearchWindow searchWindow = null;
        protected FollowingMode followingMode = FollowingMode.Heuristic;
        protected KeyShiftValidationState keyShiftState = KeyShiftValidationState.NoShift;

        /// <summary>
        /// The instrument check runs before any matching, so a change in followed instruments
        /// rebuilds the timeline and window first. If no instrument is followed, the step ends
        /// without notifying listeners.
        /// </summary>
        public virtual void findScorePosition(TimeStepEntry entry, ToneFindingPipelineData pipelineData)
        {
            if (disposed)
                return;
            if (entry.timestamp == null)
                return;
            this.pipelineData = pipelineData;
            this.currentAudioTimestamp = entry.timestamp;

            checkIfFollowingInstrumentsChanged();
            if (followingInstruments.Count == 0)
                return;
            // The step's tones are copied into a fresh list, so the subclass works on its own list
            // rather than the entry's collection.
            var lastTimestepTones = new List<PersistentTone>(entry.tones.ToArray());

            doScoreFollowing(currentAudioTimestamp, lastTimestepTones);

            // The tempo is read after doScoreFollowing, so it reflects any speed change made
            // during this step.
            float bpm = getPlaybackSpeedCalculator().PlaybackSettings.BeatsPerMinute;


            if (TimingSource != null)
            {
                TimingSource.setTimeAndBpm(
                    predictedSheetPosition,
                    bpm
                    );
            }

            // The window bounds are reported as the timestamps of possibleTones at
            // searchWindow.Start and End, so both indices must lie inside possibleTones here.
            ScorePositionChanged.Invoke(new PsCursorPosChangedData(
                iterator.CurrentMeasureIndex, iterator.CurrentRepetition,
                iterator.CurrentRepetitionIteration,
                Fraction.createFromFraction(predictedSheetPosition),
                Fraction.createFromFraction(possibleTones[searchWindow.Start].Key),
                Fraction.createFromFraction(possibleTones[searchWindow.End].Key),
                keyShift,
                bpm,
                followingMode, keyShiftState));
        }



        #region Helping functions

        protected void createPlayedNotes(List<PersistentTone> tones, List<PsGraphicalNote> playedNotes)
        {
            foreach (var tone in tones)
            {
                Note note = new Note(null, null, new Fraction(1, 2), Pitch.getPitch(tone.Frequency), false, false, Note.NoteHeadShape.NORMAL, false, false);
            }
        }

        /// <summary>
        /// Returns null for null input. Voices that are not followed, or whose parent is not
        /// followed, are skipped, as are notes without a pitch. For a tied note, only the tie's
        /// start note yields a tone, so a held tie is expected once. The tone's music start is
        /// currentMusicTime when given, otherwise the voice entry's own timestamp. StartTime is
        /// always set to currentTime.
        /// </summary>
        public static List<ExpectedTone> createExpectedTonesForVoiceEntries(List<VoiceEntry> currentVoiceEntries, PlaybackSettings playbackSettings, double currentTime = 0, Fraction currentMusicTime = null)
        {
            if (currentVoiceEntries == null)
                return null;
            List<ExpectedTone> expectedNotes = new List<ExpectedTone>();

            foreach (var voiceEntry in currentVoiceEntries)
            {
                if (!voiceEntry.ParentVoice.Following || !voiceEntry.ParentVoice.Parent.Following)
                    continue;
                foreach (var note in voiceEntry.Notes)
                {
                    if (note.Pitch != null)
                    {
                        if (note.NoteTie != null && note != note.NoteTie.StartNote)
                            continue;
                        ExpectedTone expectedTone;
                        if (currentMusicTime != null)
                        {
                            expectedTone = new ExpectedTone(note, playbackSettings.getDurationInMilliseconds(note.PlaybackLength), currentMusicTime, note.PlaybackLength);
                        }
                        else
                            expectedTone = new ExpectedTone(note, playbackSettings.getDurationInMilliseconds(note.PlaybackLength), voiceEntry.Timestamp, note.PlaybackLength);
                        expectedTone.StartTime = currentTime;
                        expectedNotes.Add(expectedTone);
                    }
                }
            }
            return expectedNotes;
        }

        /// <summary>
        /// Derives the start time in milliseconds by converting the music time through the playback
        /// settings, so the millisecond and musical positions agree at the current tempo.
        /// </summary>
        public static List<ExpectedTone> createExpectedTonesForVoiceEntries(List<VoiceEntry> currentVoiceEntries, PlaybackSettings playbackSettings, Fraction currentMusicTime)
        {
            return createExpectedTonesForVoiceEntries(currentVoiceEntries, playbackSettings, playbackSettings.getDurationInMilliseconds(currentMusicTime), currentMusicTime);
        }

        protected void createPossibleTones()
        {
            List<ExpectedTone> openExpectedTonesList = new List<ExpectedTone>();
// The local iterator starts at zero and hides the field of the same name, so building the timeline
// leaves the follower's own iterator where it was.
;            var iterator =  musicPartManager.getIterator(new Fraction(0,1), false);
            while (!iterator.EndReached)
            {
                List<VoiceEntry> voiceEntries = iterator.currentScoreFollowingVoiceEntries();
                if (voiceEntries.Count == 0)
                {
                    iterator.moveToNext(true);
                    continue;
                }
                    
                List<ExpectedTone> expectedNotes = createExpectedTonesForVoiceEntries(voiceEntries, playbackSettings, iterator.CurrentUnrolledTimestamp);
                if(expectedNotes.Count == 0)
                {
                    iterator.moveToNext(true);
                    continue;
                }
                    
                // This copy is taken before expectedNotes gets the open tones appended at the
                // AddRange below; that list object is the value stored in possibleTones. Without
                // the copy, held tones would be re-added as new and duplicated.
                List <ExpectedTone> newExpectedTones = new List<ExpectedTone>(expectedNotes);

                KeyValuePair<Fraction, List<ExpectedTone>> tmpPair = new KeyValuePair<Fraction, List<ExpectedTone>>(Fraction.createFromFraction(iterator.CurrentUnrolledTimestamp), expectedNotes);

                possibleTones.Add(tmpPair);
                newTones.Add(new List<ExpectedTone>(expectedNotes));

      
                // Tones whose End is at or before this timestamp have stopped sounding and are
                // dropped. For example, with a half note at 0 and a quarter at 1/4, the half note
                // is still open at 1/4 but is removed at 1/2.
                for (int i = openExpectedTonesList.Count-1; i >= 0; --i)
                    if (openExpectedTonesList[i].End <= iterator.CurrentUnrolledTimestamp)
                        openExpectedTonesList.RemoveAt(i);


                possibleTones[possibleTones.Count-1].Value.AddRange(openExpectedTonesList);
                openTones.Add(new List<ExpectedTone>(openExpectedTonesList));

                // New tones join the open list only after this entry is recorded, so a tone is
                // never counted as open at its own start.
                openExpectedTonesList.AddRange(newExpectedTones);
                iterator.moveToNext(true);
            }
        }

        /// <summary>
        /// Rebuilds the followed-instrument list and the whole timeline, then places the search
        /// window to match the previous state.
        /// </summary>
        protected void resetPossibleTones()
        {
            followingInstruments.Clear();
            foreach (var instrument in musicPartManager.MusicSheet.Instruments)
            {
                if(instrument.Following)
                    followingInstruments.Add(instrument);
            }
            if (followingInstruments.Count == 0)
                return;
            // The window start's timestamp is saved before the lists are cleared, because its
            // index may change once the timeline is rebuilt.
            Fraction lastPossibleTonesStart;
            if (searchWindow.Start < possibleTones.Count)
            {
                lastPossibleTonesStart = possibleTones[searchWindow.Start].Key;
            }
            else
            {
                if (possibleTones.Count == 0)
                {
                    lastPossibleTonesStart = startPosition;
                }
                else
                {
                    lastPossibleTonesStart = possibleTones[possibleTones.Count - 1].Key;
                }
            }


            possibleTones.Clear();
            newTones.Clear();
            openTones.Clear();
            createPossibleTones();

            // In OnTheFly mode the window jumps to the estimated position. In Heuristic and
            // Deterministic modes it returns to the old start timestamp and keeps its old width.
            // For example, if the old window was 4..7 and the old start now maps to index 2, the
            // window is set at 2 and widened to 5.
            int newIndex = getPossibleTonesIndexForTimestamp(estimatedPosition);
            searchWindow.setPossibleTones(possibleTones, openTones, newTones);
            if (followingMode == FollowingMode.OnTheFly)
            {
                searchWindow.setPosition(newIndex, possibleTones, currentAudioTimestamp);
            }
            else if (followingMode == FollowingMode.Heuristic || followingMode == FollowingMode.Deterministic)
            {
                int lastPossibleTonesEndIndex = getPossibleTonesIndexForTimestamp(lastPossibleTonesStart);
                int lastPossibleTonesWindowEndIndex = lastPossibleTonesEndIndex + (searchWindow.End - searchWindow.Start);
                searchWindow.setPosition(lastPossibleTonesEndIndex, possibleTones, currentAudioTimestamp);
                searchWindow.widenSearchWindow(lastPossibleTonesWindowEndIndex);

            }
        }

        /// <summary>
        /// Counts followed instruments already known. A followed instrument that is not yet known
        /// sets the count to -1, which can never equal the list size, so a reset is forced. A count
        /// lower than the list size means an instrument stopped being followed. Because the list
        /// starts empty, the first call with any followed instrument builds the timeline.
        /// </summary>
        protected void checkIfFollowingInstrumentsChanged()
        {
            int followingInstrumentsFound = 0;
            foreach (var instrument in musicPartManager.MusicSheet.Instruments)
            {
                if (instrument.Following)
                {
                    if (!followingInstruments.Contains(instrument))
                    {
                        followingInstrumentsFound = -1;
                        break;
                    }
                    else
                        followingInstrumentsFound++;
                }
            }
            if (followingInstrumentsFound != followingInstruments.Count)
                resetPossibleTones();
        }


        /// <summary>
        /// Returns the index of the last entry whose timestamp is not after the given one. For keys
        /// 0, 1/4 and 1/2 with timestamp 3/8, the first larger key is at 2, so the result is 1. A
        /// timestamp before the first key gives 0, a timestamp past the last key gives the last
        /// index, and an empty list gives -1.
        /// </summary>
        internal int getPossibleTonesIndexForTimestamp(Fraction timestamp)
        {

            for (int i = 0; i < possibleTones.Count; i++)
            {
                if (possibleTones[i].Key > timestamp)
                    return Math.Max(i - 1, 0);
            }
            return possibleTones.Count - 1;
        }


        #endregion

    }
}
