/*
 * Writable view of an instrument that extends IInstrument. It adds audible, solo, mute, visible,
 * following, pitch monitor and highlight flags, a volume, a MIDI sound and the
 * TransposingInstrument to notate for. The per-voice and per-staff setters apply the audible,
 * following and pitch monitor switches to a single voice or staff, chosen by integer id.
 */
using SolnoLor.Common.Enums;
using GalmeTix.Helpers;
using System;


namespace SolnoLor.Common.Interfaces
{
    public interface ISettableInstrument : IInstrument, IDisposable
    {
        //available for all instruments
        bool Audible { get; set; }

        bool Solo { get; set; }

        bool Mute { get; set; }

        bool Visible { get; set; }

        bool Following { get; set; }

        bool PitchMonitor { get; set; }

        bool Highlight { get; set; }

        float Volume { get; set; }

        MidiInstrument MidiInstrumentId { get; set; }

        TransposingInstrument NotateFor { get; set; }


        void setVoiceAudible(int voiceId, bool audible);

        void setStaffAudible(int staffId, bool audible);

        void setVoiceFollowing(int voiceId, bool follow);

        void setStaffFollow(int staffId, bool follow);

        void setVoicePitchMonitor(int voiceId, bool pitchMonitor);

        void setStaffPitchMonitor(int staffId, bool pitchMonitor);
    }
}
