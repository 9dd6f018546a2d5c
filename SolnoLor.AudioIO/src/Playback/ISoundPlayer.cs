using System;
using SolnoLor.Common.Interfaces;

namespace SolnoLor.AudioIO.Playback
{
    /// <summary>
    /// A soundplayer interface.
    /// The player will be synchronized with the audio data that gets in.
    /// </summary>
    public interface ISoundPlayer : IDisposable
    {
        /// <summary>
        /// The frequency of the soundplayer.
        /// </summary>
        int Frequency { get; set; }

        /// <summary>
        /// The playback volume
        /// </summary>
        int Volume { get; set; }

        /// <summary>
        /// Get the current position of the soundplayer.
        /// </summary>
        int CurrentPosition { get; set; }

        /// <summary>
        /// Playback position in seconds, kept next to the raw CurrentPosition.
        /// </summary>
        float CurrentPositionInSeconds { get; set; }

        /// <summary>
        /// Bits per sample.
        /// </summary>
        int BitsPerSample { get; }

        /// <summary>
        /// The size of the soundbuffer
        /// </summary>
        int BufferLengthInBytes { get; }

        /// <summary>
        /// Open and process an audiofile for playback
        /// </summary>
        void OpenAudioFile(string filePath);

        /// <summary>
        /// Play the sound.
        /// </summary>
        /// <param name="loop">true, if looping</param>
        void play(bool loop);

        /// <summary>
        /// Pause the sound player.
        /// </summary>
        void pause();

        /// <summary>
        /// Stop the sound player.
        /// </summary>
        void stop();
    }

    /// <summary>
    /// Represents a delegate thatss called when PlayBack hits a samplePoint.
    /// </summary>
    /// <param name="currentSampleNum">CurrentSampleNum.</param>
    public delegate void SampleTick(int currentSampleNum);

}
