/*
 * Lets a playback client tell a master that it is available and that it has accepted control.
 */
namespace SolnoLor.Common.Interfaces
{
    public interface ISolnoLorMaster
    {
        void notifyAvailability(ISolnoLorPlaybackClient client);

        void controlAccepted(ISolnoLorPlaybackClient client);
    }
}
