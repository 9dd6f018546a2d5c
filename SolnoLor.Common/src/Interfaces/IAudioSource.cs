using SolnoLor.Common.Delegates;

namespace SolnoLor.Common.Interfaces
{
    /// <summary>
    /// an interface for a source of digital audio samples
    /// </summary>
    public interface IAudioSource : System.IDisposable
    {
        /// <summary>
        ///  the value of audio sampling.
        /// </summary>
        int SampleRateInHz { get; }

        /// <summary>
        /// the number of audio samples contained in one chunk (block) delivered by the source.
        /// </summary>
        int SampleChunkSize { get; }

        /// <summary>
        ///	A delegate, which is called when audio data is received.
        /// </summary>
        AudioSourceDataDelegate DataReceived { get; set; }

        /// <summary>
        /// description of the audio source.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// starts capturing sound with the audio source.
        /// </summary>
        void startCapturing();

        /// <summary>
        /// stops capturing sound with the audio source.
        /// </summary>
        void stopCapturing();
    }
}
