/*
 * Groups note lengths with how often each occurs. It keeps a count-weighted mean length and sorts
 * groups so the most frequent come first.
 */
using System;
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.Midi {
  public class NoteLengthEntry : IComparable<NoteLengthEntry> {
    public Fraction FractionalDuration;
    public int numberOfBaseDurations;
    public Fraction BaseMultipleFraction;
    public Fraction TotalFraction;
    public float Length;
    public int CombinedCount;

			private List<KeyValuePair<int,int>> lengths = new List<KeyValuePair<int,int>>();

		public List<KeyValuePair<int, int>> Lengths { get { return lengths; } }

			public NoteLengthEntry(KeyValuePair<int, int> lengthEntry) {
			Add(lengthEntry);
		}

		/// <summary>
		/// Recomputes both totals from every stored pair, reading Key as a length and Value as its
		/// count: (240,3) and (480,1) give CombinedCount 4 and Length 1200/4 = 300.
		/// </summary>
		public void Add(KeyValuePair<int, int> lengthEntry) {
			lengths.Add(lengthEntry);
			float sum = 0;
			int count = 0;
			foreach (KeyValuePair<int, int> entry in lengths) {
				sum += entry.Key * entry.Value;
				count += entry.Value;
			}
			this.CombinedCount = count;
			this.Length = sum / count;
		}

		/// <summary>
		/// A higher CombinedCount sorts earlier, and equal counts compare as 0.
		/// </summary>
		public int CompareTo(NoteLengthEntry other) {
			// This is to make it sort by descending instead of ascending
			if (this.CombinedCount < other.CombinedCount)
				return 1;
			else if (this.CombinedCount > other.CombinedCount)
				return -1;
			else
				return 0;
		}
	}
}
