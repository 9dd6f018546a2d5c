/*
 * Matches incoming persistent tones against score entries and keeps the best hypotheses about
 * where playback is. The constructor creates one SearchHypothesisSource per score entry and files
 * it under the rounded pitch key of each of its tones. It links each source to earlier sources
 * with a tempo-based distance window. performSearch passes every tone to the sources filed under
 * its key and lets each touched source create hypotheses. Hypotheses that report themselves
 * through hypothesisReachedQualificationScore are then reduced to one per position.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.ExpectedTones;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.Collections;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.GlobalSearch
{
    class HypothesisBasedSearch
    {
        private List<List<ExpectedTone>> newTones;
        private PlaybackSettings sheetPlaybackSettings;

        private List<List<SearchHypothesisSource>> hypothesisKeyTable = new List<List<SearchHypothesisSource>>();
        private List<SearchHypothesisSource> completeSearchSourceList = new List<SearchHypothesisSource>();

        private List<SearchHypothesis> qualifiedHypos = new List<SearchHypothesis>(),
            qualifiedHyposSwitchList = new List<SearchHypothesis>();

        private readonly double minDist;
        private const uint numHolesAllowed = 1; // num skips allowed per hypotheses
        private const uint minHypoLength = 10;
        private const float speedMultiplier = 3.0f;

        public HypothesisBasedSearch(List<List<ExpectedTone>> newTones, PlaybackSettings sheetPlaybackSettings)
        {
            this.newTones = newTones;
            this.sheetPlaybackSettings = sheetPlaybackSettings;
            // Smallest width allowed for a source-distance window; getSourceDistance widens
            // narrower windows to this.
            minDist = sheetPlaybackSettings.getDurationInMilliseconds(0.25);
            // Must run after minDist is set, because getSourceDistance reads it for every link.
            fillKeyTable();
        }

        public uint MinHypoLength { get { return minHypoLength; } }

        public void performSearch(List<PersistentTone> tones, AudioTimestamp currentTimestamp)
        {
            if (tones.Count == 0)
                return;
            var hypoSourceList = new List<SearchHypothesisSource>();

            System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();

            foreach (PersistentTone pt in tones)
            {
                // Keys are rounded to the nearest integer index; tones whose key falls outside the
                // table match no source and are skipped.
                int key = (int)Math.Round(pt.FractionalKey);
                if (key < 0 || key >= hypothesisKeyTable.Count)
                    continue;
                List<SearchHypothesisSource> hypoSources = hypothesisKeyTable[key];
                foreach (SearchHypothesisSource hypoSource in hypoSources)
                {
                    hypoSource.addTone(pt);
                    // Removes duplicates so that createHypotheses runs once per source per call,
                    // even when several tones reach the same source.
                    if (!hypoSourceList.Contains(hypoSource))
                        hypoSourceList.Add(hypoSource);
                }
            }
            long recognition = stopwatch.ElapsedMilliseconds;
            foreach (var source in hypoSourceList)
            {
                source.createHypotheses(currentTimestamp);
            }
            long hypoCreation = stopwatch.ElapsedMilliseconds - recognition;

            compareQualifiedHypotheses(currentTimestamp);
            long hypoComparison = stopwatch.ElapsedMilliseconds - recognition - hypoCreation;
        }

        public void hypothesisReachedQualificationScore(SearchHypothesis caller)
        {
            qualifiedHypos.Add(caller);
        }

        /// <summary>
        /// Keeps one qualified hypothesis per Position, the longest; on equal length the one met
        /// first stays. The losing hypotheses are deleted through deleteHypoCascadingIfNecessary.
        /// Hypotheses that report they should be removed are dropped simply by not being carried
        /// over.
        /// </summary>
        private void compareQualifiedHypotheses(AudioTimestamp currentTimestamp)
        {
            var qualifiedStarterPositions = new Dictionary<int, SearchHypothesis>();
            SearchHypothesis tmp;
            for (int i = 0; i < qualifiedHypos.Count; i++)
            {
                var qualifiedHypo = qualifiedHypos[i];

                if (qualifiedHypo.shouldBeRemovedFromQualifiedList(currentTimestamp))
                    continue;

                // TryGetValue leaves tmp null when the position is not yet taken, which is what
                // the next check relies on.
                qualifiedStarterPositions.TryGetValue(qualifiedHypo.Position, out tmp);
                if (tmp == null)
                {
                    qualifiedStarterPositions.Add(qualifiedHypo.Position, qualifiedHypo);
                    qualifiedHyposSwitchList.Add(qualifiedHypo);
                }
                else if (tmp.Length >= qualifiedHypo.Length)
                {
                    qualifiedHypo.deleteHypoCascadingIfNecessary();
                }
                else //tmp.Length < qualifiedHypo.Length
                {
                    qualifiedStarterPositions[qualifiedHypo.Position] = qualifiedHypo;
                    tmp.deleteHypoCascadingIfNecessary();
                    qualifiedHyposSwitchList.Remove(tmp);
                    qualifiedHyposSwitchList.Add(qualifiedHypo);
                }
            }
            // Swaps the two lists so that the survivors become qualifiedHypos and the old list is
            // reused, empty, as the next round's scratch list.
            var tmpHypo = qualifiedHypos;
            qualifiedHypos = qualifiedHyposSwitchList;
            qualifiedHyposSwitchList = tmpHypo;
            qualifiedHyposSwitchList.Clear();
        }

        private void fillKeyTable()
        {
            // Sized numHolesAllowed + 1 = 2, and each source is added only after it has been
            // linked, so a new source links to the earlier sources the buffer still holds.
            var buffer = new RingBuffer<SearchHypothesisSource>(numHolesAllowed + 1);
            // Multiplying BPM by speedMultiplier gives faster playback and shorter durations (used
            // for MinDist); dividing gives slower playback (MaxDist). At 120 BPM these are 360 and
            // 40 BPM.
            var playbackSettingsMin = new PlaybackSettings(
                sheetPlaybackSettings.Rhythm,
                sheetPlaybackSettings.BeatsPerMinute * speedMultiplier);
            var playbackSettingsMax = new PlaybackSettings(
                sheetPlaybackSettings.Rhythm,
                sheetPlaybackSettings.BeatsPerMinute / speedMultiplier);

            for (int i = 0; i < newTones.Count; i++)
            {
                var newSource = new SearchHypothesisSource(this, i, newTones[i], sheetPlaybackSettings);

                foreach (var oldSource in buffer.Buffer)
                {
                    var sd = getSourceDistance(newSource, oldSource, playbackSettingsMin, playbackSettingsMax);
                    // Distance in score entries, set here because getSourceDistance only fills the
                    // time-based fields.
                    sd.DistInEntries = newSource.Position - oldSource.Position;
                    oldSource.addLinkedHypothesisSources(newSource, sd);
                }

                foreach (var et in newTones[i])
                {
                    int key = (int)Math.Round(et.FractionalKey);
                    // Grows the table so that index key exists; a key of 12 in a 10-slot table
                    // adds slots 10, 11 and 12.
                    if (key >= hypothesisKeyTable.Count)
                    {
                        for (int k = hypothesisKeyTable.Count; k <= key; ++k)
                        {
                            hypothesisKeyTable.Add(new List<SearchHypothesisSource>());
                        }
                    }
                    hypothesisKeyTable[key].Add(newSource);
                }
                buffer.Add(newSource);
                completeSearchSourceList.Add(newSource);
            }
        }

        /// <summary>
        /// Builds the expected distance between two sources from their first notes: DefaultDist
        /// from the sheet start times, and MinDist/MaxDist from the musical gap played at the fast
        /// and slow tempo.
        /// </summary>
        private SourceDistance getSourceDistance(SearchHypothesisSource currentSource, SearchHypothesisSource previousSource,
            PlaybackSettings playbackSettingsMin, PlaybackSettings playbackSettingsMax)
        {
            SourceDistance sd = default(SourceDistance);

            sd.DefaultDist = currentSource.Notes[0].StartTime - previousSource.Notes[0].StartTime;

            var positionDist = Fraction.minus(currentSource.Notes[0].MusicTimestamp, previousSource.Notes[0].MusicTimestamp);

            sd.MinDist = playbackSettingsMin.getDurationInMilliseconds(positionDist);
            sd.MaxDist = playbackSettingsMax.getDurationInMilliseconds(positionDist);
            // Guarantees a window of at least minDist: for example, MinDist 100, MaxDist 150 and
            // minDist 125 make MaxDist 225.
            if (sd.MaxDist - sd.MinDist < minDist)
            {
                sd.MaxDist = sd.MinDist + minDist;
            }

            return sd;
        }


        private void ressolveToBasicPatterns()
        {
        }
    }
}
