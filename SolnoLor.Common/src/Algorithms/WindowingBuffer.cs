/*
 * Keeps a sliding window of the most recent windowSize samples, starting from an all-zero window.
 * Each chunk shifts the window left by its own length and fills the freed tail. With a window of 4
 * and chunks of 2, the first call returns 0,0,a,b and the next a,b,c,d. The returned array is also
 * the stored window, so changing it alters the next result.
 */
namespace SolnoLor.Common.Algorithms
{
    using System;

    public class WindowingBuffer
    {
        /// <summary>
        /// Running count of samples received through the counting overload.
        /// </summary>
        public uint byteCount = 0;

        private short[] previousBuffer;
        private uint windowSize;

        public WindowingBuffer(uint windowSize)
        {
            this.windowSize = windowSize;
            this.previousBuffer = new short[windowSize];
        }

        public short[] getNextBuffer(short[] sampleChunkBuffer, out uint byteCountStart, out uint byteCountEnd)
        {
            // calc bytecount
            byteCount += (uint)sampleChunkBuffer.Length;
            // Start and end are the sample counts covered by the returned window. With a window of
            // 4 and chunks of 2 they are 0 to 2, then 0 to 4, then 2 to 6; start stays at 0 until
            // the window is full.
            byteCountStart = byteCount - Math.Min(windowSize, byteCount);
            byteCountEnd = byteCount;

            return this.getNextBuffer(sampleChunkBuffer);
        }

        public short[] getNextBuffer(short[] sampleChunkBuffer)
        {
            if (sampleChunkBuffer == null)
            {
                return null;
            }

            int chunkSizeBytes = sampleChunkBuffer.Length;
            // Number of old samples kept. A chunk longer than the window makes this negative, so
            // chunks must not exceed windowSize.
            int copyEnd = (int)this.windowSize - chunkSizeBytes;

            short[] retBuf = new short[this.windowSize];

            Buffer.BlockCopy(this.previousBuffer, chunkSizeBytes * sizeof(short), retBuf, 0, copyEnd * sizeof(short));
            Buffer.BlockCopy(sampleChunkBuffer, 0, retBuf, copyEnd * sizeof(short), chunkSizeBytes * sizeof(short));
            this.previousBuffer = retBuf;

            return retBuf;
        }
    }
}
