/*
 * Marks a point in time by an integer offset and a fractional start, and collects any number of
 * command objects there.
 */
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.Midi {
  public class MidiTimeEvent {

		public MidiTimeEvent(int time) {
			this.startOffset = time;
		}

		public int startOffset;
		public Fraction start;
		public List<object> commands = new List<object>();
	}
}
