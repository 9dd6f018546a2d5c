/*
 * Holds one analysis chunk: raw amplitude and phase, a windowed amplitude, and beat marks.
 * BeatFactor stays 0 until a beat is assigned, which readers treat as unmarked.
 */
using System.Numerics;

namespace SolnoLor.AudioAnalysis.Algorithms.AudioToSheetSynching
{
    public class FFTChunk
    {
        public float[] Amplitude;
        public float[] Windowedamplitude;
        public float[] Phase;

        public float BeatFactor;
        public float BeatSecond;

        public FFTChunk()
        {
        }

        public FFTChunk(float[] amplitude, float[] windowedAmplitude, float[] phase)
        {
            this.Amplitude = amplitude;
            this.Windowedamplitude = windowedAmplitude;
            this.Phase = phase;
        }
    }
}
