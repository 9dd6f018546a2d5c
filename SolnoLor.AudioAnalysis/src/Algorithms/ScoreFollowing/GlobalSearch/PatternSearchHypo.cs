/*
 * Builds pattern hypotheses over a graph of sources. Each PatternSearchHypoSource stands for a set
 * of expected tones at one or more score positions and keeps edges in both directions. Links are
 * added with addSuccessorLink, after which calcLongestDistance sets how long this source's
 * hypotheses stay alive. On each step, createHypos links the open source-to-source hypos of
 * predecessor sources to this source, lets them grow PatternSearchHypo chains over its positions,
 * and starts a new chain from any positions left over. New hypos are buffered and published by
 * addBufferesSourceToSourceAndPatternHypos, which also removes positions shared between buffered
 * hypos.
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
	/// A node in a chain of hypotheses. Positions holds the score positions still consistent with
	/// the chain, and Length counts steps from the root, which has Length 0. The comparer orders
	/// nodes by MaxScore, then by Positions.Count, ascending.
	/// </summary>
	class PatternSearchHypo : IComparer<PatternSearchHypo>
	{
		public PatternSearchHypo(ref List<int> positions, AudioTimestamp timestamp, PatternSearchHypoSource source)
		{
			LastTimestamp = timestamp;
			Source = source;
			Positions = positions;
			Deleted = false;
			Length = 0;
			MaxLengthScore = int.MinValue;
			// Before a node qualifies, MaxScore is minus the number of steps still missing.
			// Example: a root gets -4 when MinHypoLength is 4.
			MaxScore = Length - source.Search.MinHypoLength;
			ID = instanceCounter;
			instanceCounter++;
		}

		public PatternSearchHypo(PatternSearchHypo predecessor, ref List<int> positions, AudioTimestamp timestamp, PatternSearchHypoSource source, PatternBasedHypoSearch search) : this(ref positions, timestamp, source)
		{
			Predecessor = predecessor;

			// Every non-root node points at the chain's first node, taken from the predecessor.
			if (predecessor.root != null)
			{
				root = predecessor.root;
			}
			else
			{
				root = predecessor;
			}

			this.Length = predecessor.Length + 1;

			// Example: with MinHypoLength 3, the node at Length 3 gets scores and is reported to
			// the search, while a node at Length 1 gets MaxScore -2.
			if(this.Length >= search.MinHypoLength)
			{
				calculateScores();
				search.hypoQualified(this);
			}
			else
			{
				MaxScore = Length - source.Search.MinHypoLength;
			}
		}

		public List<int> Positions { get; private set; }

		public int Length { get; private set; }

		public AudioTimestamp LastTimestamp { get; private set; }

		public PatternSearchHypo Predecessor { get; private set; }

		public List<PatternSearchHypo> Successors { get; private set; }

		public PatternSearchHypoSource Source { get; private set; }

		public bool Deleted { get; set; }

		public float[] Scores { get; private set; }

		public float MaxScore { get; private set; }

		public float[] LengthScores { get; private set; }

		public float MaxLengthScore { get; private set; }

		public float[] SpeedScores { get; private set; }

		public readonly uint ID;
		private static uint instanceCounter;

		public int[] NumHoles { get; private set; }

		public int[] TotalLength { get; private set; }

		/// <summary>
		/// The node expires once more than LongestTimeDistanceToNextSource has passed since its
		/// last timestamp. Example: with LastTimestamp at 1000 and a distance of 500, it expires at
		/// any current time above 1500.
		/// </summary>
		public bool hasExpired(AudioTimestamp currentTimestamp)
		{
			if (LastTimestamp.alternativeStartTimeMs + Source.LongestTimeDistanceToNextSource < currentTimestamp.alternativeStartTimeMs)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Successors is created only by addSuccessor, so null means no successor was ever added.
		/// </summary>
		public bool isLeaf()
		{
			if(Successors == null)
			{
				return true;
			}
			return false;
		}

		public void addSuccessor(PatternSearchHypo successor)
		{
			if(Successors == null)
			{
				Successors = new List<PatternSearchHypo>();
			}
			Successors.Add(successor);
		}

		/// <summary>
		/// returns the string of the path to this hypo starting at the root by recursively
		/// calling this method for the Predecessor if present
		/// </summary>
		/// <returns></returns>
		public string getPathString()
		{
			// Each node adds a segment such as "(3 5 ) --> ", and the predecessor's string goes in
			// front, so the root comes first.
			string pathString = "(";
			foreach(var position in this.Positions)
			{
				pathString += position.ToString() + " ";
			}
			pathString += ") --> ";

			if(this.Predecessor != null)
			{
				pathString = this.Predecessor.getPathString() + pathString;
			}
			else
			{
				return pathString;
			}

			return pathString;
		}

		#region private

		private readonly PatternSearchHypo root = null;

		/// <summary>
		/// Counts, for each position, how many score positions were skipped going back along the
		/// chain. Each position is traced to a predecessor position at most NumHolesAllowed + 1
		/// below it, adding distance - 1 holes. Example: with NumHolesAllowed 1, position 12
		/// against predecessor position 10 gives distance 2, so one hole is added and the trace
		/// continues from 10.
		/// </summary>
		private void calculateScores()
		{
			var positions = this.Positions.ToArray();
			int[] numHoles = new int[positions.Length];
			this.NumHoles = numHoles;

			for (int i = 0; i < numHoles.Length; i++)
			{
				numHoles[i] = 0;
			}

			PatternSearchHypo currentRecursiveStepHypo = this.Predecessor;
			while(currentRecursiveStepHypo != null)
			{
				var predecessorPositions = currentRecursiveStepHypo.Positions;

				int start = 0;
				for (int j = 0; j < positions.Length; j++)
				{
					// All j share start, which only moves forward, so predecessor positions passed
					// over for one entry are not checked for later ones. A negative distance ends
					// the scan for the current entry.
					for (; start < predecessorPositions.Count; start++)
					{
						var distance = positions[j] - predecessorPositions[start];

						if (distance < 0)
						{
							break;
						}

						if (distance <= this.Source.Search.NumHolesAllowed + 1)
						{
							positions[j] = predecessorPositions[start];
							numHoles[j] += distance - 1;

							// A predecessor's own hole counts already include its ancestors, so
							// they are added here and the walk stops after this level. Without
							// them, the walk moves one level further back using the remapped
							// positions.
							if (currentRecursiveStepHypo.NumHoles != null)
							{
								numHoles[j] += currentRecursiveStepHypo.NumHoles[start];
							}

							break;
						}
					}
				}

				if (currentRecursiveStepHypo.NumHoles != null)
				{
					break;
				}

				currentRecursiveStepHypo = currentRecursiveStepHypo.Predecessor;
			}

			LengthScores = new float[numHoles.Length];
			for(var i = 0; i < LengthScores.Length; i++)
			{
				// Each hole costs 1.1 against the length. Example: Length 5 with 2 holes scores 5
				// - 2.2 = 2.8.
				LengthScores[i] = Length - NumHoles[i] * 1.1f;
				this.MaxLengthScore = Math.Max(this.MaxLengthScore, LengthScores[i]);
			}

			this.MaxScore = MaxLengthScore;
		}

		public override string ToString()
		{
			string returnString = "MaxScore: " + string.Format("{0:f}", MaxScore) + ", Length: " + Length.ToString() + " { ";
			foreach (var position in Positions)
			{
				returnString += position.ToString() + " ";
			}
			returnString += "}";

			return returnString;
		}
		#endregion // private

		public int Compare(PatternSearchHypo x, PatternSearchHypo y)
		{
			if (x.MaxScore > y.MaxScore)
			{
				return 1;
			}
			if (y.MaxScore > x.MaxScore)
			{
				return -1;
			}
			if (x.Positions.Count > y.Positions.Count)
			{
				return 1;
			}
			if (y.Positions.Count > x.Positions.Count)
			{
				return -1;
			}
			return 0;
		}
	}

	class PatternSearchHypoSource
	{
		#region constructors

		/// <summary>
		/// One empty time-window list is created for each distinct rounded FractionalKey.
		/// addPosition looks these keys up and throws KeyNotFoundException for any other key.
		/// </summary>
		public PatternSearchHypoSource(List<ExpectedTone> tones, PatternBasedHypoSearch search)
		{
			this.tones = tones;
			this.search = search;

			foreach (var tone in tones)
			{
				var index = (int)Math.Round(tone.FractionalKey);
				if (!timeWindowDict.ContainsKey(index))
				{
					timeWindowDict.Add(index, new List<float>());
				}
			}

			PatternSearchHypoSource.instanceCounter++;
		}

		#endregion //constructors

		#region properties

		/// <summary>
		/// This is 0 until calcLongestDistance runs, and PatternSearchHypo.hasExpired adds it to a
		/// hypo's last timestamp.
		/// </summary>
		public double LongestTimeDistanceToNextSource { get; private set; }

		public List<PatternSearchHypo> Hypos { get { return hypos; } }

		public PatternBasedHypoSearch Search { get { return search; } }

		#endregion // properties

		#region methods

		public void addTone(PersistentTone tone)
		{
			addedTones.Add(tone);
		}

		public void createHypos(AudioTimestamp currentTimestamp)
		{
			var edgesToDeleteOut = new List<KeyValuePair<GraphEdge, List<AudioTimestamp>>>();
			List<AudioTimestamp> timestampsToDeleteOut = null;

			List<SourceToSourceHypo> openEdgeToLinkedHypos = new List<SourceToSourceHypo>();

			// first iterate through all edges leadsing in to this Source
			foreach (var edge in edgesIn)
			{
				//then iterate through all linked Patterns to this edge of the edges's source
				foreach (var linkedSourceToSourceHypo in edge.LinkedSource.openSourceToSourceHypos)
				{
					// In edgesIn, LinkedSource is the predecessor (see addSuccessorLink). Expired
					// entries cannot be removed while their dictionary is being enumerated, so
					// their keys are collected per edge and removed after the loops.
					var expired = linkedSourceToSourceHypo.Value.hasExpired(currentTimestamp);

					if (!expired)
					{
						var newLinkedHypo = linkedSourceToSourceHypo.Value.linkToEdge(edge, currentTimestamp);
						if (newLinkedHypo != null)
						{
							openEdgeToLinkedHypos.Add(newLinkedHypo);
						}
					}

					if (expired)
					{
						if (timestampsToDeleteOut == null)
						{
							timestampsToDeleteOut = new List<AudioTimestamp>();
							edgesToDeleteOut.Add(new KeyValuePair<GraphEdge, List<AudioTimestamp>>(edge, timestampsToDeleteOut));
						}
						timestampsToDeleteOut.Add(linkedSourceToSourceHypo.Key);
					}
				}
				// Reset for each edge, so the next edge with expired entries gets its own list.
				timestampsToDeleteOut = null;
			}

			foreach (var edge in edgesToDeleteOut)
			{
				foreach (var timestampToDelete in edge.Value)
				{
					edge.Key.LinkedSource.openSourceToSourceHypos[timestampToDelete].Dispose();
					edge.Key.LinkedSource.openSourceToSourceHypos.Remove(timestampToDelete);
				}
			}

			// growHypos receives this copy by reference. Once the copy is empty, the remaining
			// linked hypos are skipped.
			var currentPositions = new List<int>(positions);

			foreach (var openEdgeToLinkedHypo in openEdgeToLinkedHypos)
			{
				if (currentPositions.Count == 0)
				{
					break;
				}

				openEdgeToLinkedHypo.growHypos(ref currentPositions, this.search);
			}

			if (currentPositions.Count > 0)
			{
				var rootHypo = new PatternSearchHypo(ref currentPositions, currentTimestamp, this);
				hypos.Insert(0, rootHypo);
				currentPositions = null;
			}

			// The new source-to-source hypo waits in openSourceToSourceHyposTemp, which
			// createHypos never reads. It becomes visible only after
			// addBufferesSourceToSourceAndPatternHypos runs.
			createAndBufferSourceToSourceHypo(currentTimestamp);
			addedTones.Clear();
		}

		public void createAndBufferSourceToSourceHypo(AudioTimestamp currentTimestamp)
		{
			// Only one buffered entry is kept per timestamp. A repeated call with the same
			// timestamp neither replaces it nor registers the source again.
			if (!openSourceToSourceHyposTemp.ContainsKey(currentTimestamp))
			{
				openSourceToSourceHyposTemp.Add(currentTimestamp, new SourceToSourceHypo(currentTimestamp, this));
				search.addSourceToRecentlyLinkedSourceList(this);
			}
		}

		/// <summary>
		/// adds all buffered Pattern hypotheses [openSourceToSourceHyposTemp] to the list of available [openSourceToSourceHypos] and adds
		/// all buffered patterns [bufferedPatternHypos] to the list of all hypothesees [hypos]
		/// </summary>
		public void addBufferesSourceToSourceAndPatternHypos()
		{
			// adding source to source hypo
			foreach (var sourceToSource in openSourceToSourceHyposTemp)
			{
				// Dictionary.Add throws ArgumentException if a published entry already has this
				// timestamp.
				openSourceToSourceHypos.Add(sourceToSource.Key, sourceToSource.Value);
			}
			openSourceToSourceHyposTemp.Clear();

			// adding buffered patterns all at once
			for (var i = bufferedPatternHypos.Count - 1; i >= 0; i--)
			{
				PatternSearchHypo newHypo = bufferedPatternHypos[i];

				for (var j = i - 1; j >= 0; j--)
				{
					var comparedHypo = bufferedPatternHypos[j];
					int x = 0, y = 0;
					while (x < newHypo.Positions.Count && y < comparedHypo.Positions.Count)
					{
						int v1 = newHypo.Positions[x];
						int v2 = comparedHypo.Positions[y];

						if (v1 == v2)
						{
							comparedHypo.Positions.RemoveAt(y);
							x++;
							continue;
						}
						// smaller beats are sorted ascending in the list, thus high beat indexes
						// appear early in the list, which means if the compared new high beat is
						// after the high beat of the checked hypo (which was created earlier)
						// we do not need to check it
						if (v2 > v1)
						{
							x++;
							continue;
						}
						if (v1 > v2)
						{
							y++;
							continue;
						}
					}
					// all counting values of the newly created hypo are most probaly incorrect since
					// this hypo was just shortened, thus it has to be deleted
					if (comparedHypo.Positions.Count == 0)
					{
						comparedHypo.Deleted = true;
						bufferedPatternHypos.RemoveAt(j);
						// The removed hypo was below i, so removing it moves newHypo down one
						// slot.
						i--;
					}
				}
				// newHypo is its own comparer, so Hypos stays ordered by
				// PatternSearchHypo.Compare.
				CollectionUtils.addSorted(this.Hypos, newHypo, newHypo, false);
			}

			bufferedPatternHypos.Clear();
		}

		public void bufferPatternHypoForAdding(PatternSearchHypo hypo)
		{
			CollectionUtils.addSorted(bufferedPatternHypos, hypo, hypo, false);
		}

		public void addPosition(int position, List<ExpectedTone> tones)
		{
			this.positions.Add(position);
			foreach (var tone in tones)
			{
				var timeWindows = this.timeWindowDict[(int)Math.Round(tone.FractionalKey)];
				var value = tone.Length.RealValue;

				CollectionUtils.addSorted(timeWindows, value, Comparer<float>.Default, true);
			}
		}

		/// <summary>
		/// Edges are found by a linear search on LinkedSource, so the same two sources share one
		/// edge in each direction. The in-edge on the successor gets the same link with the two
		/// positions swapped.
		/// </summary>
		public void addSuccessorLink(PatternSearchHypoSource successor, int position, int successorPosition,
			PlaybackSettings playbackSettingsMin, PlaybackSettings playbackSettingsMax, List<List<ExpectedTone>> newTones)
		{
			// find or create edge in this source to source successor
			GraphEdge outEdge = null;
			foreach (var edge in edgesOut)
			{
				if (edge.LinkedSource.Equals(successor))
				{
					outEdge = edge;
					break;
				}
			}
			if (outEdge == null)
			{
				outEdge = new GraphEdge(this, successor);
				edgesOut.Add(outEdge);
			}

			// add position link
			outEdge.addLink(position, successorPosition, playbackSettingsMin, playbackSettingsMax, newTones);

			// find or create edge in this source's predecessor to this source (bidirectional graph)
			GraphEdge inEdge = null;
			foreach (var edge in successor.edgesIn)
			{
				if (edge.LinkedSource.Equals(this))
				{
					inEdge = edge;
					break;
				}
			}
			if (inEdge == null)
			{
				inEdge = new GraphEdge(successor, this);
				successor.edgesIn.Add(inEdge);
			}

			// add position link
			inEdge.addLink(successorPosition, position, playbackSettingsMin, playbackSettingsMax, newTones);
		}

		/// <summary>
		/// Takes the largest second key element of the last time window on each out edge, or 0 if
		/// there are no out edges. Call it after all links are added, or later edges are not
		/// counted.
		/// </summary>
		public void calcLongestDistance()
		{
			this.LongestTimeDistanceToNextSource = 0;
			foreach (var edgeOut in edgesOut)
			{
				this.LongestTimeDistanceToNextSource = Math.Max(this.LongestTimeDistanceToNextSource, edgeOut.TimeWindows[edgeOut.TimeWindows.Count - 1].Key[1]);
			}
				
		}

		/// <summary>
		/// Keys are compared pair by pair by index, so order matters, and two keys count as equal
		/// when they differ by at most 1e-6.
		/// </summary>
		public bool tonesAreEqual(List<ExpectedTone> tones)
		{
			if (this.tones.Count != tones.Count)
			{
				return false;
			}

			for (int i = 0; i < this.tones.Count; i++)
			{
				var tone1 = this.tones[i];
				var tone2 = tones[i];
				if (Math.Abs(tone1.FractionalKey - tone2.FractionalKey) > 1e-6f)
				{
					return false;
				}
			}

			return true;
		}

		#endregion // methods

		#region private

		private PatternBasedHypoSearch search;
		readonly List<GraphEdge> edgesOut = new List<GraphEdge>();
		readonly List<GraphEdge> edgesIn = new List<GraphEdge>();

		readonly List<int> positions = new List<int>();
		Dictionary<int, List<float>> timeWindowDict = new Dictionary<int, List<float>>();

		List<ExpectedTone> tones;

		List<PersistentTone> addedTones = new List<PersistentTone>();

		List<PatternSearchHypo> hypos = new List<PatternSearchHypo>();

		private Dictionary<AudioTimestamp, SourceToSourceHypo> openSourceToSourceHypos = new Dictionary<AudioTimestamp, SourceToSourceHypo>();
		private Dictionary<AudioTimestamp, SourceToSourceHypo> openSourceToSourceHyposTemp = new Dictionary<AudioTimestamp, SourceToSourceHypo>();

		List<PatternSearchHypo> bufferedPatternHypos = new List<PatternSearchHypo>();

		private static int instanceCounter = 0;

		#endregion
	}
}
