/*
 * Relocates a score follower that has lost its place: recent persistent tones are matched against
 * the expected tones at candidate score indexes, and the best match restarts the playback speed
 * calculator and returns the follower to normal mode. performSearch builds candidate index arrays
 * ordered outward from the predicted position and scores them in stages with searchPosition: near
 * positions, near positions with key shift, far positions plus the remaining speed settings, then
 * a wider key-shift pass. Results from all stages pile up in one sorted list, and the first whose
 * top entry clears the threshold is handed to endSearch. SearchModePositionEntry objects are
 * pooled scratch records for the per-position overlap bookkeeping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.ExpectedTones;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.DataObjects;
using MusicalScore;
using MusicalScore.Enums;
using SolnoLor.Common.Parametrization;

namespace SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.Search
{
    // Algorithm for finding the current follower position based on persistent tones in the
    // searchedModePersTones collection are compared wiht the expected tones in 
    // PossibleTones-collection to find the best-matching to-be-confirmed-tones.
    internal class SearchMode
    {
        // for this, we need a few things: 
        //   1) the indexes around the PositionFollower.Position in PositionFollower.PossibleTones, which is 
        //     maintained as the PositionFollower.SearchWindow member + the expected
        //     motion direction of the PositionFollower;
        //   2) a list of measured/likely-present tones;
        //   3) a base playback speed.

        // Find the best matching position for persistent tones.
        // This is used when the follower gets lost during the normal mode. 
        // Three  different search mode variations exist at the moment: one which does the search
        // at all positions in the search window, one which does the search only consecutively coming from the
        // follower last position and one based on a weighted (defined in searchModeToWeight) single search. The first 
        // one is more likely to find a good position but cannot be used in real-time due to the extensive computation 
        // time. The other one has a better response time but might not always find a good position if the erroneously 
        // recognized tone in the persistent tone list has the biggest weight.
        // We, therefore, use the current weighted search which is as quick as the consecutive search but is almost 
        // as robust as the all-search. See the publication ~/Documentation/Follower_Algorithm.pdf, section 5.1.3.1

        public PlaybackSettingsSpeedModulation PbSpeedMod { get { return pbSpeedMod; } }

        /// <summary>
        /// Acceptance score for a search result when
        /// FaultTolerantPredictingScoreFollower.UseNewFormula is set. Key-shift passes double it.
        /// </summary>
        public static readonly float PositionScoreThres = 100.0f;

        private Parameters parameters;
        private FaultTolerantPredictingScoreFollower scoreFollower;
        private PlaybackSettingsSpeedModulation pbSpeedMod;
        private AbstractPlaybackSpeedCalculator playbackSpeedCalculator;
        private AbstractPlaybackSpeedCalculator playbackSpeedCalculator_EndSmTester;
        private List<SearchModePositionEntry> searchModePositionEntryPool = new List<SearchModePositionEntry>();

        /// <summary>
        /// Largest keydiff from frequencyMatch that a key-shift pass still accepts for the
        /// anchoring tone, in the same units frequencyMatch returns.
        /// </summary>
        private float maxKeyShiftDeviation = 24.0f;
        /// <summary>
        /// Splits each candidate index array into front and back parts. The constructor sets it to
        /// round(NumEntriesToEndSearchMode * 1.9), for example round(4 * 1.9) = 8.
        /// </summary>
        private int numFrontSearchPositionEntries = 0;
        private float frontSearchPositionEntriesToNumEntriesToEndSearchRatio = 1.9f;

        private bool applyStartBonus = false;

        /// <summary>
        /// Set on every performSearch call. When true, searchPosition needs fewer matching earlier
        /// positions and weights candidate rank more steeply.
        /// </summary>
        private bool firstSearch = true;

        public SearchMode(Parameters parameters, FaultTolerantPredictingScoreFollower scoreFollower, 
            PlaybackSettings playbackSettings, AbstractPlaybackSpeedCalculator playbackSpeedCalculator)
        {
            this.parameters = parameters;
            this.scoreFollower = scoreFollower;
            this.playbackSpeedCalculator = playbackSpeedCalculator;

            // The speed-modulated list must exist before performSearch runs, which reads entries 0
            // and 1 and everything from index 2 on.
            this.pbSpeedMod = new PlaybackSettingsSpeedModulation(playbackSettings, playbackSpeedCalculator);
            this.pbSpeedMod.createSpeedModulatedPlaybackSettings();

            // A separate calculator with its own copy of the rhythm and BPM, so changes to it do
            // not touch the settings object passed in.
            this.playbackSpeedCalculator_EndSmTester = new SimplePlaybackSpeedCalculator(
                new PlaybackSettings(playbackSettings.Rhythm, playbackSettings.BeatsPerMinute), 
                (uint)parameters.ScoreFollowing_MaxNumberOfTonesForPositionUpdate.Value);

            // For example, NumEntriesToEndSearchMode = 4 gives 8, so the 8 indexes nearest the
            // predicted position form the front set.
            this.numFrontSearchPositionEntries = (int)Math.Round(this.parameters.ScoreFollowing_NumEntriesToEndSearchMode.Value * 
                this.frontSearchPositionEntriesToNumEntriesToEndSearchRatio);

            // performSearch passes at most 10 as maxResultLength, so one candidate's backward scan
            // uses at most 10 of these entries. Indexes past the end of the pool reuse its last
            // entry.
            for (int i = 0; i < 50; ++i)
            {
                this.searchModePositionEntryPool.Add(new SearchModePositionEntry());
            }
        }

        // search for possibly matching positions for the persistent tones and then switch to the best fitting one.
        public void performSearch(List<PersistentTone> searchModeTones, AudioTimestamp validTonesTimestamp,
            bool applyStartBonus, bool firstSearch)
        {
            // With no tones there is nothing to anchor on. The list is then left as it is, because
            // the Clear at the end is never reached.
            if (searchModeTones.Count == 0) return;
            this.applyStartBonus = applyStartBonus;
            this.firstSearch = firstSearch;

            this.pbSpeedMod.prepareForSearchMode();

            float searchModeThresh = this.getSearchModeThresh(false);
            // Key shifting is tried only when the parameter allows it and the follower is actually
            // in search mode.
            bool keyShiftEnabled = this.parameters.ScoreFollowing_AllowKeyShift.Value  && 
                scoreFollower.CurrentFollowingMode == FollowingMode.Search;

            List<SearchPositionResult> searchResults = new List<SearchPositionResult>();
            int maxSearchModeResultLength = 10;

            int minIndexForSearch = getMinIndexForSearch(this.scoreFollower.SearchWindow.Start, 
                this.parameters.ScoreFollowing_NumEntriesToEndSearchMode.Value);
            int minIndexDistanceForSearch = 1;
            // Passed to searchPosition as maxResultLength, the number of earlier positions each
            // candidate scans back over. For example, window start 10 with 4 entries gives min(5 +
            // 1, 10) = 6; window start 30 gives min(26, 10) = 10.
            int futureStepsStart = Math.Min(minIndexForSearch + minIndexDistanceForSearch, maxSearchModeResultLength);
            
            // Two index orders are built because the predicted position depends on the speed.
            // Setting 1 is the unmodified speed and setting 0 is the slower one, so the two arrays
            // can start at different indexes.
            int[] posIndexesUnmodSpeed = this.buildSearchModeIndexArray(this.scoreFollower.SearchWindow.Start,
                this.scoreFollower.SearchWindow.End,
                this.parameters.ScoreFollowing_NumEntriesToEndSearchMode.Value, validTonesTimestamp, 
                this.pbSpeedMod.PlaybackSettingsList[1]);

            // Take and Skip clamp at the array length, so a short window gives a full front part
            // and an empty back part.
            int[] frontPosIndexesUnmSpeed = posIndexesUnmodSpeed.Take(this.numFrontSearchPositionEntries).ToArray();
            int[] backPosIndexesUnmSpeed = posIndexesUnmodSpeed.Skip(this.numFrontSearchPositionEntries).Take(
                posIndexesUnmodSpeed.Length - this.numFrontSearchPositionEntries).ToArray();

            int[] posIndexesSpeedModSlower = this.buildSearchModeIndexArray(this.scoreFollower.SearchWindow.Start,
                this.scoreFollower.SearchWindow.End,
                this.parameters.ScoreFollowing_NumEntriesToEndSearchMode.Value, validTonesTimestamp,
                this.pbSpeedMod.PlaybackSettingsList[0]);
            int[] frontPosIndexesSpeedModSlower = posIndexesSpeedModSlower.Take(this.numFrontSearchPositionEntries).ToArray();
            int[] backPosIndexesSpeedModSlower = posIndexesSpeedModSlower.Skip(this.numFrontSearchPositionEntries).Take(
                posIndexesSpeedModSlower.Length - this.numFrontSearchPositionEntries).ToArray();

            // The front index array is built with PlaybackSettingsList[1] and is scored with the
            // same settings. The slower-index pass below is scored with PlaybackSettingsList[0].
            this.searchPosition(frontPosIndexesUnmSpeed, false, validTonesTimestamp, 
                this.parameters.ScoreFollowing_NumEntriesToEndSearchMode.Value, futureStepsStart,
                searchModeTones, new List<PlaybackSettings>(this.pbSpeedMod.PlaybackSettingsList.Skip(1).Take(1)),
                ref searchResults);
            
            // The slower pass is skipped when both settings have the same BPM within 0.0001, since
            // it would only repeat the candidates already scored.
            if (Math.Abs(this.pbSpeedMod.PlaybackSettingsList[0].BeatsPerMinute - 
                this.pbSpeedMod.PlaybackSettingsList[1].BeatsPerMinute) > 0.0001f)
            {
                this.searchPosition(frontPosIndexesSpeedModSlower, false, validTonesTimestamp,
                    this.parameters.ScoreFollowing_NumEntriesToEndSearchMode.Value, futureStepsStart,
                    searchModeTones, new List<PlaybackSettings>(this.pbSpeedMod.PlaybackSettingsList.Take(1)),
                    ref searchResults);
            }

            // searchResults is sorted after each searchPosition call, and only its first element
            // is tested. Lower-scoring results stay in the list and compete again in later stages.
            bool svFound = searchResults.Count > 0 && searchResults[0].Score >= searchModeThresh;
            if (svFound)
            {
                // A score above the threshold is not enough on its own: endSearch also fails when
                // the restarted speed calculator cannot predict, and the search then moves on to
                // the next stage.
                svFound = this.endSearch(validTonesTimestamp, searchResults, validTonesTimestamp);
            }

            if (!svFound & keyShiftEnabled)
            {
                // Under the new formula a key-shifted match must score twice as high (200 instead
                // of 100). Under the old formula the threshold is the same for both.
                searchModeThresh = this.getSearchModeThresh(true);
                
                this.searchPosition(frontPosIndexesUnmSpeed, true, validTonesTimestamp,
                    this.parameters.ScoreFollowing_NumEntriesToEndSearchMode.Value, futureStepsStart,
                    searchModeTones, new List<PlaybackSettings>(this.pbSpeedMod.PlaybackSettingsList.Skip(1).Take(1)),
                    ref searchResults);

                if (Math.Abs(this.pbSpeedMod.PlaybackSettingsList[0].BeatsPerMinute -
                    this.pbSpeedMod.PlaybackSettingsList[1].BeatsPerMinute) > 0.0001f)
                {
                    this.searchPosition(frontPosIndexesSpeedModSlower, true, validTonesTimestamp,
                        this.parameters.ScoreFollowing_NumEntriesToEndSearchMode.Value, futureStepsStart,
                        searchModeTones, new List<PlaybackSettings>(this.pbSpeedMod.PlaybackSettingsList.Take(1)),
                        ref searchResults);
                }

                svFound = searchResults.Count > 0 && searchResults[0].Score >= searchModeThresh;
                if (svFound)
                {
                    svFound = this.endSearch(validTonesTimestamp, searchResults, validTonesTimestamp);
                }
                // Restored so the far-position stage below is judged by the plain threshold, even
                // though key-shifted results stay in the list.
                searchModeThresh = this.getSearchModeThresh(false);
            }

            // Far-position stage: the back parts of both index arrays, then every index at each
            // speed setting from index 2 on.
            if (!svFound)
            {
                this.searchPosition(backPosIndexesUnmSpeed, false, validTonesTimestamp,
                    this.parameters.ScoreFollowing_NumEntriesToEndSearchMode.Value, futureStepsStart,
                    searchModeTones, new List<PlaybackSettings>(this.pbSpeedMod.PlaybackSettingsList.Skip(1).Take(1)),
                    ref searchResults);

                if (Math.Abs(this.pbSpeedMod.PlaybackSettingsList[0].BeatsPerMinute -
                    this.pbSpeedMod.PlaybackSettingsList[1].BeatsPerMinute) > 0.0001f)
                {
                    this.searchPosition(backPosIndexesSpeedModSlower, false, validTonesTimestamp,
                        this.parameters.ScoreFollowing_NumEntriesToEndSearchMode.Value, futureStepsStart,
                        searchModeTones, new List<PlaybackSettings>(this.pbSpeedMod.PlaybackSettingsList.Take(1)),
                        ref searchResults);
                }

                // Skip(2) with Take(Count - 2) hands over the rest of the speed-modulated
                // settings. Each of them is scored against the order built for the unmodified
                // speed.
                this.searchPosition(posIndexesUnmodSpeed, false, validTonesTimestamp,
                    this.parameters.ScoreFollowing_NumEntriesToEndSearchMode.Value, futureStepsStart,
                    searchModeTones, new List<PlaybackSettings>(
                        this.pbSpeedMod.PlaybackSettingsList.Skip(2)
                            .Take(this.pbSpeedMod.PlaybackSettingsList.Count - 2)),
                    ref searchResults);

                svFound = searchResults.Count > 0 && searchResults[0].Score >= searchModeThresh;
                if (svFound)
                {
                    svFound = this.endSearch(validTonesTimestamp, searchResults, validTonesTimestamp);
                }
            }

            // Last resort: the index array is rebuilt from the calculator's current settings using
            // the key-shift entry count minus one, and scored with key shift at every speed
            // setting.
            if (!svFound & keyShiftEnabled)
            {
                searchModeThresh = this.getSearchModeThresh(true);

                posIndexesUnmodSpeed = this.buildSearchModeIndexArray(this.scoreFollower.SearchWindow.Start,
                    this.scoreFollower.SearchWindow.End,
                    this.parameters.ScoreFollowing_NumEntriesToEndKeyShiftSearchMode.Value - 1, validTonesTimestamp,
                    this.playbackSpeedCalculator.PlaybackSettings);

                this.searchPosition(posIndexesUnmodSpeed, true, validTonesTimestamp,
                    this.parameters.ScoreFollowing_NumEntriesToEndKeyShiftSearchMode.Value - 1, futureStepsStart,
                    searchModeTones, this.pbSpeedMod.PlaybackSettingsList,
                    ref searchResults);
            
                svFound = searchResults.Count > 0 && searchResults[0].Score >= searchModeThresh;
                if (svFound)
                {
                    svFound = this.endSearch(validTonesTimestamp, searchResults, validTonesTimestamp);
                }
            }

            // Runs whether or not a position was found, so each search starts from freshly
            // collected tones.
            searchModeTones.Clear(); // otherwise, the matching found here would be shifted even further later
        }

        /// <summary>
        /// Commits the top result. The calculator is stopped, given the result's BPM and restarted
        /// on the result's tones, in that order. The follower position is then re-estimated, the
        /// search window moved there, normal mode entered and the matched tones confirmed. Returns
        /// false if the calculator cannot predict; by then it has already been restarted with the
        /// new tones.
        /// </summary>
        private bool endSearch(AudioTimestamp curTimestamp, List<SearchPositionResult> searchResults,
            AudioTimestamp validTonesTimestamp)
        {
            if (searchResults.Count == 0) return false;

            SearchPositionResult searchResult = searchResults[0];
            // The prepared tone lists seed the calculator and are later marked as confirmed.
            List<List<ExpectedTone>> modifiedTones = searchResult.prepareForUpdateWithPlaybackSpeedCalculator();
            playbackSpeedCalculator.stop();
            playbackSpeedCalculator.PlaybackSettings.BeatsPerMinute = searchResult.PlaybackSettings.BeatsPerMinute;
            playbackSpeedCalculator.start(modifiedTones);

            // Without a prediction no position can be estimated, so the follower stays in search
            // mode.
            if (!playbackSpeedCalculator.CanPredict)
            {
                return false;
            }

            scoreFollower.estimateFollowerPosition(validTonesTimestamp);

            // The window is reset and then positioned at the tone index of the newly estimated
            // precise position, so the normal-mode search starts from the matched place.
            int precisePosIndex = scoreFollower.getPossibleTonesIndexForTimestamp(scoreFollower.PrecisePosition);
            scoreFollower.SearchWindow.reset(precisePosIndex);
            int setPositionResult = scoreFollower.SearchWindow.setPosition(precisePosIndex, scoreFollower.PossibleTones, curTimestamp);

            scoreFollower.switchFromSearchToNormalMode(searchResult);

            // Confirming the matched tones keeps normal mode from scoring them again as still
            // outstanding.
            foreach(var toneList in modifiedTones)
            {
                foreach(var tone in toneList)
                {
                    tone.Confirmed = true;
                }
            }
            if(AbstractScoreFollower.ColorNotesWhileFollowing)
            {
                foreach (var toneList in modifiedTones)
                {
                    foreach (var tone in toneList)
                    {
                        tone.Note.State = NoteState.BeingPlayed_ByMostLikelyOtherScoreVoice;
                    }
                }
            }

            // The accepted BPM becomes setting 1, the speed that the next search's front and back
            // passes are scored with.
            this.pbSpeedMod.LastSearchModeBPM = playbackSpeedCalculator.PlaybackSettings.BeatsPerMinute;
            this.pbSpeedMod.PlaybackSettingsList[1].BeatsPerMinute = this.pbSpeedMod.LastSearchModeBPM;

            return true;
        }

        /// <summary>
        /// For example, with the old formula and NumEntriesToEndSearchMode = 4 the threshold is
        /// 4.4, whether or not key shifting is allowed.
        /// </summary>
        private float getSearchModeThresh(bool keyshiftAllowed)
        {
            if(FaultTolerantPredictingScoreFollower.UseNewFormula)
            {
                if (!keyshiftAllowed)
                {
                    return PositionScoreThres;
                }
                else
                {
                    return PositionScoreThres * 2;
                }
            }
            else
                return parameters.ScoreFollowing_NumEntriesToEndSearchMode.Value * 1.1f;
        }

        /// <summary>
        /// Lower bound for candidate indexes: NumEntriesToEndSearchMode + 1 before the window
        /// start, but never below NumEntriesToEndSearchMode - 1. For example, start 10 with 4
        /// entries gives max(5, 3) = 5, and start 3 gives max(-2, 3) = 3.
        /// </summary>
        private int getMinIndexForSearch(int start, int numEntriesToEndSearchMode)
        {
            return Math.Max(start - numEntriesToEndSearchMode - 1, numEntriesToEndSearchMode - 1);
        }

        // build an array of index positions that represent most likely future positions of the score follower 
        // in the search window of expected positions
        private int[] buildSearchModeIndexArray(int start, int stop, int numEntriesToEndSearchMode, AudioTimestamp curTimestamp, 
            PlaybackSettings playbackSettings)
        {
            // The predicted position is null when the calculator cannot predict. The order then
            // simply ascends from the lower bound.
            Fraction estimatedPositionInScore = this.playbackSpeedCalculator.getPredictedPosition(curTimestamp, playbackSettings);
            
            // Clamped so no index points past the last list of possible tones.
            stop = Math.Min(stop, scoreFollower.PossibleTones.Count - 1);
            start = getMinIndexForSearch(start, numEntriesToEndSearchMode);

            // One slot for each index in [start, stop]. The loop below fills them by moving
            // alternately right and left from the predicted index.
            int numIterations = (stop - start) + 1;

            int[] arr = new int[numIterations];
            
            int nextExpectedTonePosition;
            if(estimatedPositionInScore != null)
            {
                nextExpectedTonePosition = Math.Min(this.scoreFollower.getPossibleTonesIndexForTimestamp(estimatedPositionInScore), stop);
            }
            else
            {
                nextExpectedTonePosition = start;
            }

            int indexOfLeftmostToneInArray = nextExpectedTonePosition;
            arr[0] = nextExpectedTonePosition;  // position of the next tone which is expected to be detected in the future regarding the current playback speed, playsetting and score position
            int curArrayIndex = 1;

            // Worked example: start 5, stop 20, predicted 12 gives 12, 13, 11, 14, 10, … until one
            // side runs out; after that only the other side adds entries, ending with 20. With the
            // predicted index inside the range, each index appears exactly once, nearest first.
            while (curArrayIndex < arr.Length)
            {
                ++nextExpectedTonePosition; // add possibility of little delay (nextExpectedTonePosition is used for both indices)
                if (nextExpectedTonePosition <= stop)
                {
                    arr[curArrayIndex] = nextExpectedTonePosition; // take next tone to the right of nextExpTonePos as possible future positions
                    ++curArrayIndex;
                }
                if (curArrayIndex >= arr.Length) break;

                --indexOfLeftmostToneInArray; // add possibility of a high delay
                if (indexOfLeftmostToneInArray >= start)
                {
                    arr[curArrayIndex] = indexOfLeftmostToneInArray; // take tones around curTone as well to avoid jumping too far ahead
                    ++curArrayIndex;
                }
            }

            return arr;
        }

        // calculates how much time of the expected tone overlaps with the corresponding persistent tones
        // Params:
        //   overlapMultQuality: is also calculated and gives the average tone quality - area of the tone which has been recognized 

        private float getOverlapWithExpectedTone(ExpectedTone expectedTone, float expToneStartsAt, float expToneEndsAt,
            float expectedToneLength, float searchCancelTime, float curKeyDiff,
            ref List<float> keydiffs, ref float overlapMultQuality,
            ref SearchModePositionEntry curSMPos)
        {
            // Cleared so that only matches from this overlap test remain attached to the expected
            // tone.
            expectedTone.MatchingPersistentTones.Clear();

            float totalNumSamplesMatching = 0f;
            float keydiffSum = 0f;

            for (int i = scoreFollower.LastPersistentTones.Count - 1; i >= 0; --i) // iterate backwards through list to evaluate the most recently detected tones first
            {
                PersistentTone endTone = scoreFollower.LastPersistentTones[i];

                // Scanning from the newest entry, the loop stops at the first tone that ends
                // before the cancel time; no entry behind it is examined.
                if(endTone.EndTimeMs < searchCancelTime)
                {
                    break;
                }

                // calculate the intersection of both tonelists and cancel if none was found:
                float timeOverlap = (float)(Math.Min(expToneEndsAt, endTone.EndTimeMs) - Math.Max(expToneStartsAt, endTone.AlternativeStartTimeMs));
                // The overlap is the shared part of the two time spans. For example, expected
                // 1000–1500 ms and persistent 1200–1800 ms overlap by 300 ms. A tone without
                // overlap, or one whose frequency does not match under curKeyDiff, is skipped.
                if (timeOverlap <= 0 || !scoreFollower.frequencyMatch(expectedTone, endTone, curKeyDiff, out keydiffSum))
                {
                    continue;
                }

                if (timeOverlap > 0)
                {
                    // Only the first overlap recorded for a persistent tone is kept in the entry.
                    if (!curSMPos.PersistentTonesOverlaps.ContainsKey(endTone))
                    {
                        curSMPos.PersistentTonesOverlaps.Add(endTone, new float[1] {timeOverlap});
                    }

                    totalNumSamplesMatching += timeOverlap;
                    // Quality is weighted by the share of the persistent tone that overlaps. For
                    // example, 300 ms of a 600 ms tone adds half its TotalQualitySum.
                    overlapMultQuality += (float)(endTone.TotalQualitySum * (timeOverlap / endTone.AlternativeDurationMs));
                    expectedTone.MatchingPersistentTones.Insert(0, endTone); // build list in ascending order

                    // Called again with zero key difference to get the raw deviation. It is
                    // appended to keydiffs, which feeds the running average used for later
                    // expected tones in searchPosition.
                    scoreFollower.frequencyMatch(expectedTone, endTone, 0, out keydiffSum);
                    keydiffs.Add(keydiffSum);
                }
            }

            return totalNumSamplesMatching;
        }
        
        // Search the expected tones starting from startOfSearchWindow, but will cause problems when the score follower jumps within a 
        // measure. Should be changed so that the follower only moves when 50% of the notes belong to the next measure.
        internal bool searchPosition(int[] positions, bool allowKeyShift, AudioTimestamp curTimestamp,
            int numEntriesToEndSearchMode,
            int maxResultLength,
            List<PersistentTone> searchModePersistentTones,
            List<PlaybackSettings> playbackSettingsList,
            ref List<SearchPositionResult> searchResults)
        {
            // An earlier position is accepted if one of its tones is at least 50% covered, or if
            // it is a chord with an average coverage of at least 25%. The scan allows one rejected
            // position before giving up.
            float quarterOverlapThreshold = 0.5f;
            float absOverlapThreshold = 0.25f;
            int maxWrongData = 1;
            bool enoughData = false;

            // An empty tone list or empty index array scores nothing and leaves the accumulated
            // results unsorted.
            if (searchModePersistentTones.Count == 0 || positions.Length == 0) return false;
            int initialResultCount = searchResults.Count;

            // Count of accepted earlier positions needed before a candidate produces a result. For
            // example, 6 entries to end search requires 6 positions, or 4 on the first search,
            // since max(2, 3) = 3 and the count must exceed it.
            int minResultLength = numEntriesToEndSearchMode - 1;
            int minResultLength_FirstSearch = Math.Max(2, minResultLength - 2); // this is used for the first searchmode

            List<SearchModePositionEntry> searchModePositionEntries = new List<SearchModePositionEntry>();

            foreach (PlaybackSettings playbackSettings in playbackSettingsList)
            {
                // The speed ratio rescales score times into audio milliseconds for this setting. A
                // negative ratio means the setting is unusable, so it is skipped.
                float speedModRatio = 1f / pbSpeedMod.getDefault2SpeedModRatio(playbackSettings);
                if (speedModRatio < 0) { continue; }

                for (int m = 0; m < positions.Length; m++) // posIndexes: search only positions around the current one
                {
                    int curPossibleTonesIndex = positions[m];

                    // check if persistent tones fit at given possible tones position
                    for (int k = 0; k < searchModePersistentTones.Count; k++)
                    {
                        PersistentTone curPersistentTone = searchModePersistentTones[k];

                        // Each expected tone at the candidate index may serve as the anchor that
                        // the persistent tone's onset is aligned to.
                        foreach (ExpectedTone curExpectedTone in scoreFollower.NewTones[curPossibleTonesIndex])
                        {
                            curExpectedTone.reset(); // the curExpectedTone can have been the modified one by the earlier search. in the next iteration you need the unmodded version
                            float keydiff = 0f;
                            bool frequencyMatch = scoreFollower.frequencyMatch(curExpectedTone, curPersistentTone, out keydiff);

                            // With key shift allowed, a tone whose frequency does not match is
                            // still accepted as an anchor if its deviation is at most 24.
                            if ((allowKeyShift && keydiff <= maxKeyShiftDeviation) ||
                                frequencyMatch)
                            {
                                keydiff += scoreFollower.KeyShift; // additional keyDiff caused by the alg's keyshiftparam

                                List<float> keydiffs = new List<float>(); // list of deviations

                                int curWrongData = 0;
                                bool enoughData_inner = false;
                                // Lower bound of the backward scan, which never goes below index
                                // 0.
                                int maxIndex = Math.Max(0, curPossibleTonesIndex - maxResultLength);

                                searchModePositionEntries.Clear();
                                int curPooledItemIndex = 0;

                                // Offset that maps score time to audio time by placing the
                                // anchor's start on the persistent tone's start. For example,
                                // persistent start 5000 ms, expected start 2000 and ratio 1 give
                                // 3000, so an earlier tone at 1500 is expected at 4500 ms.
                                float curPostionStart = (float)(curPersistentTone.AlternativeStartTimeMs - curExpectedTone.StartTime*speedModRatio);
                                float minPositionStop = float.MaxValue;
                                float minPostionStart = float.MaxValue;
                                for (int l = curPossibleTonesIndex - 1; l >= maxIndex; --l) // no overlaps can happen is tones are in a chord
                                {
                                    // Pooled entries are reset and reused instead of allocated for
                                    // every scanned position.
                                    SearchModePositionEntry searchModePositionEntry = this.searchModePositionEntryPool[
                                        Math.Min(curPooledItemIndex, this.searchModePositionEntryPool.Count - 1)];
                                    searchModePositionEntry.reset();
                                    ++curPooledItemIndex;

                                    searchModePositionEntry.NumExpectedTones = this.scoreFollower.NewTones[l].Count;

                                    foreach (ExpectedTone possibleTone in scoreFollower.NewTones[l])
                                    {
                                        // The key correction is the mean of the anchor keydiff and
                                        // every deviation matched so far. For example, anchor 2
                                        // with keydiffs [1, 3] gives (2 + 1 + 3) / 3 = 2.
                                        float keyDiffCorrectionValue_toMatchPossNotes = keydiff;
                                        foreach (float keyDiff in keydiffs) keyDiffCorrectionValue_toMatchPossNotes += keyDiff;
                                        keyDiffCorrectionValue_toMatchPossNotes /= (keydiffs.Count + 1);

                                        float unmodifiedExpectedToneLength = (float)(possibleTone.LengthInMilliseconds * speedModRatio); // adaptation
                                        float expToneStartsAt = (float)(possibleTone.StartTime * speedModRatio + curPostionStart);
                                        float expToneEndsAt = expToneStartsAt + unmodifiedExpectedToneLength;

                                        // Persistent tones that ended more than three tone lengths
                                        // before the expected start are not considered. For
                                        // example, start 4500 ms with length 500 ms gives 3000 ms.
                                        float cancelTime = expToneStartsAt - 3 * unmodifiedExpectedToneLength;

                                        float overlap = getOverlapWithExpectedTone(possibleTone, expToneStartsAt, expToneEndsAt,
                                            unmodifiedExpectedToneLength, cancelTime, keyDiffCorrectionValue_toMatchPossNotes,
                                            ref keydiffs, ref searchModePositionEntry.QualityOverlap,
                                            ref searchModePositionEntry);

                                        // The overlap is capped at the tone length, since several
                                        // persistent tones can together cover more than the tone
                                        // itself. The capped value is also stored as a fraction of
                                        // the length.
                                        overlap = Math.Min(overlap, unmodifiedExpectedToneLength);
                                        float absOverlap = overlap;
                                        searchModePositionEntry.Overlap += overlap;
                                        overlap /= unmodifiedExpectedToneLength;
                                        searchModePositionEntry.ExpectedTonesOverlaps.Add(new float[2] { absOverlap, overlap });

                                        if (overlap <= 0)
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            searchModePositionEntry.maxPerToneOverlap = Math.Max(
                                                searchModePositionEntry.maxPerToneOverlap, overlap);

                                            searchModePositionEntry.RelativeOverlap += overlap;
                                            searchModePositionEntry.ConfirmedExpectedTones.Insert(0, possibleTone);
                                        }

                                        minPostionStart = Math.Min(expToneStartsAt, minPostionStart);
                                        minPositionStop = Math.Min(cancelTime, minPositionStop);
                                    }
                                    // Coverage averaged over all tones at this position. For
                                    // example, a three-note chord with coverages 0.9, 0 and 0.3
                                    // gets 0.4. A position with no tones gives NaN, which the
                                    // negated comparisons below treat as failing.
                                    searchModePositionEntry.RelativeOverlap /= searchModePositionEntry.NumExpectedTones;

                                    // The negated comparisons make NaN count as below threshold. A
                                    // single tone must reach 50% coverage; a chord passes with
                                    // either one tone at 50% or an average of 25%.
                                    if (!(searchModePositionEntry.maxPerToneOverlap >= quarterOverlapThreshold) &&
                                        (this.scoreFollower.NewTones[l].Count <= 1 || !(searchModePositionEntry.RelativeOverlap >= absOverlapThreshold)))
                                    {
                                        ++curWrongData;
                                        // A second rejected position ends this candidate's scan.
                                        // The rejected entry itself is never added.
                                        if (curWrongData > maxWrongData) break;
                                        else continue;
                                    }
                                    else { searchModePositionEntries.Add(searchModePositionEntry); }

                                    // enoughData is shared by all candidates in this call, while
                                    // enoughData_inner decides only whether this candidate becomes
                                    // a result.
                                    if (this.firstSearch)
                                    {
                                        if (searchModePositionEntries.Count > minResultLength_FirstSearch)
                                        {
                                            enoughData_inner = true;
                                            enoughData = true;
                                        }
                                    }
                                    if (searchModePositionEntries.Count > minResultLength)
                                    {
                                        enoughData_inner = true;
                                        enoughData = true;
                                    }
                                }

                                if (enoughData_inner)
                                {
                                    float weightedScoreFactor = 1f;
                                    // Candidates earlier in the positions array weigh more. With 8
                                    // positions and rank 4, the ratio is 0.5: the first search
                                    // gives 0.5³ = 0.125, later searches give 0.5 + 0.5·0.5^1.5 ≈
                                    // 0.68. Rank 0 gives 1 in both cases.
                                    if (positions.Length > 1)
                                    {
                                        if (this.firstSearch)
                                        {
                                            weightedScoreFactor =
                                                (float)Math.Pow(
                                                    (float)(positions.Length - m) / (float)(positions.Length), 3);
                                        }
                                        else
                                        {
                                            weightedScoreFactor = 
                                                0.5f + 
                                                0.5f *
                                                (float)Math.Pow(
                                                    (float)(positions.Length - m) / (float)(positions.Length), 
                                                    1.5);
                                        }
                                            /* weighting of distance the further away you are from the player.
                                             * the 2nd power could be slightly higher. 1.5 or 1.75 would be thinkable */
                                    }

                                    // The timing array holds the earliest cancel time, the
                                    // earliest expected start of the matched tones and the
                                    // anchor's onset.
                                    SearchPositionResult searchResult = new SearchPositionResult(curPossibleTonesIndex,
                                        weightedScoreFactor, scoreFollower.LastPersistentTones,
                                        new float[] { minPositionStop, minPostionStart, (float)curPersistentTone.AlternativeStartTimeMs},
                                        playbackSettings, keydiffs, searchModePositionEntries);
                                    searchResults.Add(searchResult);
                                }
                            }
                        }
                    }
                }
            }
            
            // If no candidate reached minResultLength in this call, the results added by this
            // call are dropped. Those collected by earlier calls are kept.
            if(!enoughData)
            {
                searchResults.RemoveRange(initialResultCount, searchResults.Count - initialResultCount);
            }

            // The sort runs over all accumulated results, so the caller can test element 0 after
            // any call.
            searchResults.Sort();
            
            return searchResults.Count > 0;
        }

        /// <summary>
        /// Inclusive on both ends: a BPM equal to the minimum or maximum speed counts as within
        /// bounds.
        /// </summary>
        internal bool speedWithinBounds(PlaybackSettings playbackSettings)
        {
            return this.PbSpeedMod.MinSpeedPlaybackSettings.BeatsPerMinute <= playbackSettings.BeatsPerMinute 
                && playbackSettings.BeatsPerMinute <= this.PbSpeedMod.MaxSpeedPlaybackSettings.BeatsPerMinute;
        }
    }


    /// <summary>
    /// Scratch record for one earlier score position scanned by searchPosition. It holds summed,
    /// relative and quality-weighted overlap, the best coverage of a single tone, and the tones
    /// matched on each side.
    /// </summary>
    internal class SearchModePositionEntry
    {
        /// <summary>
        /// Counts constructions and is shared by all instances; each instance takes the current
        /// value as its ID.
        /// </summary>
        public static int InstanceCounter = new int();

        public int ID;
        public int NumExpectedTones = 0;
        public float ExpectedTonesLength = 0.0f;
        public float Overlap = 0.0f;
        public float RelativeOverlap = 0.0f;
        public float QualityOverlap = 0.0f;
        public float maxPerToneOverlap = 0.0f;
        public readonly List<float[]> ExpectedTonesOverlaps = new List<float[]>();
        public readonly List<ExpectedTone> ConfirmedExpectedTones = new List<ExpectedTone>();
        public readonly Dictionary<PersistentTone, float[]> PersistentTonesOverlaps = new Dictionary<PersistentTone, float[]>();

        public SearchModePositionEntry()
        {
            this.ID = InstanceCounter;
            ++InstanceCounter;
        }

        /// <summary>
        /// Clears every measurement but keeps ID, so a pooled instance keeps its identity across
        /// reuses.
        /// </summary>
        public void reset()
        {
            this.NumExpectedTones = 0;
            this.ExpectedTonesLength = 0.0f;
            this.Overlap = 0.0f;
            this.RelativeOverlap = 0.0f;
            this.QualityOverlap = 0.0f;
            this.maxPerToneOverlap = 0.0f;
            this.ExpectedTonesOverlaps.Clear();
            this.ConfirmedExpectedTones.Clear();
            this.PersistentTonesOverlaps.Clear();
        }
    }
}
