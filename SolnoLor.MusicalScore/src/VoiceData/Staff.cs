using System.Collections.Generic;

namespace SolnoLor.MusicalScore.VoiceData
{
    /// <summary>
    /// One staff of an instrument (Id counts from 1 within the instrument). The playback flags
    /// set on the staff are passed on to the voices written on it.
    /// </summary>
    public class Staff
    {
        private bool audible = true, following = true, pitchMonitor = true;

        public Staff(Instrument parentInstrument, int instrumentStaffId)
        {
            ParentInstrument = parentInstrument;
            Id = instrumentStaffId;
        }

        public Instrument ParentInstrument { get; }
        public int Id { get; }
        public int IdInMusicSheet { get; set; }
        public List<Voice> Voices { get; } = new List<Voice>();
        public bool Solo { get; set; }
        public float Volume { get; set; } = 1;

        public bool Audible
        {
            get => audible;
            set { audible = value; Voices.ForEach(v => v.Audible = value); }
        }

        public bool Following
        {
            get => following;
            set { following = value; Voices.ForEach(v => v.Following = value); }
        }

        public bool PitchMonitor
        {
            get => pitchMonitor;
            set { pitchMonitor = value; Voices.ForEach(v => v.PitchMonitor = value); }
        }
    }
}
