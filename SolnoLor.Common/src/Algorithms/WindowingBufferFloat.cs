/*
 * Float version of the sliding sample window: each chunk shifts the last windowSize samples left
 * by its length and is appended, starting from zeros. Unlike the short version, it copies the
 * result back into a separate stored array, so changing a returned window does not affect later
 * ones. Every call returns a newly allocated array.
 */
namespace SolnoLor.Common.Algorithms
{
    using System;

    public class WindowingBufferFloat
    {
        /// <summary>
        /// Running sample count for the overload with start and end outputs.
        /// </summary>
        public uint byteCount = 0;

        private float[] outputBuffer;
        private float[] previousBuffer;
        private uint windowSize;

        public WindowingBufferFloat(uint windowSize)
        {
            this.windowSize = windowSize;
            this.previousBuffer = new float[windowSize];
        }

        public float[] getNextBuffer(float[] sampleChunkBuffer, out uint byteCountStart, out uint byteCountEnd)
        {
            // calc bytecount
            byteCount += (uint)sampleChunkBuffer.Length;
            // Counts the same way as the short version: a window of 4 with chunks of 2 yields 0 to
            // 2, then 0 to 4, then 2 to 6.
            byteCountStart = byteCount - Math.Min(windowSize, byteCount);
            byteCountEnd = byteCount;

            return this.getNextBuffer(sampleChunkBuffer);
        }

        public float[] getNextBuffer(float[] sampleChunkBuffer)
        {
            if (sampleChunkBuffer == null)
            {
                return null;
            }

            uint chunkSizeBytes = (uint)sampleChunkBuffer.Length;
            this.outputBuffer = new float[this.windowSize];

            // Moves everything after the first chunkSizeBytes positions to the front, which drops
            // the oldest chunkSizeBytes samples.
            for (var copyPos = chunkSizeBytes; copyPos < this.windowSize; copyPos++)
            {
                this.outputBuffer[copyPos - chunkSizeBytes] = this.previousBuffer[copyPos];
            }

            // The chunk fills the last positions. This subtraction is unsigned, so chunks must not
            // exceed windowSize.
            var startPos = this.windowSize - chunkSizeBytes;
            for (var copyPos = 0u; copyPos < chunkSizeBytes; copyPos++)
            {
                this.outputBuffer[copyPos + startPos] = sampleChunkBuffer[copyPos];
            }

            // Copies into the kept array rather than sharing outputBuffer, which the next call
            // replaces.
            for (var copyPos = 0u; copyPos < this.windowSize; copyPos++)
            {
                this.previousBuffer[copyPos] = this.outputBuffer[copyPos];
            }

            return this.outputBuffer;
        }
    }
}
