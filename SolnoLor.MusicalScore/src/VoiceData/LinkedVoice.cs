namespace SolnoLor.MusicalScore.VoiceData
{
    /// <summary>
    /// A linked voice is a voice once used for another staff, linked to another voice voice, usually a triplet, that is no longer cross-staff
    /// </summary>
    public class LinkedVoice : Voice
    {
        /// <summary>
        /// Master is fixed at construction and cannot be changed later.
        /// </summary>
        public LinkedVoice(Instrument parent, int voiceId, Voice master) : base(parent, voiceId)
        {
            Master = master;
        }

        /// <summary>
        /// this voice is dependent on the master voice
        /// </summary>
        public Voice Master { get; }

    }
}
