/*
 * Declares a tone tied to its parent note, with timing, pitch and overall scores.
 */
using SolnoLor.MusicalScore.VoiceData;

namespace SolnoLor.MusicalScore.Interfaces {
    public interface IIpmTone {
        Note ParentNote { get; }
        float TimingScore { get; set; }
        float PitchScore { get; set; }

        float getOverallIpmScore();
    }
}
