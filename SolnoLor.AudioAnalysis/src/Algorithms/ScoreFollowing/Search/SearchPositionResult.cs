/*
 * Scores one candidate score position during the search. The constructor first takes a snapshot of
 * each entry's confirmed expected tones and their matching persistent tones. It then scores the
 * position with calculateScore or calculateNewScore, depending on a static flag. CompareTo orders
 * results by descending Score. prepareForUpdateWithPlaybackSpeedCalculator writes the snapshot
 * back onto the ExpectedTone objects for the speed calculation.
 */
using System;
using System.Collections.Generic;
using SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.ExpectedTones;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.GlobalSearch;
using SolnoLor.Common.Collections;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.Search
{
    class SearchPositionResult : IComparable
    {
        public int Position;
        public float Score;
        public PlaybackSettings PlaybackSettings; // used for playback speed calculation
        public List<float> MatchKeyDiffs; // these are used for key difference calculation, if the piece is transposed
        /// <summary>
        /// One list per search-mode entry, in reverse entry order; each pair is a confirmed
        /// expected tone with a copy of its matching persistent tones at construction.
        /// </summary>
        public List<List<KeyValuePair<ExpectedTone, List<PersistentTone>>>> ConfirmedTones = new List<List<KeyValuePair<ExpectedTone, List<PersistentTone>>>>();

        /// <summary>
        /// Whenever the Search is performed (in the FaultTolerantScoreFollower), the SearchPositionResult is instantiated for a position and contains its score
        /// </summary>
        /// <param name="position">position of the result (changes for each Result)</param>
        /// <param name="distanceToCurrPosFactor">Additional factor that calculates how far the score position is away</param>
        /// <param name="searchModeEntries">list of SearchModeEntries (Usually one per note per last PersistentTone)</param>
        public SearchPositionResult(int position, float distanceToCurrPosFactor, RingBuffer<PersistentTone> lastPersistentTones,
            float[] searchCancelStartEndMs, PlaybackSettings playbackSettings, List<float> matchKeyDiffs, List<SearchModePositionEntry> searchModeEntries)
        {
            PlaybackSettings = playbackSettings;
            MatchKeyDiffs = matchKeyDiffs;
            Position = position;

            // The snapshot is taken before scoring; both scoring methods read the live
            // MatchingPersistentTones of the entries, not this copy.
            prepareConfirmedTones(searchModeEntries);
            if (!FaultTolerantPredictingScoreFollower.UseNewFormula)
                calculateScore(distanceToCurrPosFactor, lastPersistentTones, searchCancelStartEndMs, searchModeEntries);
            else
                calculateNewScore(distanceToCurrPosFactor, lastPersistentTones, searchCancelStartEndMs, searchModeEntries);
        }

        /// <summary>
        /// Sums how long the recent persistent tones overlap the window [searchCancelStartEndMs[1],
        /// searchCancelStartEndMs[2]], and also returns the quality sum of the overlapping tones.
        /// The scan runs backwards and stops at the first tone ending before
        /// searchCancelStartEndMs[0]. Example: a tone from 100 to 300 ms and a window from 200 to
        /// 400 ms overlap by 300 - 200 = 100 ms.
        /// </summary>
        private static float calcTemporallyAlignedPeristentTonesLength(RingBuffer<PersistentTone> lastPersistentTones, float[] searchCancelStartEndMs, out float alignedPTSummedQuality)
        {
            float result = 0;


            alignedPTSummedQuality = 0;
            for (int i = lastPersistentTones.Count - 1; i >= 0; i--)
            {
                PersistentTone tone = lastPersistentTones[i];
                if (tone.EndTimeMs < searchCancelStartEndMs[0])
                    break;
                var overlap = (float)(Math.Min(tone.EndTimeMs, (double)searchCancelStartEndMs[2]) - Math.Max(tone.AlternativeStartTimeMs, (double)searchCancelStartEndMs[1]));
                // Tones that only touch or lie outside the window give zero or negative overlap
                // and add nothing, not even quality.
                if (overlap > 0)
                {
                    result += overlap;
                    alignedPTSummedQuality += (float)tone.TotalQualitySum;
                }
            }
            return result;
        }

        /// <summary>
        /// Gets the nested confirmed Tones lists in a flattened and edited list. This method is helpful for the playback speed calculation.
        /// </summary>
        public List<List<ExpectedTone>> prepareForUpdateWithPlaybackSpeedCalculator()
        {
            List<List<ExpectedTone>> result = new List<List<ExpectedTone>>();
            for (int i = 0; i < ConfirmedTones.Count; i++)
                result.Add(prepareForUpdateWithPlaybackSpeedCalculator(i));
            return result;
        }

        /// <summary>
        /// Gets one of the nested confirmed ExpectedTones lists, at a specific index, in a flattened and edited way as a list of ExpectedTones. This method is helpful for the playback speed calculation.
        /// </summary>
        public List<ExpectedTone> prepareForUpdateWithPlaybackSpeedCalculator(int index)
        {
            List<ExpectedTone> result = new List<ExpectedTone>();
            foreach (KeyValuePair<ExpectedTone, List<PersistentTone>> item in ConfirmedTones[index])
            {
                // Empties the list the tone currently holds before replacing it; the snapshot is
                // unaffected because prepareConfirmedTones stored copies.
                item.Key.MatchingPersistentTones.Clear();
                item.Key.MatchingPersistentTones = new List<PersistentTone>(item.Value);
                result.Add(item.Key);
            }
            return result;
        }


        /// <summary>
        /// Returns -1 when this score is higher, so an ascending sort puts the highest score first;
        /// null or a non-SearchPositionResult also returns -1. Equality is exact float comparison.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null)
                return -1;

            SearchPositionResult spr = obj as SearchPositionResult;
            if (spr == null)
                return -1;

            if (Score > spr.Score)
                return -1;
            else if (Score == spr.Score)
                return 0;
            return 1;
        }

        /// <summary>
        /// Calculation of the SearchPositionResult's Score. A Score is the basis for the sorted order of the SearchPositionResult list for each CurrentPosition.
        /// The SearchPositionResult with the highest Score will be chosen as the new current Position later.
        /// </summary>
        private void calculateScore(float positionFactor, RingBuffer<PersistentTone> lastPersistentTones, float[] searchCancelStartEndMs, List<SearchModePositionEntry> searchModeEntries)
        {
            float alignedPTSummedQuality;
            float alignedPTsLength = calcTemporallyAlignedPeristentTonesLength(lastPersistentTones, searchCancelStartEndMs, out alignedPTSummedQuality);
            float summedQuality = 0;
            float articulationFactor = 1;
            float qualityFactor = 0.15f;



            int numNotes = searchModeEntries.Count;
            float sumValues = 0;
            float sumNoteLengths = 0;

            foreach (var item in searchModeEntries)
            {
                float partialSum = 0;
                float numOverlaps = item.ExpectedTonesOverlaps.Count;
                foreach (var overlaps in item.ExpectedTonesOverlaps)
                {
                    // overlaps[0] adds to the total note length and overlaps[1] to the matched
                    // amount for this entry.
                    sumNoteLengths += overlaps[0];
                    partialSum += overlaps[1];
                }
                // Weights by 4 / (3 + overlap count): one overlap keeps full weight, and three
                // overlaps give 4/6 ≈ 0.67.
                sumValues += partialSum * (4f / (3 + numOverlaps));

                summedQuality += item.QualityOverlap;
            }

            float alignmentDeviance = (alignedPTsLength - sumNoteLengths) / (sumNoteLengths);
            // Relative difference between the quality of tones aligned with the window and the
            // quality summed over the entries; the more aligned quality exceeds the entries'
            // quality, the lower the score.
            float qualityDeviance = (alignedPTSummedQuality - summedQuality) / (summedQuality);

            float tmpScore = articulationFactor * sumValues - qualityFactor * numNotes * qualityDeviance;

            // A negative tmpScore adds nothing, so with a nonnegative positionFactor the score is
            // at least numNotes. Example: 3 notes, tmpScore 2 and factor 0.5 give 3 + 1 = 4.
            Score = numNotes + Math.Max(0, tmpScore) * positionFactor;
        }

        private void prepareConfirmedTones(List<SearchModePositionEntry> searchModeEntries)
        {
            // ConfirmedTones.Count = searchModeEntries.Count (number of possible already played notes) due to their relation in function getSearchModeNoteEntriesOfPosition.
            for (int i = searchModeEntries.Count - 1; i >= 0; i--)
            {
                // Entries are walked from last to first, so ConfirmedTones[0] belongs to the last
                // search-mode entry.
                var tmpList = new List<KeyValuePair<ExpectedTone, List<PersistentTone>>>();
                ConfirmedTones.Add(tmpList);
                foreach (ExpectedTone et in searchModeEntries[i].ConfirmedExpectedTones)
                {
                    tmpList.Add(new KeyValuePair<ExpectedTone, List<PersistentTone>>(et, new List<PersistentTone>(et.MatchingPersistentTones)));
                }
            }
        }

        /// <summary>
        /// Scores each entry from its confirmed notes, adds the entry scores, and then multiplies
        /// by positionFactor, the quality-spread score and the pitch-change score.
        /// </summary>
        private void calculateNewScore(float positionFactor, RingBuffer<PersistentTone> lastPersistentTones, float[] searchCancelStartEndMs, List<SearchModePositionEntry> searchModeEntries)
        {
            float sumOfNoteScores = 0;
            float sumOfQualities = 0;
            // Calc sum of individial note scores
            foreach (SearchModePositionEntry source in searchModeEntries) //foreach source position
            {
                float sumNoteScoresSource = 0;
                int numSourceConfirmedNotesSimult = source.ConfirmedExpectedTones.Count;
                for (int j = 0; j < numSourceConfirmedNotesSimult; j++) //foreach simultaneous source note
                {
                    ExpectedTone sourceNote = source.ConfirmedExpectedTones[j];
                    float ptsOverlapsSum = 0, noteSumQuality = 0;
                    foreach (PersistentTone oPT in sourceNote.MatchingPersistentTones) //foreach sound that matches at source position
                    {
                        // The indexer requires an overlap entry for every matching persistent
                        // tone; a missing key throws.
                        ptsOverlapsSum += source.PersistentTonesOverlaps[oPT][0];

                        noteSumQuality += oPT.TotalAverageQuality;
                    }
                    noteSumQuality /= sourceNote.MatchingPersistentTones.Count;
                    // Note score = mean quality × cube root of (overlap / note length) × 4 / (3 +
                    // matches). Example: quality 0.8, 125 ms of a 1000 ms note and one match give
                    // 0.8 × 0.5 × 1 = 0.4.
                    float noteScore = noteSumQuality * (float)(Math.Pow(ptsOverlapsSum / sourceNote.LengthInMilliseconds, 1.0 / 3.0
                    ) * (4d / (3 + sourceNote.MatchingPersistentTones.Count)));
                    sumNoteScoresSource += noteScore;

                    sumOfQualities += noteSumQuality;
                }
                // Averages over the k confirmed notes, scales by (3 + k) / 4, and then by the cube
                // root of k over the expected tones; one confirmed note of 8 expected gives
                // factors 1 and 0.5.
                sumNoteScoresSource /= numSourceConfirmedNotesSimult;
                sumNoteScoresSource *= (3f + numSourceConfirmedNotesSimult)/4;
                sumNoteScoresSource *= (float)Math.Pow((double)numSourceConfirmedNotesSimult / (double)source.NumExpectedTones, 1.0 / 3.0);

                sumOfNoteScores += sumNoteScoresSource;
            }
            sumOfNoteScores *= positionFactor;
            float toneQualityVarianceScore = calculateToneQualityVarianceScore(searchModeEntries);
            float pitchChangeScore = calculatePitchChangeScore(searchModeEntries);
            // With a single entry the pitch-change score is 0, so the whole score becomes 0.
            sumOfNoteScores *= toneQualityVarianceScore * pitchChangeScore;
            Score = sumOfNoteScores;
        }

        /// <summary>
        /// Collects each distinct persistent tone's quality once, even when it matches several
        /// expected tones. It then returns ((median / max + min / median) / 2)^0.75, which is 1
        /// when all qualities are equal and smaller the wider they spread. Example: 0.2, 0.5 and
        /// 0.8 give (0.625 + 0.4) / 2 = 0.5125, and 0.5125^0.75 ≈ 0.61. There must be at least one
        /// matching tone, or the indexing below throws.
        /// </summary>
        private static float calculateToneQualityVarianceScore(List<SearchModePositionEntry> searchModeEntries)
        {
            var qualityPersistentTones = new Dictionary<PersistentTone, int[]>();
            float sumQuality = 0;
            var qualities = new List<float>();

            foreach (SearchModePositionEntry item in searchModeEntries)
            {
                foreach (ExpectedTone et in item.ConfirmedExpectedTones)
                {
                    foreach (PersistentTone pt in et.MatchingPersistentTones)
                    {
                        int[] currValue = null;
                        if (qualityPersistentTones.TryGetValue(pt, out currValue))
                        {
                            ++currValue[0];
                        }
                        else
                        {
                            qualityPersistentTones.Add(pt, new int[1] { 1 });
                            sumQuality += (float)pt.TotalAverageQuality;
                            qualities.Add(pt.TotalAverageQuality);
                        }
                    }
                }
            }
            qualities.Sort();
            // For an even count, floor(n / 2) picks the upper of the two middle values.
            var qualityMedian = qualities[(int)Math.Floor(qualities.Count / 2.0)];
            var innerBorderVariance = qualities[0];
            var outerBorderVariance = qualities[qualities.Count - 1];
            var toneQualityVarianceScore = (float)Math.Pow((qualityMedian / outerBorderVariance + innerBorderVariance / qualityMedian) / 2, 0.75);
            return toneQualityVarianceScore;
        }

        /// <summary>
        /// Averages the pitch-difference scores of consecutive entries. A single entry has no pair
        /// and scores 0.
        /// </summary>
        private static float calculatePitchChangeScore(List<SearchModePositionEntry> searchModeEntries)
        {
            var prevSource = searchModeEntries[0];
            float pitchChangeScore = 0;
            int lastIndex = searchModeEntries.Count - 1;
            for (int i = 1; i <= lastIndex; i++)
            {
                SearchModePositionEntry curr = searchModeEntries[i];
                
                float currScore = AbstractScoreFollower.CalculatePitchDifferenceScore(
                    prevSource.ConfirmedExpectedTones, curr.ConfirmedExpectedTones);
                pitchChangeScore += currScore;
                prevSource = curr;
            }
            // Divides by the number of consecutive pairs; for example, 3 entries give 2 pair
            // scores, averaged over 2.
            return (pitchChangeScore / Math.Max(lastIndex, 1));
        }
    }
}
