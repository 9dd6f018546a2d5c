/*
 * Ties a key and its raw and corrected lengths to a time event and a fractional duration, and
 * marks rests.
 */
using SolnoLor.Common.DataObjects;

namespace SolnoLor.Midi {
  public class MidiNoteEntry {
    public MidiTimeEvent timeEvent;
    public int key;
		public int length;
		public int correctedLength;
		public bool isRest = false;

		public Fraction duration;
	}
}
