namespace SolnoLor.MusicalScore.VoiceData
{
    /// <summary>
    /// A voice of an instrument (MusicXML voice number); its flags decide whether its entries
    /// are shown, played, followed and pitch-monitored.
    /// </summary>
    public class Voice
    {
        public Voice(Instrument parent, int voiceId)
        {
            Parent = parent;
            VoiceId = voiceId;
        }

        public Voice(Instrument parent) : this(parent, 1)
        {
        }

        public Instrument Parent { get; }
        public int VoiceId { get; }
        public bool Visible { get; set; } = true;
        public bool Audible { get; set; } = true;
        public bool Following { get; set; } = true;
        public bool PitchMonitor { get; set; } = true;
        public bool Solo { get; set; }
        public float Volume { get; set; } = 1;
    }
}
