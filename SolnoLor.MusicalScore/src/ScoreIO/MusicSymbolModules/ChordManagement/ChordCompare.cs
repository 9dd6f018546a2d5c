/*
 * Holds a float comparer that puts larger values first, so sorting with it gives descending
 * distances.
 */
using SolnoLor.MusicalScore.VoiceData;
using System.Collections.Generic;

namespace SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules.ChordManagement
{
	public class ChordCompare
	{
		private class ChordDistanceComparer : IComparer<float>
		{
			public int Compare(float x, float y)
			{
				if (y > x)
					return 1;
				else if (x > y)
					return -1;
				else
					return 0;
			}
		}
	}
}
