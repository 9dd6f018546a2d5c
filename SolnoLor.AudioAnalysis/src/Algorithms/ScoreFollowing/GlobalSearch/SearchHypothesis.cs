using System.Collections.Generic;

using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.GlobalSearch
{
	/// <summary>
	/// An instance of this class represents a hypothesis of the current position.
	/// It is linked to a predecessor and can create successing instances of itself.
	/// An instance does not have a position of its own but one can be retrieved
	/// from the source.
	/// For performance issues instances are not deleted but resetted and filled when deleted
	/// so memory usage stays on a constant low level.
	/// </summary>
    class SearchHypothesis : System.IComparable<SearchHypothesis>
    {
		/// <summary>
		/// Counters and the instance list are static and shared by every search.
		/// </summary>
		public static uint instanceCounter = 0;
		public static int currentInstancesCount = 0;
		public static int longestHypoLength = 0;
		public static List<SearchHypothesis> instanceList = new List<SearchHypothesis>();


		private List<SearchHypothesis> successingHypos = new List<SearchHypothesis>();
        private SearchHypothesisSource source;
        private AudioTimestamp creationTimestamp;
        private SearchHypothesis previousHypothesis;
        private double expirationTime; 
        private List<PersistentTone> persistentTones;
        private double[] nextChildCreationTimeForSuccessingSources = new double[2];
        private double meanStartTime = 0;

        private bool deleted = false;

		/// <summary>
		/// creation of a hypo source
		/// </summary>
		/// <param name="source"></param>
		/// <param name="creationTimestamp"></param>
		/// <param name="persistentTones"></param>
		/// <param name="expirationTime"></param>
		/// <param name="meanPtStartTime"></param>
        public SearchHypothesis(SearchHypothesisSource source, AudioTimestamp creationTimestamp, List<PersistentTone> persistentTones, double expirationTime, double meanPtStartTime)
        {
			instanceCounter++;
            this.reinitialize(source, creationTimestamp,	persistentTones, expirationTime, meanPtStartTime);
        }


		/// <summary>
		/// creation of a child hypo
		/// </summary>
		/// <param name="source"></param>
		/// <param name="creationTimestamp"></param>
		/// <param name="persistentTones"></param>
		/// <param name="expirationTime"></param>
		/// <param name="meanPtStartTime"></param>
		/// <param name="previousHypothesis"></param>
        public SearchHypothesis(SearchHypothesisSource source, AudioTimestamp creationTimestamp, List<PersistentTone> persistentTones, double expirationTime, double meanPtStartTime, SearchHypothesis previousHypothesis)
        {
			instanceCounter++;
			this.reinitialize(source, creationTimestamp, persistentTones, expirationTime, meanPtStartTime, previousHypothesis);
		}

		public SearchHypothesis() { }

		public int Length { get; private set; }

		public int Position
        {
            get { return source.Position; }
        }

        /// <summary>
        /// An empty tone list divides by zero and gives NaN.
        /// </summary>
        public static double calcMeanPtTime(List<PersistentTone> persistentTones)
        {
            double meanStartTime = 0;
            foreach (PersistentTone persistentTone in persistentTones)
            {
                meanStartTime += persistentTone.AlternativeStartTimeMs;
            }
            meanStartTime /= (double)persistentTones.Count;
            return meanStartTime;
        }

        public bool shouldBeRemovedFromQualifiedList(AudioTimestamp currentTimestamp)
        {
            // A guess with children leaves the qualified list, since its successors carry it
            // further.
            if(deleted || currentTimestamp.alternativeStartTimeMs > expirationTime || this.hasChildren())
            {
                return true;
            }
            return false;
        }

        public bool hasExpired(AudioTimestamp currentTimestamp)
        {
            if (deleted)
            {
                return true;
            }

            // A guess with children never expires, however old it is.
            if (successingHypos.Count > 0)
            {
                return false;
            }

            if (currentTimestamp.alternativeStartTimeMs > expirationTime)
            {
                return true;
            }

            return false;
        }

        public bool hasChildren()
        {
            if (this.successingHypos.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only childless guesses may be reused; otherwise false is returned and nothing changes.
        /// </summary>
        public bool resetTime(SearchHypothesisSource source, AudioTimestamp creationTimestamp, List<PersistentTone> persistentTones, double expirationTime, double meanPtStartTime)
        {
            if (this.hasChildren())
            {
                return false;
            }
            initialize(source, creationTimestamp, persistentTones, expirationTime, meanPtStartTime);

            return true;
        }

		/// <summary>
		/// to be used when creating a root-node hypo for a pattern position
		/// </summary>
		/// <param name="source"></param>
		/// <param name="creationTimestamp"></param>
		/// <param name="persistentTones"></param>
		/// <param name="expirationTime"></param>
		/// <param name="meanPtStartTime"></param>
        public void reinitialize(SearchHypothesisSource source, AudioTimestamp creationTimestamp, List<PersistentTone> persistentTones, double expirationTime, double meanPtStartTime)
		{ 
            this.initialize(source, creationTimestamp, persistentTones, expirationTime, meanPtStartTime);
            deleted = false;
            this.previousHypothesis = null;
            // -1 marks a successor slot as not yet used; the array has room for two successors
            // only.
            for (int i = 0; i < nextChildCreationTimeForSuccessingSources.Length; i++)
            {
                nextChildCreationTimeForSuccessingSources[i] = -1;
            }
			// Every call counts as a new live instance, including reuse through reinitialize.
			this.Length = 1;

			currentInstancesCount++;
        }

		/// <summary>
		/// to be used when creating a successor node to a pattern position
		/// </summary>
		/// <param name="source"></param>
		/// <param name="creationTimestamp"></param>
		/// <param name="persistentTones"></param>
		/// <param name="expirationTime"></param>
		/// <param name="meanPtStartTime"></param>
		/// <param name="previousHypothesis"></param>
        public void reinitialize(SearchHypothesisSource source, AudioTimestamp creationTimestamp, 
			List<PersistentTone> persistentTones, double expirationTime, double meanPtStartTime, SearchHypothesis previousHypothesis)
        {
            this.reinitialize(source, creationTimestamp, persistentTones, expirationTime, meanPtStartTime);
            this.previousHypothesis = previousHypothesis;
            this.Length = previousHypothesis.Length + 1;

			// The static longest length is only ever raised, never lowered.
			if(this.Length > longestHypoLength)
			{
				longestHypoLength = this.Length;
			}

			if(this.Length >= this.source.HypothesisBasedSearch.MinHypoLength)
			{
				this.source.HypothesisBasedSearch.hypothesisReachedQualificationScore(this);
			}
        }

        public SearchHypothesis createSuccessingHypotheses(List<PersistentTone> persistentTones,
			AudioTimestamp currentTimestamp, SourceDistance distToNextHyposSource, SearchHypothesisSource newHyposSource,
			int successorIndex)
		{
            double meanStartTimeOfNewPersistentTones = calcMeanPtTime(persistentTones);

			// A child is made only when the new tones' mean start time lies within the min and max
			// distance of this guess's mean start, e.g. mean 1000 with distance 200 to 400 accepts
			// 1200 to 1400.
			if ((meanStartTime + distToNextHyposSource.MinDist) <= meanStartTimeOfNewPersistentTones
				&& meanStartTimeOfNewPersistentTones <= meanStartTime + distToNextHyposSource.MaxDist)
			{
                // Each successor slot yields at most one child, because the slot keeps its
                // creation time from then on.
                if (this.nextChildCreationTimeForSuccessingSources[successorIndex] < 0)
                {
                    return this.getOrCreateHypo(meanStartTimeOfNewPersistentTones, persistentTones, currentTimestamp, newHyposSource, successorIndex);
                }
            }
			return null;
		}

		/// <summary>
		/// Removes itself from all lists and checks, whether it was the last successor of its predecessor
		/// and cascadingly deletes a hypothesis from a source's list if it has no successors.
		/// </summary>
		/// <returns>true, if hypo is deleted, else false</returns>
		public bool deleteHypoCascadingIfNecessary()
        {
            if(deleted == true)
            {
                return true;
            }

			// Only a guess without children is removed; then its predecessor is checked the same
			// way, so a chain is trimmed upwards.
			if (successingHypos.Count == 0)
			{
                source.removeHypoFromList(this);
				if (previousHypothesis != null)
				{
                    previousHypothesis.successingHypos.Remove(this);
                    previousHypothesis.deleteHypoCascadingIfNecessary();
				}

				currentInstancesCount--;

				deleted = true;

				return true;
			}
			else
			{
				return false;
			}
        }

		/// <summary>
		/// Compares this hypothesis to another by length first, position last.
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		public int CompareTo(SearchHypothesis other)
        {
			if (this.Length == other.Length)
			{
				if (this.Position < other.Position)
				{
					return -1;
				}
				else if (this.Position > other.Position)
				{
					return 1;
				}
				else
				{
					return 0;
				}
			}
			else if (this.Length > other.Length)
			{
				return -1;
			}
			else if (this.Length < other.Length)
			{
				return 1;
			}
			else
			{
				return 0;
			}
        }


		#region private

		/// <summary>
		/// marks the successor index as used at the current time and creates a new child hypo
		/// in the new hypo source
		/// </summary>
		/// <param name="newHypoMeanStartTime"></param>
		/// <param name="persistentTones"></param>
		/// <param name="currentTimestamp"></param>
		/// <param name="newHyposSource"></param>
		/// <param name="successorIndex"></param>
		/// <returns>hypo</returns>
		private SearchHypothesis getOrCreateHypo(double newHypoMeanStartTime, List<PersistentTone> persistentTones,
			AudioTimestamp currentTimestamp, SearchHypothesisSource newHyposSource, int successorIndex)
		{
			nextChildCreationTimeForSuccessingSources[successorIndex] = currentTimestamp.alternativeStartTimeMs;
			// The child expires MaximumDist after the mean start time of its tones.
			var hypo = new SearchHypothesis(newHyposSource, currentTimestamp, persistentTones, newHypoMeanStartTime + source.MaximumDist, newHypoMeanStartTime, this);
			this.successingHypos.Add(hypo);
			return hypo;
		}

		private void initialize(SearchHypothesisSource source, AudioTimestamp creationTimestamp, 
			List<PersistentTone> persistentTones, double expirationTime, double meanPtStartTime)
		{
			this.source = source;
			this.creationTimestamp = creationTimestamp;
			this.persistentTones = persistentTones;
			this.expirationTime = expirationTime;
			this.meanStartTime = meanPtStartTime;
		}

		#endregion
	}
}
