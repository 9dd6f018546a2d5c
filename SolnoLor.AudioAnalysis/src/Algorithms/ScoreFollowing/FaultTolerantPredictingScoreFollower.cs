/*
 * Follows a live performance through a musical score by matching tones detected in the audio
 * against the tones the score expects at each position. doScoreFollowing is the per-frame entry
 * point. It first predicts the score position from the playback speed calculator. In normal mode
 * it then checks the expected tones at a few search-window positions and confirms the first one
 * that matches. When speed or miss statistics look wrong it switches to a search mode that scans a
 * widened window instead. A running key-shift estimate is shared by all matching steps, and a
 * small state machine decides whether that shift is trusted or must be re-checked with a reverse
 * search from the start position.
 */
using System;
using System.Collections.Generic;
using SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing;
using SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.ExpectedTones;
using SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.Search;
using SolnoLor.AudioAnalysis.Algorithms.ToneFinding;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.Collections;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Parametrization;
using SolnoLor.Common.Statistics.Filter;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.MusicParts;

namespace SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing
{
    public class FaultTolerantPredictingScoreFollower : AbstractScoreFollower
    {
        private Parameters parameters;
        private Fraction lastScorePosition;
        private AbstractPlaybackSpeedCalculator playbackSpeedCalculator;

        private SearchMode searchMode;
        /// <summary>
        /// Remembers recently seen persistent tones, up to 200, so that each frame can tell which
        /// of its valid tones are new; only those new tones are passed on to the search mode.
        /// </summary>
        protected RingBuffer<PersistentTone> persistentToneHistory = new RingBuffer<PersistentTone>(200);
        private int numMissedForSearchModeSwitch = 3;
        private int maxSearchWidth = 10;
        private float maxSearchWidthInMeasures = 5f;

        internal PlaybackSettings ConfirmThreshPlaybackSettings { get; private set; }

        internal FollowingMode CurrentFollowingMode
        {
            get { return followingMode; }
            set { switchFollowingMode(value); }
        }

        internal SearchWindow SearchWindow
        {
            get { return searchWindow; }
        }

        internal List<KeyValuePair<Fraction, List<ExpectedTone>>> PossibleTones
        {
            get { return possibleTones; }
        }

        internal List<List<ExpectedTone>> OpenTones
        {
            get { return openTones; }
        }

        internal List<List<ExpectedTone>> NewTones
        {
            get { return newTones; }
        }

        internal RingBuffer<PersistentTone> LastPersistentTones
        {
            get { return persistentToneHistory; }
        }

        internal Fraction PrecisePosition
        {
            get { return estimatedPosition; }
        }

        /// <summary>
        /// Averages the observed offset in fractional keys between played and written tones over
        /// the last 30 matched tones; keyShift only takes this mean once all 30 slots are filled,
        /// so early matches alone cannot move it.
        /// </summary>
        private RunningMeanFilter averageKeyShift = new RunningMeanFilter(30);
        private float pipelineDataValidationWeight = 0.5f;

        private float byTonePipelineDataValitationThresh = 0.3f;

        private float hitToMissRatioThreshold = 0.5f;

        public static bool UseNewFormula = true;

        /// <summary>
        /// The order matters here: the expected-tone lists must be built before the search window
        /// is created and widened, because both index into them.
        /// </summary>
        public FaultTolerantPredictingScoreFollower(MusicPartManager musicPartManager, PlaybackSettings playbackSettings, HistoryMaker historyMaker, Fraction startPosition, Parameters parameters) : base(musicPartManager, playbackSettings, historyMaker, startPosition)
        {
            this.parameters = parameters;
            this.startPosition = startPosition;
            playbackSpeedCalculator = new SimplePlaybackSpeedCalculator(playbackSettings, (uint)parameters.ScoreFollowing_MaxNumberOfTonesForPositionUpdate.Value);

            searchMode = new SearchMode(parameters, this, playbackSettings, playbackSpeedCalculator);

            foreach (Instrument following in musicPartManager.MusicSheet.Instruments)
            {
                if (following.Following)
                    followingInstruments.Add(following);
            }

            ConfirmThreshPlaybackSettings = playbackSpeedCalculator.PlaybackSettings;
            createPossibleTones();

            maxSearchWidth = parameters.ScoreFollowing_MaxSearchWidth.Value;
            maxSearchWidthInMeasures = parameters.ScoreFollowing_MaxSearchWidthInMeasures.Value;

            searchWindow = new SearchWindow(playbackSpeedCalculator, possibleTones, openTones, newTones, parameters, startPosition, this);
            // getMaxSearchWindowWidth indexes possibleTones[position], so the window is only
            // widened when the score produced at least one expected-tone entry.
            if (possibleTones.Count > 0)
                searchWindow.widenSearchWindow(getMaxSearchWindowWidth(searchWindow.Start));

            estimatedPosition = Fraction.createFromFraction(startPosition);
            if (possibleTones.Count > 1)
                predictedSheetPosition = Fraction.createFromFraction(possibleTones[searchWindow.Start].Key);
            else
                predictedSheetPosition = Fraction.createFromFraction(startPosition);

            numMissedForSearchModeSwitch = parameters.ScoreFollowing_NumConsecutivelyMissedEntriesForSearchModeSwitch.Value;

            lastScorePosition = Fraction.createFromFraction(predictedSheetPosition);
        }

        public override AbstractPlaybackSpeedCalculator getPlaybackSpeedCalculator()
        {
            return playbackSpeedCalculator;
        }

        /// <summary>
        /// Per-frame step. The position estimate and the mode checks run before any matching, so a
        /// frame that triggers a switch to search mode is handled by the search branch in the same
        /// call.
        /// </summary>
        protected override void doScoreFollowing(AudioTimestamp validTonesTimestamp, List<PersistentTone> validTones)
        {
            // Only tones not already in the history count as new; the normal-mode matching below
            // still uses the full validTones list.
            List<PersistentTone> newTones = new List<PersistentTone>();
            foreach (var tone in validTones)
            {
                if (!persistentToneHistory.Contains(tone))
                {
                    persistentToneHistory.Add(tone);
                    newTones.Add(tone);
                }
            }

            estimateFollowerPosition(validTonesTimestamp);

            int predictedSheetPositionTonesIndex = getPossibleTonesIndexForTimestamp(estimatedPosition);
            if (followingMode == FollowingMode.NormalFollowing)
                searchWindow.moveToNextPositionIfNecessary(possibleTones[predictedSheetPositionTonesIndex].Key, validTonesTimestamp);
            // Leaves normal following when the current tempo is outside the search mode's bounds
            // or jumps away from the recent tempo history; switching to a non-normal mode also
            // resets the speed calculator.
            if (followingMode == FollowingMode.NormalFollowing &&
                (!searchMode.speedWithinBounds(playbackSpeedCalculator.PlaybackSettings)
                || !speedHistoryOkay()))
            {
                switchFollowingMode(FollowingMode.SearchFollowing);
            }
            if (followingMode == FollowingMode.NormalFollowing && (searchWindow.MissCount >= numMissedForSearchModeSwitch || searchWindow.HitToMissRatio > hitToMissRatioThreshold))
            {
                switchFollowingMode(FollowingMode.SearchFollowing);
            }
            if (followingMode == FollowingMode.NormalFollowing)
            {
                if (validTones == null || validTones.Count == 0)
                    return;
                // Each window position is cross-checked once by the search mode, using a range of
                // 2 entries either side of the actual position and only the current tempo. Its top
                // score must beat the threshold, which is 2.5 or the search mode's own threshold
                // when UseNewFormula is set.
                if (!searchWindow.ActualPosition.ConfirmedByValidatingSearchMode)
                {
                    List<SearchPositionResult> results = new List<SearchPositionResult>();
                    List<PlaybackSettings> settings = new List<PlaybackSettings>();
                    settings.Add(playbackSpeedCalculator.PlaybackSettings);
                    int offset = 2;
                    float threshold = 2.5f;
                    if (UseNewFormula)
                        threshold = SearchMode.PositionScoreThres;
                    searchMode.searchPosition(new int[] { searchWindow.ActualPosition.Position }, false, validTonesTimestamp, offset, offset, validTones, settings, ref results);
                    if (results.Count > 0 && results[0].Score > threshold)
                    {
                        searchWindow.ActualPosition.ConfirmedByValidatingSearchMode = true;
                    }
                }
                // Fallback cascade. It tries the actual position, then the last position once at
                // least one miss occurred, then the start position after two or more misses, then
                // the next position if the window end is still inside the score. If all of these
                // fail, the pipeline check is tried on the actual and then the next position's
                // tones, with a reduced confirmation weight.
                PossibleMatch curMatch = null;
                if (searchWindow.ActualPosition.Position < possibleTones.Count)
                {
                    if (!checkForMatchAndCreateEntry(validTones, validTonesTimestamp, ref curMatch, searchWindow.ActualPosition))
                    {
                        if (searchWindow.MissCount <= 0 || !checkForMatchAndCreateEntry(validTones, validTonesTimestamp, ref curMatch, searchWindow.getLastPosition()))
                        {
                            if (searchWindow.MissCount < 2 || !checkForMatchAndCreateEntry(validTones, validTonesTimestamp, ref curMatch, searchWindow.StartPosition)) {
                                if (searchWindow.End < possibleTones.Count && !checkForMatchAndCreateEntry(validTones, validTonesTimestamp, ref curMatch, searchWindow.NextPosition)) {
                                    if (validateTonesWithPipelineData(possibleTones[searchWindow.ActualPosition.Position].Value, null)) {
                                        searchWindow.ActualPosition.confirmPosition(null, pipelineDataValidationWeight, validTonesTimestamp, ConfirmThreshPlaybackSettings);
                                    } else if (validateTonesWithPipelineData(possibleTones[searchWindow.NextPosition.Position].Value, null)) {
                                        searchWindow.NextPosition.confirmPosition(null, pipelineDataValidationWeight, validTonesTimestamp, ConfirmThreshPlaybackSettings);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // The prediction uses the maximum-speed settings, so the window is widened to the
                // furthest entry reachable at that speed, but never past the width limit and never
                // before the window start.
                Fraction pos = playbackSpeedCalculator.getPredictedPosition(validTonesTimestamp, searchMode.PbSpeedMod.MaxSpeedPlaybackSettings);
                if (pos == null)
                    searchWindow.widenSearchWindow(getMaxSearchWindowWidth(searchWindow.Start));
                else
                {
                    searchWindow.widenSearchWindow(Math.Min(getMaxSearchWindowWidth(searchWindow.Start), Math.Max(getPossibleTonesIndexForTimestamp(pos), searchWindow.Start)));
                }

                searchModeTones.Clear();
                searchModeTones.AddRange(newTones);
                // The search is told whether the key shift is currently being re-checked
                // (ValidatingMinusOne) or has not been checked at all (Unknown).
                bool keyShiftMinus1 = keyShiftState == KeyShiftValidationState.ValidatingMinusOne;
                bool keyShiftAdded = keyShiftState == KeyShiftValidationState.Unknown;
                searchMode.performSearch(searchModeTones, validTonesTimestamp, keyShiftMinus1, keyShiftAdded);
            }
        }

        List<PersistentTone> lastAddedTones = new List<PersistentTone>();

        /// <summary>
        /// Confirms searchWindowPosition when enough expected tones match. A match is recomputed
        /// unless curMatch already has a ratio of exactly 1. Each matched diff plus the key shift
        /// used for matching gives the absolute offset: with keyShift 1, a written key of 60 and a
        /// played key of 61.2, the diff is 0.2 and 1.2 is fed to the average.
        /// </summary>
        private bool checkForMatchAndCreateEntry(List<PersistentTone> persistentTones, AudioTimestamp timestamp, ref PossibleMatch curMatch, ScoreEntryPosition searchWindowPosition)
        {
            var tones = possibleTones[searchWindowPosition.Position];
            if (curMatch == null || (Math.Abs(curMatch.ratio - 1f) > 1e-07f))
            {
                curMatch = matchTones(tones, persistentTones);
                if (curMatch.ratio < parameters.ScoreFollowing_ExpectedToPersistentTonesMatchRatio.Value)
                {
                    return false;
                }
            }

            foreach (float diff in curMatch.matchDiff)
            {
                if (diff < float.MaxValue)
                {
                    averageKeyShift.addNewValue((diff + curMatch.UsedKeyShift));
                }
            }
            if (averageKeyShift.bufferFilled())
            {
                keyShift = (float)averageKeyShift.Mean;
            }
            // Only expected tones that got a persistent tone in matchTones are passed as
            // confirmed; overtones found through pipeline data count toward the ratio but are not
            // in this list.
            searchWindowPosition.confirmPosition(curMatch.getConfirmedExpectedTones(), timestamp, ConfirmThreshPlaybackSettings);
            // Copies the harmonic orders found in matchTones onto each persistent tone, replacing
            // any list it already had.
            foreach (var splitRequest in curMatch.OvertoneSplitRequests)
            {
                splitRequest.Key.OvertoneSplitRequests = splitRequest.Value;
            }
            return true;
        }

        /// <summary>
        /// Counts how many expected tones are present in the current pipeline data, after shifting
        /// each by keyShift. It first looks at the harmonics of confirmed persistent tones within a
        /// quarter tone, and then falls back to the tone finder. It returns true when at least 30%
        /// are found: 1 of 3 gives 0.33 and passes. An empty list gives 0/0, which is NaN, and so
        /// returns false.
        /// </summary>
        private bool validateTonesWithPipelineData(List<ExpectedTone> tonesToMatch, PossibleMatch match)
        {
            int matches = 0;
            // Converts the key shift in semitones into a frequency factor, e.g. a shift of 12
            // doubles the frequency.
            double keyRatio = Math.Pow(2, (double)keyShift / 12);
            foreach (var tone in tonesToMatch)
            {
                double frequency = tone.Frequency * keyRatio;

                float key = tone.FractionalKey + keyShift;

                double maxFreq = frequency * Parameters.quartertoneUpRatio, minFreq = frequency * Parameters.quartertoneDownRatio;
                bool foundTone = false;
                foreach (var persToneAndTone in pipelineData.ConfirmedPersistentTones)
                {
                    Tone pipelineTone = persToneAndTone.tone;
                    float toneFreq = pipelineTone.Frequency;
                    for (int k = 0; k < pipelineTone.Harmonics.Count; k++)
                    {
                        // Each harmonic's frequency is the tone's frequency times its order. The
                        // scan of a tone's harmonics stops at the first harmonic above the
                        // quarter-tone window.
                        float harmonicFrequency = toneFreq * pipelineTone.Harmonics[k].Order;
                        if (harmonicFrequency > maxFreq) break;
                        else if (harmonicFrequency >= minFreq && harmonicFrequency <= maxFreq)
                        {
                            if (match != null)
                            {
                                // A hit on a harmonic above the fundamental means the persistent
                                // tone may contain a second, higher tone; the order is recorded so
                                // the persistent tone can later be asked to split it off.
                                if (pipelineTone.Harmonics[k].Order > 1)
                                {//overtone matches
                                    if (match.OvertoneSplitRequests.ContainsKey(persToneAndTone.PersistentTone))
                                    {
                                        match.OvertoneSplitRequests[persToneAndTone.PersistentTone].Add(pipelineTone.Harmonics[k].Order);
                                    }
                                    else
                                    {
                                        var overtoneSplitRequests = new List<int>();
                                        match.OvertoneSplitRequests.Add(persToneAndTone.PersistentTone, overtoneSplitRequests);
                                        overtoneSplitRequests.Add(pipelineTone.Harmonics[k].Order);
                                    }
                                }
                                // Setting matchDiff below float.MaxValue marks the tone as matched
                                // for calcMatchRatio; this diff is an absolute value, unlike the
                                // signed one from matchTones.
                                for (int i = 0; i < match.tones.Value.Count; i++)
                                {
                                    if (tone == match.tones.Value[i])
                                    {
                                        match.matchDiff[i] = Math.Abs(key - Pitch.calcFractionalKey(harmonicFrequency));
                                    }
                                }
                            }
                            matches++;
                            foundTone = true;
                            break;
                        }
                    }
                    if (foundTone) break;
                }


                if (!foundTone)
                {
                    // If no confirmed tone covers the expected key, the raw pipeline data is
                    // searched for a tone at that key. The result is accepted only with confidence
                    // above 200 and a fundamental pull under 0.5 in magnitude.
                    Tone expectedTone = Tone.getPredictedTone(key, parameters.PeakFinder_HighFrequencyLimit.Value);
                    float confidence, fundamentalPull;
                    Tone toneToCheck = AbstractToneFinder.FindTone(pipelineData, expectedTone, out confidence, out fundamentalPull);
                    if (toneToCheck != null && confidence > 200.0f && Math.Abs(fundamentalPull) < 0.5)
                    {
                        if (match != null)
                        {
                            for (int i = 0; i < match.tones.Value.Count; i++)
                            {
                                if (tone == match.tones.Value[i])
                                {
                                    match.matchDiff[i] = Math.Abs(key - Pitch.calcFractionalKey(toneToCheck.Frequency));
                                }
                            }
                        }
                        matches++;
                        foundTone = true;
                    }
                }


            }
            return (float)matches / (float)tonesToMatch.Count >= byTonePipelineDataValitationThresh;
        }

        /// <summary>
        /// Returns false and leaves the estimates unchanged when the speed calculator has no
        /// prediction. The flag for a switch back from search mode is consumed on every call, even
        /// that one.
        /// </summary>
        internal bool estimateFollowerPosition(AudioTimestamp timestamp)
        {
            double durationInMs = parameters.History_PToneSurvivalTimeWithoutUpdate.Value + timestamp.lengthMs;
            Fraction newPosition = playbackSpeedCalculator.getPredictedPosition(timestamp);
            bool switchBack = switchFromSearchToNormal;
            switchFromSearchToNormal = false;
            if (playbackSpeedCalculator.ConfirmedPosition != null)
                lastScorePosition = playbackSpeedCalculator.ConfirmedPosition;
            if (newPosition == null) return false;
            estimatedPosition = newPosition;            // Predicted position
            Fraction lastPos = Fraction.createFromFraction(estimatedPosition), lastSheetPos = predictedSheetPosition;
            // The sheet position is pushed ahead of the estimate by the tone survival time plus
            // this frame's length, converted to note duration at the current tempo.
            lastPos.add(playbackSpeedCalculator.PlaybackSettings.getDurationAsNoteDuration(durationInMs));

            predictedSheetPosition = Fraction.createFromFraction(lastPos);

            // The predicted sheet position never moves backward, except on the first estimate
            // after search mode handed control back with a new position.
            if (predictedSheetPosition.RealValue < lastSheetPos.RealValue && !switchBack) 
                predictedSheetPosition = Fraction.createFromFraction(lastSheetPos);

            // While searching, the prediction is capped at the score position of the window end,
            // clamped to the last entry.
            if ((followingMode == FollowingMode.SearchFollowing || followingMode == FollowingMode.ReverseSearchFollowing) && (predictedSheetPosition.RealValue > possibleTones[Math.Min(searchWindow.End, possibleTones.Count - 1)].Key.RealValue))
            {
                predictedSheetPosition = Fraction.createFromFraction(possibleTones[Math.Min(searchWindow.End, possibleTones.Count - 1)].Key);
            }

            return true;
        }


        List<PersistentTone> searchModeTones = new List<PersistentTone>();
        /// <summary>
        /// While the key shift is being re-checked, it counts as valid after this many position
        /// confirmations (see positionConfirmOccurred).
        /// </summary>
        int keyShiftConfirmCount = 0;
        int keyShiftConfirmCountThresh = 10;
        float lastKeyShift = 0.0f;

        /// <summary>
        /// Assigns each persistent tone to the closest expected tone within HalftoneCompare after
        /// subtracting keyShift. The MatchingPersistentTones lists on the expected tones are
        /// cleared first, since getConfirmedExpectedTones reads them. Several persistent tones can
        /// land on one expected tone; the last one's diff is kept.
        /// </summary>
        private PossibleMatch matchTones(KeyValuePair<Fraction, List<ExpectedTone>> tonesToMatch, List<PersistentTone> lastTimestepTones)
        {
            foreach (var tone in tonesToMatch.Value)
            {
                tone.MatchingPersistentTones.Clear();
            }
            PossibleMatch result = new PossibleMatch(tonesToMatch, 0f, keyShift);
            foreach (var tone in lastTimestepTones)
            {
                int matchToneIdx = -1;
                float minDiff = float.MaxValue;
                float thisKeyDiff;
                for (int i = 0; i < tonesToMatch.Value.Count; i++)
                {
                    ExpectedTone tonesToMatchTone = tonesToMatch.Value[i];
                    bool match = frequencyMatch(tonesToMatchTone, tone, out thisKeyDiff);
                    thisKeyDiff = Math.Abs(thisKeyDiff);
                    if (match && thisKeyDiff < minDiff)
                    {
                        minDiff = thisKeyDiff;
                        matchToneIdx = i;
                    }
                }
                if (matchToneIdx > -1)
                {
                    // Recomputed because thisKeyDiff now holds the absolute diff for the last tone
                    // in the loop, not the signed diff for the chosen one.
                    frequencyMatch(tonesToMatch.Value[matchToneIdx], tone, out thisKeyDiff);
                    result.matchDiff[matchToneIdx] = thisKeyDiff;
                    if (!tonesToMatch.Value[matchToneIdx].MatchingPersistentTones.Contains(tone))
                        tonesToMatch.Value[matchToneIdx].MatchingPersistentTones.Add(tone);
                }
            }
            List<ExpectedTone> confirmedExpectedTones = result.getConfirmedExpectedTones();
            List<ExpectedTone> possibleOvertones = new List<ExpectedTone>();
            List<ExpectedTone> remainingExpectedTones = new List<ExpectedTone>(tonesToMatch.Value);
            foreach (ExpectedTone aConfirmedExpectedTone in confirmedExpectedTones)
            {
                remainingExpectedTones.Remove(aConfirmedExpectedTone);
            }
            // Unmatched expected tones whose frequency is close to a whole multiple of a matched
            // one (e.g. 440 over 220 gives 2.0; 330 gives 1.5 and is skipped) may be hidden inside
            // the matched tone's harmonics. They are checked against pipeline data, which can mark
            // them matched in result.
            foreach (var aConfirmedExpectedTone in confirmedExpectedTones)
            {
                foreach (ExpectedTone remainingExpectedTone in remainingExpectedTones)
                {
                    if (remainingExpectedTone.Frequency < aConfirmedExpectedTone.Frequency) continue;
                    float overtone = remainingExpectedTone.Frequency / aConfirmedExpectedTone.Frequency;
                    if (Math.Abs(Math.Round(overtone) - overtone) < 0.01 && !possibleOvertones.Contains(remainingExpectedTone))
                    {
                        possibleOvertones.Add(remainingExpectedTone);
                    }
                }
            }
            validateTonesWithPipelineData(possibleOvertones, result);

            result.calcMatchRatio();
            return result;
        }

        public bool frequencyMatch(ExpectedTone expectedTone, PersistentTone persistentTone)
        {
            float diff;
            return frequencyMatch(expectedTone, persistentTone, out diff);
        }

        /// <summary>
        /// The diff is signed and in fractional keys after removing keyShift: with a written key of
        /// 60, a shift of 2 and a played key of 62.3, the diff is 0.3 and matches if 0.3 is under
        /// HalftoneCompare.
        /// </summary>
        public bool frequencyMatch(ExpectedTone expectedTone, PersistentTone persistentTone, out float diff)
        {
            diff = persistentTone.FractionalKey - expectedTone.FractionalKey - keyShift;

            return Math.Abs(diff) < ExpectedTone.HalftoneCompare;
        }

        /// <summary>
        /// Same test with an explicit key shift instead of the follower's current one.
        /// </summary>
        public bool frequencyMatch(ExpectedTone expectedTone, PersistentTone persistentTone, float keyDiff, out float diff)
        {
            diff = persistentTone.FractionalKey - expectedTone.FractionalKey - keyDiff;

            return Math.Abs(diff) < ExpectedTone.HalftoneCompare;
        }

        /// <summary>
        /// True with fewer than two speed entries. Otherwise the current BPM must lie within a
        /// factor of 1.5 of the range of all entries except the last. Example: entries 80 and 100
        /// allow 53.3 to 150 BPM, so 160 fails.
        /// </summary>
        private bool speedHistoryOkay()
        {
            if (playbackSpeedCalculator.PlaybackSpeedHistory.Count < 2)
                return true;
            float min = float.MaxValue;
            float max = float.MinValue;
            for (int i = 0; i < playbackSpeedCalculator.PlaybackSpeedHistory.Count - 1; i++)
            {
                float current = playbackSpeedCalculator.PlaybackSpeedHistory[i];
                if (min > current)
                    min = current;
                if (max < current)
                    max = current;
            }
            float maxChange = 1.5f;
            return min / maxChange <= playbackSpeedCalculator.PlaybackSettings.BeatsPerMinute && playbackSpeedCalculator.PlaybackSettings.BeatsPerMinute <= max * maxChange;
        }

        /// <summary>
        /// Besides setting the mode, this steps the key-shift check. From Unknown, entering normal
        /// mode with a shift above HalftoneCompare starts a re-check and remembers that shift; a
        /// smaller shift is accepted at once. During a re-check, falling back to search mode turns
        /// into a reverse search with the shift cleared.
        /// </summary>
        private void switchFollowingMode(FollowingMode newMode)
        {
            followingMode = newMode;
            if (!(newMode == FollowingMode.NormalFollowing))
            {
                playbackSpeedCalculator.reset();
            }
            if (keyShiftState == KeyShiftValidationState.Validated)
            {
                return;
            }
            else if (keyShiftState == KeyShiftValidationState.Unknown && newMode == FollowingMode.NormalFollowing)
            {
                if (Math.Abs(KeyShift) > ExpectedTone.HalftoneCompare)
                {
                    keyShiftState = KeyShiftValidationState.ValidatingMinusOne;
                    lastKeyShift = KeyShift;
                }
                else
                {
                    keyShiftState = KeyShiftValidationState.Validated;
                }

            }
            else if (keyShiftState == KeyShiftValidationState.ValidatingMinusOne)
            {
                if (newMode == FollowingMode.SearchFollowing)
                {
                    followingMode = FollowingMode.ReverseSearchFollowing;
                    keyShift = 0;
                    averageKeyShift.reset();
                }
                else if (newMode == FollowingMode.NormalFollowing) {
                    // If the shift found on return to normal mode differs from the remembered one
                    // by more than HalftoneCompare, tracking restarts from the start position. The
                    // speed calculator is stopped, the search window is reset and widened, and the
                    // key-shift state is back to Unknown.
                    if (Math.Abs(lastKeyShift - KeyShift) > ExpectedTone.HalftoneCompare)
                    {
                        followingMode = FollowingMode.ReverseSearchFollowing;
                        keyShift = 0;
                        averageKeyShift.reset();
                        playbackSpeedCalculator.stop();
                        searchWindow.reset(startPosition);
                        searchWindow.widenSearchWindow(getMaxSearchWindowWidth(searchWindow.Start));
                        keyShiftConfirmCount = 0;
                        keyShiftState = KeyShiftValidationState.Unknown;
                    }
                    else
                    {
                        keyShiftState = KeyShiftValidationState.Validated;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike checkForMatchAndCreateEntry, this takes the mean key shift at once, without
        /// waiting for the average's buffer to fill. The flag then lets the next position estimate
        /// move backward to the new position.
        /// </summary>
        internal void switchFromSearchToNormalMode(SearchPositionResult result)
        {
            foreach (float diff in result.MatchKeyDiffs)
            {
                averageKeyShift.addNewValue(diff);
            }
            keyShift = (float)averageKeyShift.Mean;
            switchFromSearchToNormal = true;
            switchFollowingMode(FollowingMode.NormalFollowing);
        }

        bool switchFromSearchToNormal = false;

        /// <summary>
        /// Confirmations are only counted during a re-check; the count is reset when a failed
        /// re-check restarts tracking.
        /// </summary>
        internal void positionConfirmOccurred()
        {
            if (keyShiftState == KeyShiftValidationState.ValidatingMinusOne)
            {
                keyShiftConfirmCount++;
            }
            if (keyShiftState != KeyShiftValidationState.Validated && keyShiftConfirmCount >= keyShiftConfirmCountThresh)
            {
                keyShiftState = KeyShiftValidationState.Validated;
            }
        }

        /// <summary>
        /// Returns an index into the expected-tone list, not a count. It starts at position plus
        /// maxSearchWidth, clamped to the last index. It then moves on to the first entry at least
        /// maxSearchWidthInMeasures measures beyond the position, using the length of the measure
        /// of the first expected tone there. If no entry is that far, it returns the list's Count.
        /// </summary>
        private int getMaxSearchWindowWidth(int position)
        {
            int width = Math.Min(position + maxSearchWidth, PossibleTones.Count - 1);
            float widthLimit = PossibleTones[position].Value[0].Note.ParentStaffEntry.VerticalContainerParent.ParentMeasure.Duration.RealValue * maxSearchWidthInMeasures;
            float positionLimit = PossibleTones[position].Key.RealValue + widthLimit;
            for ( ; width < PossibleTones.Count; width++)
            {
                if (PossibleTones[width].Key.RealValue >= positionLimit)
                {
                    break;
                }
            }
            return width;
        }
    }

    /// <summary>
    /// One candidate match of detected tones against the expected tones at a single score position.
    /// </summary>
    class PossibleMatch : IComparer<PossibleMatch>
    {

        public KeyValuePair<Fraction, List<ExpectedTone>> tones;
        /// <summary>
        /// Per expected tone, the key difference of its match; float.MaxValue marks an unmatched
        /// tone.
        /// </summary>
        public float[] matchDiff;
        public float UsedKeyShift;
        public float ratio = 0f;
        /// <summary>
        /// Maps a persistent tone to the harmonic orders at which an expected tone was found inside
        /// it.
        /// </summary>
        public Dictionary<PersistentTone, List<int>> OvertoneSplitRequests = new Dictionary<PersistentTone, List<int>>();

        public PossibleMatch(KeyValuePair<Fraction, List<ExpectedTone>> tones, float ratio, float usedKeyShift)
        {
            this.tones = tones;
            this.ratio = ratio;
            UsedKeyShift = usedKeyShift;
            matchDiff = new float[tones.Value.Count];
            for (int i = 0; i < matchDiff.Length; i++)
            {
                matchDiff[i] = float.MaxValue;
            }
        }

        /// <summary>
        /// The ratio is the share of expected tones with a match, e.g. 2 of 4 gives 0.5.
        /// </summary>
        public void calcMatchRatio()
        {
            int numMatched = 0;
            foreach (float match in matchDiff)
            {
                if (match < float.MaxValue)
                {

                    numMatched++;
                }
            }

            ratio = (float)numMatched / (float)matchDiff.Length;
        }

        /// <summary>
        /// Orders matches by ascending ratio.
        /// </summary>
        public int Compare(PossibleMatch x, PossibleMatch y)
        {
            if (x.ratio < y.ratio) return -1;
            else if (x.ratio > y.ratio) return 1;
            else return 0;
        }

        /// <summary>
        /// Reads the MatchingPersistentTones lists shared through the expected tones, so the result
        /// reflects the latest matchTones call on the same tones.
        /// </summary>
        public List<ExpectedTone> getConfirmedExpectedTones()
        {
            List<ExpectedTone> retVal = new List<ExpectedTone>();
            foreach (ExpectedTone expTone in tones.Value)
            {
                if (expTone.MatchingPersistentTones.Count > 0)
                {
                    retVal.Add(expTone);
                }
            }
            return retVal;
        }
    }
}
