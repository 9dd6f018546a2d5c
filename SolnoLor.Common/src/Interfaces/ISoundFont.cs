/*
 * Names a sound font and the MidiInstrument sound it provides.
 */
using SolnoLor.Common.Enums;


namespace SolnoLor.Common.Interfaces
{
    public interface ISoundFont
    {
        string Name { get; }

        MidiInstrument SoundId { get; }
    }
}
