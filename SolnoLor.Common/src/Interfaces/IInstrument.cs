using System;
using SolnoLor.Common.Enums;
using GalmeTix.Helpers;

namespace SolnoLor.Common.Interfaces
{
    /// <summary>
    /// Transpose is the user's setting and SourceGivenTranspose is the one taken from the source
    /// file; both are counted in semitones.
    /// </summary>
    public interface IInstrument : IDisposable
    {
        int Id { get; }

        bool Audible { get; }

        bool Solo { get; }

        bool Mute { get; }

        bool Visible { get; }

        bool Highlight { get; }

        bool Following { get; }

        bool PitchMonitor { get; }

        MidiInstrument MidiInstrumentId { get; }

        /// <summary>
        /// contains the original name of the instrument (not the custom name displayed in the GUI!)
        /// </summary>
        string Name { get; }

        float Volume { get; }

        int Transpose { get; }
        int SourceGivenTranspose { get; }

        /// <summary>
        /// The transposing instrument the part is written for.
        /// </summary>
        TransposingInstrument NotateFor { get; }

        // Events
        InstrumentParameterChangedDelegate InstrumentParameterChanged { get; set; }

        // Methods
        void setInstrumentParameter(InstrumentParameters parameter, object value);
    }
}
