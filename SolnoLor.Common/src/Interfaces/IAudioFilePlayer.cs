/*
 * Defines a contract for controlling audio file playback, with a settable position in seconds.
 */
namespace SolnoLor.Common.Interfaces
{
    public interface IAudioFilePlayer
    {
        float PositionInSeconds { get; set; }

        void start();
        void pause();
        void reset();
    }
}
