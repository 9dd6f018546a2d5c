/*
 * Holds a ring buffer of TimeStepEntry objects whose capacity is set once from bufferSizeInFrames.
 * Both fields are read-only references, while the buffer's contents stay changeable.
 */
using SolnoLor.Common.Collections;

namespace SolnoLor.AudioAnalysis.DataObjects
{
    public class PeakAndToneBuffer
    {
        public readonly uint bufferSizeInFrames;
        public readonly RingBuffer<TimeStepEntry> entries;

        public PeakAndToneBuffer(uint bufferSizeInFrames)
        {
            this.bufferSizeInFrames = bufferSizeInFrames;
            this.entries = new RingBuffer<TimeStepEntry>(bufferSizeInFrames);
        }
    }
}
