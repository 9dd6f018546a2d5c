using System;

namespace SolnoLor.Common.DataObjects
{
    public class AudioTimestamp
    {
        public readonly uint startByte;
        public readonly uint endByte;
        public readonly uint lengthBytes;
        public readonly uint incrementStepLengthBytes;

        public readonly uint startSample;
        public readonly uint endSample;
        public readonly uint lengthSamples;
        public readonly uint incrementStepLengthSamples;

        public readonly double startMs;
        public readonly double endMs;
        public readonly double lengthMs;
        public readonly double incrementStepLengthMs;
        public readonly double alternativeStartTimeMs;

        public readonly uint id;

        static uint instanceCounter = 0;

        /// <summary>
        /// Initializes the audio timestamp. Start and end sample are with respect to the global audio sample 
        /// position as provided by the as the SampleProvider. Bytes per sample must be 4 if the stereo 
        /// interleaved format is used!
        /// </summary>
        public AudioTimestamp(uint startSample, uint endSample, uint incrementStepLengthSample, uint samplingFrequency, ushort bytesPerSample)
        {
            this.startSample = startSample;
            this.endSample = endSample;
            // The unsigned subtraction wraps around if endSample is less than startSample, so
            // callers must pass start <= end.
            this.lengthSamples = endSample - startSample;
            this.incrementStepLengthSamples = incrementStepLengthSample;
            // The product is uint, so positions at or above 2^32 bytes wrap around.
            this.startByte = startSample * bytesPerSample;
            this.endByte = endSample * bytesPerSample;
            this.lengthBytes = this.endByte - this.startByte;
            this.incrementStepLengthBytes = this.incrementStepLengthSamples * bytesPerSample;
            // Works in double to avoid integer division. At 44100 Hz one sample is about 0.02268
            // ms, so sample 44100 maps to 1000 ms.
            double msPerSample = (1000 / (double) samplingFrequency);
            this.startMs = startSample * msPerSample;
            this.endMs = endSample * msPerSample;
            this.lengthMs = this.endMs - this.startMs;
            this.incrementStepLengthMs = incrementStepLengthSamples * msPerSample;
            // This is the start of the last increment step. With end 2000 ms and step 500 ms it is
            // 1500 ms.
            this.alternativeStartTimeMs = this.endMs - this.incrementStepLengthMs;
            // The static counter is not synchronised, so concurrent construction can produce
            // duplicate ids.
            this.id = instanceCounter;
            instanceCounter++;
        }

        /// <summary>
        /// Byte, sample and length fields stay 0 here, so isNewerThan and the byte-based toString
        /// do not reflect the times.
        /// </summary>
        public AudioTimestamp(uint id, double startMs, double endMs, double incrementStepLengthMs)
        {
            this.id = id;
            this.startMs = startMs;
            this.endMs = endMs;
            this.alternativeStartTimeMs = startMs;
            this.incrementStepLengthMs = incrementStepLengthMs;
        }

        public static void resetInstanceCounter() {
            instanceCounter = 0;
        } 

        /// <summary>
        /// Returns a simple string with the id and the start and end time in milliseconds.
        /// </summary>
        public override string ToString()
        {
            return "[" + this.id +
                "; " + $"{startMs:00.00}"+ ":" + $"{endMs:00.00}" + "]";
        }

        /// <summary>
        /// Compares end bytes to decide which timestamp was added the latest.
        /// </summary>
        public bool isNewerThan(AudioTimestamp timestamp)
        {
            // Ordered by endByte first, then startByte; equal timestamps are not newer than each
            // other.
            if (this.endByte > timestamp.endByte)
            {
                return true;
            } else if (this.endByte < timestamp.endByte)
            {
                return false;
            } else if (this.startByte > timestamp.startByte)
            {
                return true;
            } else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns timestamp as string with the id and the start and end byte positions.
        /// </summary>
        public String toString(bool showByteBufferPositions)
        {
            // showByteBufferPositions is not used; the output is always in bytes.
            return "[" + this.id +
                "; " + this.startByte + ":" + this.endByte + "]";
        }
    }
}
