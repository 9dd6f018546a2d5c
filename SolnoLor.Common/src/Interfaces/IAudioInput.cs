namespace SolnoLor.Common.Interfaces
{
    /// <summary>
    /// An audio source that can also be read sample by sample and repositioned.
    /// </summary>
    public interface IAudioInput : IAudioSource
    {
        /// <summary>
        /// Returns the number of bits per sample in an audio frame (i.e. 16). 
        /// </summary>
        short BitsPerSample { get; }

        /// <summary>
        /// Returns the number of channels in an audio frame, i.e. 2. 
        /// </summary>
        short Channels { get; }

        short[] getNextSample_16bit();

        bool endOfDataReached();

        void pause(bool newStatus);

        bool isPaused();

        /// <summary>
        /// Measured in bytes, unlike the cursor position, which counts samples.
        /// </summary>
        long getByteBufferPosition();

        long getAudioTotalLength();

        long getAudioCursorPosition();

        /// <summary>
        /// The position is given as a sample number, not a byte offset.
        /// </summary>
        void setAudioCursorPosition(long sampleNum);
    }
}
