using System;
using System.Collections.Generic;
using SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.ExpectedTones;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.Algorithms.Comparison;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Parametrization;
using SolnoLor.Common.Statistics.Filter;

namespace SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing
{
    public class SearchWindow
    {
        private RunningMeanFilter hitMissCounter;
        private RunningMeanFilter validatingSearchModeHitMissCounter;

        private AbstractPlaybackSpeedCalculator playbackSpeedCalculator;
        // This variable contains references to those PersistentTones from the algorithm (i.e. 
        // parameter curIterationPersFrames of PitchDetection) that have lead to confirmation of the
        // score entry position. If there are more then one confirming PersistentTone for one
        // expected Tone these are appended successively.

        private List<List<PersistentTone>> confirmedTonesPersistentTones;

        // This is the position of the last but one ScoreEntry (Tonegroup), that hasn't been confirmed
        // by the listener, yet. The position (relative to the start marker) of this point will be 
        // between 1 and the total number of ScoreEntries. If the value of this variable is 2 for example
        // then the score entry marking TonegroupNumber==2 hasn't been confirmed, yet.


        private ScoreEntryPosition BeforeLastPosition;

        private double lastConfirmedTimeMs = 0;

        // This variable contains the number of succesfull score entry position confirms in a row until normal search mode begins again
        private int numEntriesToEndSearchMode;


        public SearchWindow(AbstractPlaybackSpeedCalculator playbackSpeedCalculator,
            List<KeyValuePair<Fraction, List<ExpectedTone>>> possibleTones, List<List<ExpectedTone>> openTones,
            List<List<ExpectedTone>> newTones, Parameters parameters, Fraction startPosition,
            FaultTolerantPredictingScoreFollower scoreFollower)
        {
            this.playbackSpeedCalculator = playbackSpeedCalculator;
            this.possibleTones = possibleTones;
            this.openTones = openTones;
            this.newTones = newTones;
            this.scoreFollower = scoreFollower;
            LastPosition = new ScoreEntryPosition(this, parameters.ScoreFollowing_MinPositionConfirmCount.Value,
                parameters.ScoreFollowing_MaxPositionConfirmCount.Value, 
                parameters.ScoreFollowing_MinPositionConfirmCountRatio.Value, openTones, newTones);
            ActualPosition = new ScoreEntryPosition(this, parameters.ScoreFollowing_MinPositionConfirmCount.Value,
                parameters.ScoreFollowing_MaxPositionConfirmCount.Value, 
                parameters.ScoreFollowing_MinPositionConfirmCountRatio.Value, openTones, newTones, LastPosition);
            NextPosition = new ScoreEntryPosition(this, parameters.ScoreFollowing_MinPositionConfirmCount.Value,
                parameters.ScoreFollowing_MaxPositionConfirmCount.Value, 
                parameters.ScoreFollowing_MinPositionConfirmCountRatio.Value, openTones, newTones, ActualPosition);
            StartPosition = new ScoreEntryPosition(this, parameters.ScoreFollowing_MinPositionConfirmCount.Value,
                parameters.ScoreFollowing_MaxPositionConfirmCount.Value, 
                parameters.ScoreFollowing_MinPositionConfirmCountRatio.Value, openTones, newTones);
            BeforeLastPosition = new ScoreEntryPosition(this, parameters.ScoreFollowing_MinPositionConfirmCount.Value,
                parameters.ScoreFollowing_MaxPositionConfirmCount.Value, 
                parameters.ScoreFollowing_MinPositionConfirmCountRatio.Value, openTones, newTones);
            hitMissCounter = new RunningMeanFilter(10);
            validatingSearchModeHitMissCounter = new RunningMeanFilter(10);
            numEntriesToEndSearchMode = parameters.ScoreFollowing_NumEntriesToEndSearchMode.Value;
            reset(startPosition);
        }

        // The start of the search window in relation to the start of the score

        public int Start { get; private set; }

        // The end of the search window in relation to the start of the score

        public int End { get; private set; }
        public ScoreEntryPosition ActualPosition { get; private set; }

        public ScoreEntryPosition NextPosition { get; private set; }

        public ScoreEntryPosition LastPosition { get; private set; }

        // This variable contains the position of the ScoreEntry (Tonegroup) at which the
        // search window originally poisitioned itself

        public ScoreEntryPosition StartPosition { get; private set; }

        // This variable contains the number of times the score entry position was not confirmed
        // since the last time it was confirmed

        public int MissCount { get; set; }

        public float HitToMissRatio => (float) hitMissCounter.Mean;

        public float ValidateSearchHitToMissRatio => (float) validatingSearchModeHitMissCounter.Mean;

        public double LastConfirmedTimeMs
        {
            get
            {
                return lastConfirmedTimeMs;
            }
            set
            {
                lastConfirmedTimeMs = value;
            }
        }

        // This variable contains possible tones being played in decreasing order of relevance, each with its respective note length
        private List<KeyValuePair<Fraction, List<ExpectedTone>>> possibleTones;

        private List<List<ExpectedTone>> openTones;
        private List<List<ExpectedTone>> newTones;

        // This variable contains the given timestamp of the violating score entry in Update
        private Fraction actualPositionEntryTimestamp;

        private FaultTolerantPredictingScoreFollower scoreFollower;

        public override string ToString()
        {
            string result =
                "Start = "
                + Start + ", End = " + End + "\nLastPosition: " + LastPosition + "\nActualPosition: " + ActualPosition +
                "\nNextPosition: " + NextPosition +
                "\nMissCount = " + MissCount +
                ", HitMissRatio = " + String.Format("{00:00.00}", hitMissCounter.Mean) +
                "\nValidationSearchHitMissRatio = " + String.Format("{00:00.00}", validatingSearchModeHitMissCounter.Mean);
            return result;
        }

        /// <returns>Returns a reference to the last score entry position</returns>
        public ScoreEntryPosition getLastPosition()
        {
            return LastPosition;
        }

        /// <summary>
        ///     This function is used to move the actual score entry position to the entry containing
        ///     the given score entry timestamp. If the actial position already is at or beyond the score entry
        ///     the function will do nothing. (NOTE: in this case it will return FALSE, which means the actual position
        ///     stayed the same)
        ///     Whenever the actual position is changed all search window positions are updated accordingly.
        /// </summary>
        /// <param name="positionEntryTimestamp"></param>
        /// <param name="curTimestamp"></param>
        /// <returns>TRUE if the position was changed or FALSE otherwise</returns>
        public bool moveToNextPositionIfNecessary(Fraction positionEntryTimestamp, AudioTimestamp curTimestamp)
        {
            bool hasSearchWindowPositionBeenChanged;
            int numberOfPositionShifts = 0;
            
            actualPositionEntryTimestamp = positionEntryTimestamp;

            hasSearchWindowPositionBeenChanged = true;
            while (hasSearchWindowPositionBeenChanged)
            {
                hasSearchWindowPositionBeenChanged = ActualPosition.EntryTimestamp < positionEntryTimestamp;
                if (!hasSearchWindowPositionBeenChanged)
                    break;

                hitMissCounter.addNewValue(ActualPosition.PositionConfirmed ? 0 : 1);

                if (ActualPosition.PositionConfirmed)
                {
                    scoreFollower.positionConfirmOccurred();
                }

                StartPosition.setNoteStates();
                LastPosition.setNoteStates();
                ActualPosition.setNoteStates();
                NextPosition.setNoteStates();

            
                // The confirm flag is read before the positions shift, because after the copy
                // ActualPosition holds the data of the former NextPosition.
                var prevActPosConfirmFlag = ActualPosition.PositionConfirmed;

                // The shift must run from the oldest slot to the newest: each copy reads the slot
                // that is overwritten next, so reversing the order would spread one position into
                // every slot.
                BeforeLastPosition.copyPositionAndConfirmData(LastPosition);
                LastPosition.copyPositionAndConfirmData(ActualPosition);
                ActualPosition.copyPositionAndConfirmData(NextPosition);
                // NextPosition is clamped to the last score entry, so at the end of the score it
                // repeats the same index instead of running past possibleTones.
                NextPosition.Position = Math.Min(NextPosition.Position + 1, possibleTones.Count - 1);
                NextPosition.setExpectedTonesAndTimestamp(possibleTones[NextPosition.Position], curTimestamp, scoreFollower.ConfirmThreshPlaybackSettings);
                numberOfPositionShifts++;


                //reset miss count if actual position is confirmed, else increment miss count
                if (prevActPosConfirmFlag == true &&
                    !(NextPosition.PositionConfirmed == true && NextPosition.UpdateDone == false))
                {
                    MissCount = 0;
                    Start = ActualPosition.Position;

                }
                else
                {
                    if (NextPosition.PositionConfirmed == false)
                    {
                        MissCount++;
                    }
                    else
                    {
                        // A confirm that jumped ahead to NextPosition still counts as a miss in
                        // the running mean, because the actual position itself was skipped.
                        hitMissCounter.addNewValue(1);

                        // The jumped-to confirm is consumed here so that the next shift does not
                        // treat it as a confirm a second time.
                        NextPosition.PositionConfirmed = false;
                        MissCount = 0;
                        Start = ActualPosition.Position;

                        // Single-tone groups and groups already passed to the speed calculator may
                        // need no further update; the check below decides whether they get one.
                        var updatedOrSingleTone =
                            (ActualPosition.UpdateDone) || (BeforeLastPosition.ExpectedTones.Count == 1) ||
                            (ActualPosition.ExpectedTones.Count == 1);

                        // The update is skipped only when the group has one tone or is already
                        // updated, has the same key as the group two slots back, and the skipped
                        // group has no confirms at all. This keeps a repeated note from feeding
                        // the same timing twice.
                        if (!updatedOrSingleTone ||
                            Math.Abs(BeforeLastPosition.ExpectedTones[0].FractionalKey - ActualPosition.ExpectedTones[0].FractionalKey) > 0.000001f ||
                            LastPosition.ConfirmCount > 0)
                        {
                            // Groups with nearly the same pitches as the group two slots back are
                            // left out, since their confirming tones cannot be told apart.
                            var testCondition = !expectedTonesAreEqual(BeforeLastPosition.ExpectedTones,
                                                        ActualPosition.ExpectedTones);
                            if (testCondition)
                            {
                                updatePlaybackSpeedCalculatorPositions(ActualPosition);
                                ActualPosition.UpdateDone = true;
                            }
                        }
                    }

                    
                }

                // After a shift the window covers only the actual entry and the one after it,
                // clamped to the last index.
                End = Math.Min(ActualPosition.Position + 1, possibleTones.Count - 1);

                // The new NextPosition slot starts with no confirms, even though its earlier data
                // came from copying.
                NextPosition.ConfirmCount = 0;
                NextPosition.UpdateDone = false;
                // With no misses the fallback start follows the actual position. After a single
                // miss it stays one entry back, and after more misses it does not move at all.
                if (MissCount == 0)
                {
                    StartPosition.copyPositionAndConfirmData(ActualPosition);
                }
                else if (MissCount == 1)
                {
                    StartPosition.copyPositionAndConfirmData(LastPosition);
                }
            }

            // The loop shifts until ActualPosition reaches positionEntryTimestamp. With entries at
            // 1/4, 2/4 and 3/4 and the actual entry at 1/4, a target of 3/4 gives two shifts and
            // returns true.
            return numberOfPositionShifts > 0;
        }

        public void setPossibleTones(List<KeyValuePair<Fraction, List<ExpectedTone>>> possibleTones,
            List<List<ExpectedTone>> openTones, List<List<ExpectedTone>> newTones)
        {
            this.possibleTones = possibleTones;
            this.openTones = openTones;
            this.newTones = newTones;
            LastPosition.setPossibleTones(openTones, newTones);
            ActualPosition.setPossibleTones(openTones, newTones);
            NextPosition.setPossibleTones(openTones, newTones);
            StartPosition.setPossibleTones(openTones, newTones);
            BeforeLastPosition.setPossibleTones(openTones, newTones);
        }

        public void reset(Fraction position)
        {
            // This finds the first entry whose timestamp is at or after the position. If there is
            // none, i equals possibleTones.Count.
            int i = 0;
            for (; i < possibleTones.Count; i++)
            {
                if (possibleTones[i].Key >= position)
                {
                    break;
                }
            }

            reset(i);
        }

        /// <summary>
        ///  This function resets the (SearchWindow) to its standard values.
        /// </summary>
        public void reset(int position)
        {
            Start = position;
            // End is clamped to the last index, but NextPosition below is not, so with a
            // single-entry score it points past the list.
            End = Math.Min(Start + 1, possibleTones.Count - 1);
            MissCount = 0;

            ActualPosition.reset();
            ActualPosition.Position = Start;
            NextPosition.reset();
            NextPosition.Position = ActualPosition.Position + 1;
            LastPosition.copyPositionAndConfirmData(ActualPosition);
            StartPosition.copyPositionAndConfirmData(ActualPosition);
            BeforeLastPosition.copyPositionAndConfirmData(ActualPosition);

            hitMissCounter.reset();
            validatingSearchModeHitMissCounter.reset();
            // The running means are filled with zeros, so both ratios start at 0 instead of
            // reacting to the first few values.
            for (int i = 0; i < numEntriesToEndSearchMode; i++)
            {
                hitMissCounter.addNewValue(0);
                validatingSearchModeHitMissCounter.addNewValue(0);
            }
        }

        /// <summary>
        ///     This function Is called when the algorithm is not in "following" state and it. is asked to recover
        /// </summary>
        /// <param name="position"></param>
        /// <param name="possibleTones"></param>
        /// <param name="curTimestamp"></param>        
        public int setPosition(int position, List<KeyValuePair<Fraction, List<ExpectedTone>>> possibleTones,
            AudioTimestamp curTimestamp)
        {
            // The returned count can be negative when the recovery position lies before the
            // current one.
            int incCount = position - ActualPosition.Position;
            Start = position;
            ActualPosition.Position = position;
            End = Math.Min(position + 1, possibleTones.Count - 1);
            ActualPosition.setExpectedTonesAndTimestamp(possibleTones[position], curTimestamp, scoreFollower.ConfirmThreshPlaybackSettings);
            ActualPosition.PositionConfirmed = false;
            // A ConfirmCount of 1 marks the recovered position as seen once but not confirmed.
            // scoreEntryPositionConfirmed uses a zero count to tell apart an actual position with
            // no hit.
            ActualPosition.ConfirmCount = 1;
            NextPosition.reset();
            NextPosition.Position = Math.Min(ActualPosition.Position + 1, possibleTones.Count - 1);
            NextPosition.setExpectedTonesAndTimestamp(possibleTones[NextPosition.Position], curTimestamp, scoreFollower.ConfirmThreshPlaybackSettings);
            // All trailing slots are collapsed onto the new position, so older history cannot
            // trigger a confirm behind it.
            LastPosition.copyPositionAndConfirmData(ActualPosition);
            BeforeLastPosition.copyPositionAndConfirmData(ActualPosition);
            StartPosition.copyPositionAndConfirmData(ActualPosition);
            return incCount;
        }

        public void widenSearchWindow(int searchWindowEnd)
        {
            // Only End changes here, clamped to the last score index. Start and the position slots
            // stay where they are.
            End = Math.Min(searchWindowEnd, possibleTones.Count - 1);
        }

        /// <summary>
        ///     This function orders the matching tones of the given position and, if confirm data is available,
        ///     passes the new tones at this position to the playback speed calculator
        /// </summary>
        /// <param name="scoreEntryPosition"></param>
        private void updatePlaybackSpeedCalculatorPositions(ScoreEntryPosition scoreEntryPosition)
        {
            setMatchingTonesForUpdate(scoreEntryPosition);

            if (scoreEntryPosition.HasConfirmData)
                playbackSpeedCalculator.updatePositions(newTones[scoreEntryPosition.Position]);
        }

        /// <summary>
        /// The group's tones are reordered so that tones with confirming input come first, in
        /// ascending distance between the predicted score time of their best persistent tone and
        /// their own score time. Tones with no confirming input keep their relative order after
        /// them.
        /// </summary>
        private void setMatchingTonesForUpdate(ScoreEntryPosition scoreEntryPosition)
        {
            if (scoreEntryPosition.ExpectedTones.Count == 0)
                return;

            var sortedObj = new List<AscendingCompObject<ExpectedTone>>();

            // ConfirmingTones is index-aligned with ExpectedTones, so this must run before
            // ExpectedTones is reordered.
            for (int i = 0; i < scoreEntryPosition.ConfirmingTones.Count; i++)
            {
                var pList = scoreEntryPosition.ConfirmingTones[i];
                if (pList.Count == 0)
                {
                    continue;
                }

                var eTone = scoreEntryPosition.ExpectedTones[i];
                eTone.MatchingPersistentTones.Clear();

                var sorted = new List<AscendingCompObject<PersistentTone>>();
                foreach (var pTone in pList)
                {
                    var pLength = playbackSpeedCalculator.getPredictedPosition(pTone.AlternativeStartTimeMs);
                    var diff = Math.Abs(pLength.RealValue - eTone.MusicTimestamp.RealValue);
                    sorted.Add(new AscendingCompObject<PersistentTone>(diff, pTone));
                }

                // The sort uses a list element as the comparer, as AscendingCompObject requires,
                // so the list must be non-empty; the empty-list check above guarantees that.
                sorted.Sort(sorted[0]);
                foreach (var obj in sorted)
                {
                    eTone.MatchingPersistentTones.Add(obj.obj);
                }

                // Each expected tone is ranked by the distance of its closest persistent tone.
                sortedObj.Add(new AscendingCompObject<ExpectedTone>(sorted[0].value, eTone));
            }

            if (sortedObj.Count == 0)
            {
                return;
            }

            // A copy is taken before clearing, because ExpectedTones may be shared by reference
            // with other slots after copyPositionAndConfirmData.
            var otherExpectedTones = new List<ExpectedTone>(scoreEntryPosition.ExpectedTones);
            scoreEntryPosition.ExpectedTones.Clear();
            sortedObj.Sort(sortedObj[0]);
            foreach (var obj in sortedObj)
            {
                scoreEntryPosition.ExpectedTones.Add(obj.obj);
            }


            foreach (var obj in otherExpectedTones)
            {
                if (!scoreEntryPosition.ExpectedTones.Contains(obj))
                {
                    scoreEntryPosition.ExpectedTones.Add(obj);
                }
            }

            scoreEntryPosition.HasConfirmData = true;
        }

        private bool expectedTonesAreEqual(List<ExpectedTone> scoreEntry1expectedTones,
            List<ExpectedTone> scoreEntry2expectedTones)
        {
            var diff = AbstractScoreFollower.CalculatePitchDifferenceScore(scoreEntry1expectedTones, scoreEntry2expectedTones);
            // Pitch difference scores below 0.5 count as the same tone group.
            return diff < 0.5;
        }


        internal void scoreEntryPositionConfirmed(ScoreEntryPosition confirmedPosition, List<ExpectedTone> confirmedTones,
            AudioTimestamp curTimestamp)
        {
            // A confirm without tones carries no timing, so nothing is passed on.
            if (confirmedTones == null)
            {
                return;
            }


            //Test if actual position could be confirmed
            //Actual position is confirmed in each iteration for simple ScoreFollower

            if (confirmedPosition == ActualPosition)
            {
                ActualPosition.UpdateDone = true;
                //Reset next pos (fixes shift backwards caused by last confirm)
                NextPosition.ConfirmCount = 0;
            }


            //Test if lastPosition could be confirmed
            //Note: This may occur if actual position is confirmed false, but ConfirmCount > thresh and last pos is uncofirmed otherwise

            else if (confirmedPosition == LastPosition)
            {
                LastPosition.UpdateDone = true;

                ActualPosition.ConfirmCount = 0;
                NextPosition.ConfirmCount = 0;
                MissCount = 0;

                StartPosition.copyPositionAndConfirmData(ActualPosition);
                Start = ActualPosition.Position;
            }

            //Test if startPosition could be confirmed
            else if (confirmedPosition == StartPosition)
            {
                StartPosition.UpdateDone = true;
                // ConfirmCount is a float, so zero is tested with a tolerance. A zero count means
                // the actual position had no hit while the start position did, so the window falls
                // back to the start position.
                if (Math.Abs(ActualPosition.ConfirmCount - 0) < 1e-07f)
                {
                    //Note: This occurs only when actual position failed to confirm a hit and start position has confirmed it
                    //      For already updated start positions the current algorithm will not update below the current actual position!
                    ActualPosition.copyPositionAndConfirmData(StartPosition);
                    NextPosition.reset();
                    NextPosition.Position = Math.Min(StartPosition.Position + 1, possibleTones.Count - 1);
                    // NextPosition is clamped to the last score entry, as in the shift loop.
                    NextPosition.setExpectedTonesAndTimestamp(possibleTones[NextPosition.Position], curTimestamp, scoreFollower.ConfirmThreshPlaybackSettings);
                    End = NextPosition.Position;
                }
            }

            //Test if nextPosition could be confirmed
            //Note: This occurs only if previous positions are not confirmed
            else if (confirmedPosition == NextPosition)
            {
                //check if confirmed position is valid
                if (!expectedTonesAreEqual(NextPosition.ExpectedTones, ActualPosition.ExpectedTones) &&
                    !expectedTonesAreEqual(NextPosition.ExpectedTones, LastPosition.ExpectedTones) &&
                    !expectedTonesAreEqual(NextPosition.ExpectedTones, BeforeLastPosition.ExpectedTones) &&
                    (!expectedTonesAreEqual(NextPosition.ExpectedTones, StartPosition.ExpectedTones) || MissCount == 0))
                {
                    NextPosition.UpdateDone = true;
                }
                else
                {
                    // Do not change anything if the position corresponding to a violating score entry has already been confirmed

                    if (actualPositionEntryTimestamp <= possibleTones[ActualPosition.Position].Key)
                    {
                        confirmedTonesPersistentTones = new List<List<PersistentTone>>();
                        foreach (var expectedTone in confirmedTones)
                        {
                            confirmedTonesPersistentTones.Add(new List<PersistentTone>(expectedTone.MatchingPersistentTones));
                        }

                        return;
                    }
                }
            }


            updatePlaybackSpeedCalculatorPositions(confirmedPosition);
        }
    }
}
