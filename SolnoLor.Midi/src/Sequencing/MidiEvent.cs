/*
 * Pairs a message with a tick position that the setter keeps non-negative; cloning also clones the
 * message through its own Clone.
 */
using System;
using SolnoLor.Midi.Messages;

namespace SolnoLor.Midi.Sequencing {
	public struct MidiEvent : ICloneable {

		private IMidiMessage message;

		private int ticks;

		/// <summary>
		/// A null message stays null in the copy.
		/// </summary>
		public object Clone() {
			IMidiMessage newMessage = null;

			if (Message != null) {
				newMessage = (IMidiMessage)Message.Clone();
			}

			return new MidiEvent(newMessage, Ticks);
		}

		public MidiEvent(IMidiMessage message, int ticks) {
			this.message = message;
			this.ticks = ticks;
		}

		public IMidiMessage Message {
			get { return message; }
			set { message = value; }
		}

		/// <summary>
		/// Only this setter rejects negative ticks; the constructor stores its ticks argument
		/// without checking it.
		/// </summary>
		public int Ticks {
			get { return ticks; }
			set {
				if (value < 0) {
					throw new ArgumentOutOfRangeException("Ticks", value,
							"Ticks value out of range.");
				}

				ticks = value;
			}
		}
	} // struct MidiEvent
} // namespace
