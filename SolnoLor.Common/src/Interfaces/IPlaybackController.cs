/*
 * Minimal start, stop and reset contract, inherited by ISolnoLorPlaybackClient and
 * ISolnoLorClient.
 */
namespace SolnoLor.Common.Interfaces
{
    public interface IPlaybackController
    {
        void start();

        void stop();

        void reset();
    }
}
