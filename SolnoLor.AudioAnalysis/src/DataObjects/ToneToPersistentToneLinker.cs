/*
 * Links a detected Tone to a PersistentTone and flags whether the link was intensity based.
 */
namespace SolnoLor.AudioAnalysis.DataObjects
{
    public class ToneToPersistentToneLinker
    {
        /// <summary>
        /// Leaves both references null; IntensityBased has a private setter, so it stays false
        /// here.
        /// </summary>
        public ToneToPersistentToneLinker()
        {
        }

        /// <summary>
        /// Sets IntensityBased to false.
        /// </summary>
        public ToneToPersistentToneLinker(PersistentTone PersistentTone, Tone tone) : this(PersistentTone, tone, false)
        {
        }

        public ToneToPersistentToneLinker(PersistentTone PersistentTone, Tone tone, bool intensityBased)
        {
            this.PersistentTone = PersistentTone;
            this.tone = tone;
            IntensityBased = intensityBased;
        }

        public PersistentTone PersistentTone;
        public Tone tone;

        public bool IntensityBased { get; private set; }
    }
}
