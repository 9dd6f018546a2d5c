/*
 * Wraps one MidiEvent in EventArgs for handlers; since MidiEvent is a struct, it is stored as a
 * copy.
 */
using System;

namespace SolnoLor.Midi.Sequencing {
	// For passing MidiEvents "Event" with handlers.

	public class MidiEventArgs : EventArgs {

		private MidiEvent evt;

		public MidiEventArgs(MidiEvent e) {
			this.evt = e;
		}

		public MidiEvent MidiEvent {
			get { return evt; }
		}
	} // class MidiEventArgs
} // namespace
