using System;
using System.Collections.Generic;
using SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.ExpectedTones;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing
{
    /// <summary>
    /// This is one slot of the search window: a score entry index, its expected tones and the
    /// confirm counts gathered against it.
    /// </summary>
    public class ScoreEntryPosition
    {
        // This is the position of the last ScoreEntry (Tonegroup), that hasn't been confirmed
        // by the listener, yet. The position (relative to the start marker) of this point will be 
        // between 1 and the total number of ScoreEntries. If the value of this variable is 2 for example
        // then the score entry marking TonegroupNumber==2 hasn't been confirmed, yet.

        private int minConfirmCount;

        private float confirmCountRatio;
        private int maxConfirmCount;

        private SearchWindow parent;


        // This variable contains references to those PersistentTones from the algorithm (i.e. 
        // parameter curIterationPersFrames of PitchDetection) that have lead to confirmation of the
        // score entry position. If there are more then one confirming PersistentTone for one
        // expected Tone these are appended successively.

        // This variable contains references to the expected Tones of the tonegroup at the current position

        private List<List<ExpectedTone>> openTones;
        private List<List<ExpectedTone>> newTones;

        /// <summary>
        /// predecessor is stored but never read in the shown code.
        /// </summary>
        private ScoreEntryPosition predecessor;

        public ScoreEntryPosition(SearchWindow parent, int minConfirmCount, int maxConfirmCount, float confirmCountRatio, List<List<ExpectedTone>> openTones, List<List<ExpectedTone>> newTones, ScoreEntryPosition predecessor)
            : this(parent, minConfirmCount, maxConfirmCount, confirmCountRatio, openTones, newTones)
        {
            this.predecessor = predecessor;
        }


        public ScoreEntryPosition(SearchWindow parent, int minConfirmCount, int maxConfirmCount, float confirmCountRatio, List<List<ExpectedTone>> openTones, List<List<ExpectedTone>> newTones)
        {
            this.parent = parent;
            this.minConfirmCount = minConfirmCount;
            this.maxConfirmCount = maxConfirmCount;
            this.confirmCountRatio = confirmCountRatio;
            this.openTones = openTones;
            this.newTones = newTones;
            ConfirmingTones = new List<List<PersistentTone>>();
            reset();
        }

        public int Position { get; set; }

        public bool PositionConfirmed { get; set; }

        // This timestamp is the entry timestamp of the tonegroup

        public Fraction EntryTimestamp { get; private set; }

        public List<ExpectedTone> ExpectedTones { get; private set; }


        public List<List<PersistentTone>> ConfirmingTones { get; private set; }

        public bool HasConfirmData { get; set; }

        // This is a counter for how many times the position has been confirmed by the
        // listener

        public float ConfirmCount { get; set; }

        // This is the threshold for how many times the listener must have confirmed the
        // position.

        public int ConfirmCountThresh { get; set; }

        public bool UpdateDone { get; set; }

        public bool ConfirmedByValidatingSearchMode { get; set; }


        public override string ToString()
        {
            int numberTones = 0;
            foreach (var pTones in ConfirmingTones)
            {
                numberTones += pTones.Count;
            }

            float timestamp = 0;
            if(EntryTimestamp != null)
                timestamp = EntryTimestamp.RealValue;

            string res =
                "Position = " + Position + 
                ", Timestamp = " + String.Format("{00:00.00}", timestamp) +
                ", ConfirmCount = " + ConfirmCount + 
                ", ConfirmThresh = " + ConfirmCountThresh + 
                ", numberConfirmingTones = " + numberTones + 
                ", PositionConfirmed = " + PositionConfirmed +
                ", UpdateDone = " + UpdateDone +
                ", ConfirmedByValidatingSearchMode = " + ConfirmedByValidatingSearchMode;
            return res;
        }


        public void setExpectedTonesAndTimestamp(KeyValuePair<Fraction, List<ExpectedTone>> expectedTones,
            AudioTimestamp curTimestamp, PlaybackSettings curSpeedPlaybackSettings)
        {
            // ExpectedTones is a new list, while EntryTimestamp comes from the key. Position must
            // already be set, because newTones is indexed by it below.
            ExpectedTones = new List<ExpectedTone>(expectedTones.Value);
            EntryTimestamp = expectedTones.Key;

            // Clear the list of confirming tones and set it to an empty list for each expected tone
            // at this position

            ConfirmingTones.Clear();
            for (int i = 0; i < ExpectedTones.Count; i++)
            {
                ConfirmingTones.Add(new List<PersistentTone>());
            }

            //calc max length of newTones at this position

            float maxLength = 0;
            foreach (var tone in newTones[Position])
            {
                if (tone.Length.RealValue > maxLength)
                {
                    maxLength = tone.Length.RealValue;
                }
            }

            ConfirmCountThresh = calcConfirmCountThresh(curTimestamp, maxLength, curSpeedPlaybackSettings);
            HasConfirmData = false;
        }

        public void setPossibleTones(List<List<ExpectedTone>> openTones, List<List<ExpectedTone>> newTones)
        {
            this.openTones = openTones;
            this.newTones = newTones;
        }

        // This function resets variables to the start values

        public void reset()
        {
            Position = 0;
            PositionConfirmed = false;
            EntryTimestamp = null;
            ConfirmCount = 0;
            UpdateDone = false;
            ConfirmingTones.Clear();
            if (ExpectedTones != null)
            {
                ExpectedTones.Clear();
            }

            HasConfirmData = false;
            ConfirmedByValidatingSearchMode = false;
        }

        // Confirms this score entry position and marks the position reached if the value
        // of the ConfirmCount variable is over a certain threshold

        public void confirmPosition(List<ExpectedTone> confirmedTones, AudioTimestamp curTimestamp, PlaybackSettings curSpeedPlaybackSettings)
        {
            confirmPosition(confirmedTones, 1, curTimestamp, curSpeedPlaybackSettings);
        }

        public void confirmPosition(List<ExpectedTone> confirmedTones, float increment, AudioTimestamp curTimestamp, PlaybackSettings curSpeedPlaybackSettings)
        {
            // ConfirmCount is a float, so fractional increments add up partial evidence.
            ConfirmCount += increment;
            if (confirmedTones != null)
            {
                // Add a reference to the PersistentTone that has lead to confirmation of the expected
                // tone to its respective list of confirming PersistentTones
                for (int i = 0; i < confirmedTones.Count; i++)
                {
                    for (int j = 0; j < ConfirmingTones.Count; j++)
                    {
                        // Matching is by reference, so confirmedTones must contain the same
                        // ExpectedTone objects held in this slot.
                        if (confirmedTones[i] == ExpectedTones[j])
                        {
                            foreach (var pTone in confirmedTones[i].MatchingPersistentTones)
                            {
                                if (!ConfirmingTones[j].Contains(pTone))
                                {
                                    ConfirmingTones[j].Add(pTone);
                                }
                            }
                        }
                    }
                }
            }


            //Increment confirmCounter for each elem in confirmedTones as well as testing whether an expectedTone is confirmed

            if (confirmedTones != null)
            {
                foreach (ExpectedTone expectedTone in confirmedTones)
                {
                    expectedTone.ConfirmingTones.AddRange(expectedTone.MatchingPersistentTones);
                    expectedTone.ConfirmCount++;

                    // Each tone is confirmed by its own length-based threshold, separate from the
                    // threshold for the whole group.
                    if (expectedTone.ConfirmCount > calcConfirmCountThresh(curTimestamp, expectedTone.Length.RealValue, curSpeedPlaybackSettings))
                    {
                        expectedTone.Confirmed = true;
                    }
                }
            }

            // LastConfirmedTimeMs is updated on every call at or over the threshold. The parent
            // callback runs only once per slot, and it runs before PositionConfirmed is set.
            if (ConfirmCount >= ConfirmCountThresh)
            {
                parent.LastConfirmedTimeMs = curTimestamp.alternativeStartTimeMs;
                if (PositionConfirmed == false)
                {
                    parent.scoreEntryPositionConfirmed(this, confirmedTones, curTimestamp);
                    PositionConfirmed = true;
                }
            }
        }

        public void copyPositionAndConfirmData(ScoreEntryPosition scoreEntryPosition)
        {
            Position = scoreEntryPosition.Position;
            PositionConfirmed = scoreEntryPosition.PositionConfirmed;
            EntryTimestamp = scoreEntryPosition.EntryTimestamp;
            ConfirmCount = scoreEntryPosition.ConfirmCount;
            UpdateDone = scoreEntryPosition.UpdateDone;
            // ExpectedTones is shared by reference and not copied. ConfirmingTones gets a new
            // outer list, but the inner lists are still shared.
            ExpectedTones = scoreEntryPosition.ExpectedTones;
            ConfirmingTones =
                new List<List<PersistentTone>>(scoreEntryPosition.ConfirmingTones);
            ConfirmCountThresh = scoreEntryPosition.ConfirmCountThresh;
            HasConfirmData = scoreEntryPosition.HasConfirmData;
            ConfirmedByValidatingSearchMode = scoreEntryPosition.ConfirmedByValidatingSearchMode;
        }

        public void setNoteStates()
        {
            if (AbstractScoreFollower.ColorNotesWhileFollowing)
            {
                foreach (var expectedTone in ExpectedTones)
                {
                    if (expectedTone.Confirmed)
                    {
                        expectedTone.Note.State = global::MusicalScore.Enums.NoteState.Recognized;
                    }
                    else
                    {
                        expectedTone.Note.State = global::MusicalScore.Enums.NoteState.Unrecognized;
                    }
                }
            }
        }

        private int calcConfirmCountThresh(AudioTimestamp curTimestamp, float noteDurationInFraction,
            PlaybackSettings currentSpeedSettings)
        {
            double currentNoteTimeDurationInMilliseconds = currentSpeedSettings.getDurationInMilliseconds(noteDurationInFraction);
            // The threshold is the note duration in analysis steps, scaled by the ratio and
            // clamped to the range from minConfirmCount to maxConfirmCount. For example, a 500 ms
            // note with 10 ms steps and a ratio of 0.2 gives 10, limited by the two bounds.
            int confirmCountThresh = Math.Min(maxConfirmCount, 
                                                Math.Max((int) ((currentNoteTimeDurationInMilliseconds /curTimestamp.incrementStepLengthMs)*confirmCountRatio),minConfirmCount));
            return confirmCountThresh;
        }
    }
}
