/*
 * Builds a directed graph of score-position sources and grows search hypotheses along its links as
 * tones arrive. Each SearchHypothesisSource keeps matching successor and predecessor link lists,
 * and each link carries a SourceDistance window. Tones passed to addTone wait until the next
 * createHypotheses call, which uses them and then clears them. That call asks each hypothesis of
 * each predecessor source to create a child in this source, and deletes expired parents as it
 * goes. If no child was created, it reuses a childless hypothesis of its own or starts a new root
 * hypothesis.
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
	/// <summary>
	/// MinDist and MaxDist bound the accepted gap between a parent hypothesis's mean start time and
	/// the mean start time of the new tones, in the same milliseconds as the tone start times.
	/// </summary>
	struct SourceDistance
	{
		public double DefaultDist;
		public double MinDist;
		public double MaxDist;
		public int DistInEntries;

		private SourceDistance(double defaultDist, double minDist, double maxDist, int distInEntries)
		{
			this.DefaultDist = defaultDist;
			this.MinDist = minDist;
			this.MaxDist = maxDist;
			this.DistInEntries = distInEntries;
		}
	}

	class SearchHypothesisSource
	{
		#region constructors

		public SearchHypothesisSource(
			HypothesisBasedSearch hypothesisBasedSearch,
			int position, List<ExpectedTone> notes,
			PlaybackSettings playbackSettings)
		{
			this.HypothesisBasedSearch = hypothesisBasedSearch;
			this.position = position;
			this.notes = notes;
			this.playbackSettings = playbackSettings;

			var playbackSettingsHalved = new PlaybackSettings(playbackSettings.Rhythm, playbackSettings.BeatsPerMinute / 3.0f);
		}

		#endregion constructors

		#region public methods

		/// <summary>
		/// The successor's index list gets the Count taken before the successor entry is added,
		/// which is the index that entry will have. This keeps
		/// predecessorIndex2ThisIndexInPredecessorSuccessorList in step with
		/// linkedHypoSourcesPredecessor. Example: a source that already has two successors records
		/// 2 when it links a third.
		/// </summary>
		public void addLinkedHypothesisSources(SearchHypothesisSource linkedHypoSource, SourceDistance sourceDistance)
		{
			linkedHypoSource.predecessorIndex2ThisIndexInPredecessorSuccessorList.Add(linkedHypoSourcesSuccessors.Count);

			linkedHypoSourcesSuccessors.Add(new KeyValuePair<SearchHypothesisSource, SourceDistance>(linkedHypoSource, sourceDistance));
			linkedHypoSource.linkedHypoSourcesPredecessor.Add(new KeyValuePair<SearchHypothesisSource, SourceDistance>(this, sourceDistance));
		}

        public void addTone(PersistentTone persistentTone)
        {
            newlyAddedTones.Add(persistentTone);
        }

        /// <summary>
        /// collects new hypotheses from the perspective of the calling source's predecessors and all
        /// its linked sources 
        /// </summary>
        /// <param name="currentTimestamp"></param>
        public void createHypotheses(AudioTimestamp currentTimestamp)
		{
			// calc max dist once
			if (this.maximumDist == double.MinValue)
            {
                // double.MinValue marks the maximum as not yet computed. With no successors it
                // stays at that value, and this loop runs again on every call.
                foreach (KeyValuePair<SearchHypothesisSource, SourceDistance> keyValuePair in linkedHypoSourcesSuccessors)
                {
					this.maximumDist = Math.Max(this.maximumDist, keyValuePair.Value.MaxDist);
                }
            }

            // The current time is the mean start time of a fresh root hypothesis and the base of
            // its expiration, which is this value plus maximumDist.
            double policyMaximumDist = currentTimestamp.alternativeStartTimeMs;
            // This stays true while no child has been created. True after the loop means a root
            // hypothesis must be supplied below.
            bool hypothesisHasBeenCreated = true;
            for (int i = 0; i < linkedHypoSourcesPredecessor.Count; i++)
            {
                KeyValuePair<SearchHypothesisSource, SourceDistance> keyValuePair = linkedHypoSourcesPredecessor[i];

                for(int j = 0;  j < keyValuePair.Key.hypotheses.Count; j++)
                {
                    SearchHypothesis hypothesis = keyValuePair.Key.hypotheses[j];
                    // The predecessor index tells the parent hypothesis which of its source's
                    // successor slots this source occupies.
                    SearchHypothesis newHypo = hypothesis.createSuccessingHypotheses(newlyAddedTones, 
						currentTimestamp, keyValuePair.Value, this, this.predecessorIndex2ThisIndexInPredecessorSuccessorList[i]);

                    if (newHypo != null)
                    {
                        hypotheses.Add(newHypo);
                        hypothesisHasBeenCreated = false;
                    }
                    else
                    {
						// when source starts and expiration distance of old hypotheses is still valid this hypo
						// does not have to be deleted, but since that never happens the if condition is retained
                        if (hypothesis.hasExpired(currentTimestamp))
                        {
                            // Deletion removes the hypothesis from the list being walked, so j
                            // steps back to avoid skipping the element that moves into its place.
                            bool deleted = hypothesis.deleteHypoCascadingIfNecessary();
                            if (deleted)
                            {
								// fixes hypo iteration
                                j--; 
                            }
                        }
                    }
                }

            }

            if (hypothesisHasBeenCreated)
            {
                bool foundInstanceToResetTime = false;
                // Only the first childless hypothesis is reused. If every hypothesis has children,
                // a new root hypothesis is appended instead.
                foreach (SearchHypothesis searchHypoInstance in hypotheses)
                {
                    if (!searchHypoInstance.hasChildren())
                    {
                        foundInstanceToResetTime = true;
                        searchHypoInstance.resetTime(this, currentTimestamp, newlyAddedTones,
                            policyMaximumDist + maximumDist, policyMaximumDist);
                        break;
                    }
                }
                if (!foundInstanceToResetTime)
                {
                    SearchHypothesis newHypothesis = new SearchHypothesis(this, currentTimestamp, newlyAddedTones,
                        policyMaximumDist + maximumDist, policyMaximumDist);
                    hypotheses.Add(newHypothesis);
                }
            }

            // Each batch of tones is used once, so the next call sees only tones added after this
            // one.
            newlyAddedTones.Clear();
        }

		public void removeHypoFromList(SearchHypothesis searchHypothesis)
		{
			this.hypotheses.Remove(searchHypothesis);
		}

		#endregion methods

		#region public properties

		public List<KeyValuePair<SearchHypothesisSource, SourceDistance>> LinkedHypoSourcesSuccessors
		{
			get { return linkedHypoSourcesSuccessors; }
		}

		public int IndexInPreviousHyposList { get; private set; }
		public List<ExpectedTone> Notes { get { return notes; } }
		public int Position { get { return position; } }
		public double MaximumDist { get { return maximumDist; } }

		public int NumSuccessingSources { get { return linkedHypoSourcesSuccessors.Count; } }
		#endregion public properties

		#region private

		public readonly HypothesisBasedSearch HypothesisBasedSearch;

		private int position;
		private List<ExpectedTone> notes;
		private PlaybackSettings playbackSettings;

		private List<KeyValuePair<SearchHypothesisSource, SourceDistance>> linkedHypoSourcesSuccessors = new List<KeyValuePair<SearchHypothesisSource, SourceDistance>>();
		private List<KeyValuePair<SearchHypothesisSource, SourceDistance>> linkedHypoSourcesPredecessor = new List<KeyValuePair<SearchHypothesisSource, SourceDistance>>();

        /// <summary>
        /// Entry i is this source's index in the successor list of the predecessor at
        /// linkedHypoSourcesPredecessor[i].
        /// </summary>
        private List<int> predecessorIndex2ThisIndexInPredecessorSuccessorList = new List<int>();

		private List<SearchHypothesis> hypotheses = new List<SearchHypothesis>();
        private List<PersistentTone> newlyAddedTones = new List<PersistentTone>();

		private double maximumDist = double.MinValue;

		#endregion // private
	}
}
