/*
 * Builds a graph of score entries and follows incoming persistent tones through it to find likely
 * playback positions. buildNoteGraph must be called before performSearch; until then the key table
 * is empty and every tone is skipped. The graph merges entries with equal tones into one
 * PatternSearchHypoSource that holds several positions, and links each entry to the next few.
 * performSearch passes tones to sources by rounded pitch key and lets them create hypotheses. It
 * then applies the buffered links of sources reported through addSourceToRecentlyLinkedSourceList
 * and prunes the qualified hypotheses that were added through hypoQualified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.ExpectedTones;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.Collections;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.GlobalSearch
{
    class PatternBasedHypoSearch
    {
        private List<List<ExpectedTone>> newTones;
        private PlaybackSettings sheetPlaybackSettings;

        /// <summary>
        /// Indexed by rounded pitch key; a source is listed under the key of every tone it
        /// contains.
        /// </summary>
        private List<List<PatternSearchHypoSource>> sourceKeyTable = new List<List<PatternSearchHypoSource>>();
        /// <summary>
        /// Entry i holds the source for score entry i, which linkGraphNotes relies on.
        /// </summary>
        private List<PatternSearchHypoSource> newTonesSources = new List<PatternSearchHypoSource>();

        /// <summary>
        /// Kept sorted by CollectionUtils.addSorted; the position properties read its last element
        /// as the current hypothesis.
        /// </summary>
        private List<PatternSearchHypo> qualifiedHypos = new List<PatternSearchHypo>();

        private List<PatternSearchHypoSource> recentlyLinkedSourceList = new List<PatternSearchHypoSource>();

        private const uint numHolesAllowed = 2; // skips allowed per hypotheses
        private uint minHypoLength = 5;
        private const float speedMultiplier = 3.0f;

        public PatternBasedHypoSearch(List<List<ExpectedTone>> newTones, PlaybackSettings sheetPlaybackSettings)
        {
            this.newTones = newTones;
            this.sheetPlaybackSettings = sheetPlaybackSettings;
        }

        public uint MinHypoLength { get { return minHypoLength; } }
        public uint NumHolesAllowed { get { return numHolesAllowed; } }

        public Fraction[] CurrentPositions
        {
            get
            {
                // Uses only the last hypothesis in sorted order and maps each of its entry indices
                // to the music timestamp of that entry's first tone. Returns null when there is no
                // such hypothesis or it has no positions.
                if (qualifiedHypos.Count > 0 && qualifiedHypos[qualifiedHypos.Count - 1].Positions.Count > 0)
                {
                    var fractions = new List<Fraction>();
                    foreach (int pos in qualifiedHypos[qualifiedHypos.Count - 1].Positions)
                    {
                        fractions.Add(newTones[pos][0].MusicTimestamp);
                    }
                    return fractions.ToArray();
                }
                return null;
            }
        }

        /// <summary>
        /// Same mapping as CurrentPositions, but over every qualified hypothesis and concatenated
        /// in list order; null only when the list is empty.
        /// </summary>
        public Fraction[] AllCurrentPositions
        {
            get
            {
                if (qualifiedHypos.Count > 0)
                {
                    var fractions = new List<Fraction>();
                    foreach (PatternSearchHypo hypo in qualifiedHypos)
                    {
                        if (hypo.Positions.Count > 0)
                        {
                            foreach (int pos in hypo.Positions)
                            {
                                fractions.Add(newTones[pos][0].MusicTimestamp);
                            }
                        }
                    }
                    return fractions.ToArray();
                }
                return null;
            }
        }

        public void performSearch(List<PersistentTone> tones, AudioTimestamp currentTimestamp)
        {
            if (tones.Count == 0)
                return;

            // Cleared at the start so that it only collects the sources registered during this
            // call.
            recentlyLinkedSourceList.Clear();

            var hypoSourceList = new List<PatternSearchHypoSource>();

            foreach (PersistentTone pt in tones)
            {
                int key = (int)Math.Round(pt.FractionalKey);
                if (key < 0 || key >= sourceKeyTable.Count)
                    continue;
                List<PatternSearchHypoSource> hypoSources = sourceKeyTable[key];
                foreach (PatternSearchHypoSource hypoSource in hypoSources)
                {
                    hypoSource.addTone(pt);
                    if (!hypoSourceList.Contains(hypoSource))
                        hypoSourceList.Add(hypoSource);
                }
            }
            // Each touched source creates hypotheses once, after all tones have been distributed.
            foreach (var source in hypoSourceList)
            {
                source.createHypos(currentTimestamp);
            }

            // Runs only after every source has created its hypotheses, so buffered links are
            // applied in one pass.
            foreach (PatternSearchHypoSource linkedSource in recentlyLinkedSourceList)
            {
                linkedSource.addBufferesSourceToSourceAndPatternHypos();
            }
            checkQualifiedHypos(currentTimestamp);
        }

        public void hypoQualified(PatternSearchHypo hypo)
        {
            // Inserts in sorted position rather than appending, keeping the order that
            // CurrentPositions depends on.
            CollectionUtils.addSorted<PatternSearchHypo>(qualifiedHypos, hypo, hypo, false);
        }

        public void addSourceToRecentlyLinkedSourceList(PatternSearchHypoSource source)
        {
            if (!recentlyLinkedSourceList.Contains(source))
                recentlyLinkedSourceList.Add(source);
        }

        private void checkQualifiedHypos(AudioTimestamp currentTimestamp)
        {
            // The index advances only when nothing is removed, because RemoveAt shifts the next
            // element into slot i.
            for (int i = 0; i < qualifiedHypos.Count;)
            {
                var q = qualifiedHypos[i];
                if (q.hasExpired(currentTimestamp) || q.Deleted || q.Positions.Count == 0)
                {
                    // Expired, deleted or empty hypotheses are marked Deleted before removal; the
                    // single-position case below is removed without that mark.
                    q.Deleted = true;
                    qualifiedHypos.RemoveAt(i);
                }
                else if (q.Positions.Count == 1 && q.Successors != null && q.Successors.Count > 0)
                {
                    // hypos with a single position that still have successors are dropped from the qualified list
                    qualifiedHypos.RemoveAt(i);
                }
                else
                    ++i;
            }
        }

        public void buildNoteGraph()
        {
            fillKeyTable();
            linkGraphNotes();
        }

        /// <summary>
        /// Finds an existing source by the key of the entry's first tone and tonesAreEqual, or else
        /// creates one. It then records the entry index on that source, so repeated chords in the
        /// score share one source with several positions.
        /// </summary>
        private void fillKeyTable()
        {
            for (int i = 0; i < newTones.Count; i++)
            {
                var tones = newTones[i];
                PatternSearchHypoSource newSource = null;
                // Only the first tone's key is searched; this is enough because a new source is
                // filed under every one of its tone keys, including that one.
                int key = (int)Math.Round(tones[0].FractionalKey);
                if (key < sourceKeyTable.Count)
                {
                    List<PatternSearchHypoSource> sources = sourceKeyTable[key];
                    foreach (var source in sources)
                    {
                        if (source.tonesAreEqual(tones))
                        {
                            newSource = source;
                            break;
                        }
                    }
                }

                if (newSource == null)
                {
                    newSource = new PatternSearchHypoSource(tones, this);
                    // Only newly created sources are filed; a reused source is already listed
                    // under its keys.
                    foreach (var et in newTones[i])
                    {
                        int mkey = (int)Math.Round(et.FractionalKey);
                        if (mkey >= sourceKeyTable.Count)
                        {
                            for (int k = sourceKeyTable.Count; k <= mkey; ++k)
                            {
                                sourceKeyTable.Add(new List<PatternSearchHypoSource>());
                            }
                        }
                        sourceKeyTable[mkey].Add(newSource);
                    }
                }
                // Runs for both new and reused sources, so newTonesSources gets exactly one
                // element per score entry.
                newSource.addPosition(i, tones);
                newTonesSources.Add(newSource);
            }
        }

        private void linkGraphNotes()
        {
            // Here dividing BPM gives the settings named Min and multiplying gives Max; with 120
            // BPM these are 40 and 360 BPM.
            var playbackSettingsMin = new PlaybackSettings(
                sheetPlaybackSettings.Rhythm,
                sheetPlaybackSettings.BeatsPerMinute / speedMultiplier);
            var playbackSettingsMax = new PlaybackSettings(
                sheetPlaybackSettings.Rhythm,
                sheetPlaybackSettings.BeatsPerMinute * speedMultiplier);

            for (int i = 0; i < newTones.Count; i++)
            {
                // Links entry i to the entries after it, up to numHolesAllowed + 1 of them; with
                // two holes allowed, i = 5 links to 6, 7 and 8, fewer near the end.
                for (int j = i + 1; j < Math.Min(i + numHolesAllowed + 2, newTones.Count); j++)
                {
                    newTonesSources[i].addSuccessorLink(newTonesSources[j], i, j,
                        playbackSettingsMin, playbackSettingsMax, newTones);
                }
                // Called once all of entry i's successor links exist.
                newTonesSources[i].calcLongestDistance();
            }
        }
    }
}
