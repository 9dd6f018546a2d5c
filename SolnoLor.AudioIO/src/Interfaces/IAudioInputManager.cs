using SolnoLor.Common.Interfaces;

namespace SolnoLor.AudioIO.Interfaces
{
    /// <summary>
    /// The mode the audioInput happens in.
    /// </summary>
    public enum AudioInputMode
    {
        Mic,
        /// <summary>
        /// An input can be the result of playing a sound File.
        /// This input has _Less_ delay than the Mic
        /// because a file can be read faster than it really is "played".
        /// Use Calibration when accessing Real-time data, for simulated finger playing,
        /// for accesseing real time data.
        /// Please only use File as input type if you want to simulate a performance (which is "file reading")
        /// </summary>
        File
    }

    /// <summary>
    /// A command that allows to control the AudioInput's playing of files.
    /// </summary>
    public enum AudioInputCommand
    {
        Stop = 0,
        Play = 1,
        Pause = 2,
        Step = 3
    }

    /// <summary>
    /// An AudioInputManager that manages different audioinput.
    /// E.g. read an audio file as input.
    /// </summary>
    public interface IAudioInputManager
    {
        /// <summary>
        /// Add listener to the audio input, so you can operate on every event of the audio input.
        /// </summary>
        /// <param name="listener">The listener you want to add.</param>
        void addListener(IAudioInputListener listener);

        /// <summary>
        /// Current write position of the input buffer, which the synchronized player compares
        /// against playback.
        /// </summary>
        long getAudioBufferPosition();
    }
}
