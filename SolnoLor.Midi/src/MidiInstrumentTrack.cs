/*
 * Holds one instrument's timed events in a list created up front, so TimeEvents is never null,
 * plus its instrument id, average key and note flag.
 */
using System.Collections.Generic;

namespace SolnoLor.Midi {
  public class MidiInstrumentTrack {
    public float AverageKey;
    public bool hasNotes;
    public int MidiInstrumentId;
    private List<MidiTimeEvent> timeEvents = new List<MidiTimeEvent>();

    public List<MidiTimeEvent> TimeEvents {
      get { return timeEvents;}
    }
  }
}
