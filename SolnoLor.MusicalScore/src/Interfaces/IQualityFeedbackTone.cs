/*
 * Contract pairing a read-only note with settable timing and pitch scores.
 */
using SolnoLor.MusicalScore.VoiceData;

namespace SolnoLor.MusicalScore.Interfaces {
    public interface IQualityFeedbackTone {
        Note ParentNote { get; }
        float TimingScore { get; set; }
        float PitchScore { get; set; }

        /// <summary>
        /// Nothing here fixes how the two scores combine; that is up to implementations.
        /// </summary>
        float getOverallQualityFeedbackScore();
    }
}
