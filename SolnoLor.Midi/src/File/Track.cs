using System.Collections.Generic;
using SolnoLor.Midi.Sequencing;

namespace SolnoLor.Midi.File
{
    /// <summary>
    /// The events of one midi track in file order; each event's Ticks are the delta to the event
    /// before it.
    /// </summary>
    public class Track
    {
        public List<MidiEvent> MidiEventsList { get; } = new List<MidiEvent>();

        public int Count
        {
            get { return MidiEventsList.Count; }
        }

        public MidiEvent this[int index]
        {
            get { return MidiEventsList[index]; }
        }
    }
}
