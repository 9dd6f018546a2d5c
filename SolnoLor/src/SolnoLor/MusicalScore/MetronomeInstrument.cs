using System;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Enums;
using GalmeTix.Helpers;

namespace SolnoLor.MusicalScore
{
    /// <summary>
    /// Stands in as an instrument for the metronome clicks, so the metronome can be set like any
    /// instrument. A change asked of the instrument itself goes through its controller (the core),
    /// which stores the value and tells the listeners.
    /// </summary>
    public class MetronomeInstrument : ISettableInstrument
    {
        protected IInstrumentController instrumentController;

        public MetronomeInstrument(int id, string name, bool audible, bool solo, float volume, MidiInstrument midiInstrumentId)
        {
            Id = id;
            Name = name;
            Audible = audible;
            Solo = solo;
            Volume = volume;
            MidiInstrumentId = midiInstrumentId;
        }

        public int Id { get; }

        public string Name { get; }

        public bool Audible { get; set; }

        public bool Solo { get; set; }

        public bool Mute { get; set; }

        public bool Visible { get; set; }

        public bool Following { get; set; }

        public bool PitchMonitor { get; set; }

        public bool Highlight { get; set; }

        public float Volume { get; set; }

        public MidiInstrument MidiInstrumentId { get; set; }

        public TransposingInstrument NotateFor { get; set; }

        public int Transpose => 0;

        public int SourceGivenTranspose => 0;

        public InstrumentParameterChangedDelegate InstrumentParameterChanged { get; set; }

        public void SetInstrumentController(IInstrumentController instrumentController)
        {
            this.instrumentController = instrumentController;
        }

        public void setInstrumentParameter(InstrumentParameters parameter, object value)
        {
            instrumentController?.requestInstrumentParameter(Id, parameter, value);
        }

        // the metronome has no voices or staves
        public void setVoiceAudible(int voiceId, bool audible) { }

        public void setStaffAudible(int staffId, bool audible) { }

        public void setVoiceFollowing(int voiceId, bool follow) { }

        public void setStaffFollow(int staffId, bool follow) { }

        public void setVoicePitchMonitor(int voiceId, bool pitchMonitor) { }

        public void setStaffPitchMonitor(int staffId, bool pitchMonitor) { }

        public void Dispose()
        {
            InstrumentParameterChanged = null;
        }
    }
}
