#region using directives

using SolnoLor.Common.Enums;

#endregion

namespace SolnoLor.Common.Interfaces
{
    /// <summary>
    /// interface for metronome player modules
    /// </summary>
    public interface IAudioMetronomePlayer
    {
        /// <summary>
        /// play first beat sample
        /// </summary>
        /// <param name="volume">volume</param>
        void playFirstBeatSample(float volume);

        /// <summary>
        /// play normal beat sample
        /// </summary>
        /// <param name="volume">volume</param>
        void playBeatSample(float volume);
    }
}
