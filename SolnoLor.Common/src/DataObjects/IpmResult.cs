/*
 * Holds the outcome of one scored practice run: note counts, tempo, and pitch and timing accuracy,
 * all as plain settable properties.
 */
using System;

namespace SolnoLor.Common.DataObjects
{
	public class IpmResult
	{		
		#region Properties

		public String Id { get; set; }
		public uint Total { get; set; }
		public uint NotesPlayed { get; set; }
		public uint NotesHit { get; set; }
		public uint Tempo { get; set; }
		public float PitchAccuracy { get; set; }
		public float TimingAccuracy { get; set; }

		#endregion

		public IpmResult()
		{
		}
	}
}
