/*
 * Controls video playback with play, pause and stop, a settable source, a read-only VideoStatus
 * and a transport-controls switch.
 */
namespace GalmeTix.Video
{
    public interface IVideoPlayController
    {
        VideoStatus Status { get; }

        bool TransportControlsEnabled { get; set; }

        VideoSource Source { get; set; }

        void play();

        void pause();

        void stop();
    }
}
