using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.VoiceData.Instructions;

namespace SolnoLor.MusicalScore
{
    /// <summary>
    /// Transposes pitches and keys by a number of halftones.
    /// </summary>
    public interface ITransposeCalculator
    {
        Pitch transposePitch(Pitch pitch, KeyInstruction currentKeyInstruction, int halftones);
        void transposeKey(ref KeyInstruction keyInstruction, int transpose);
        string getTransposedKeyString(KeyInstruction keyInstruction, int halftone);
    }
}
