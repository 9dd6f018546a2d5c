/*
 * Callback with a client's current and previous user instrument.
 */
namespace SolnoLor.Common.Interfaces
{
    public delegate void UserInstrumentChangedDelegate(ISolnoLorPlaybackClient client, IInstrument currentInstrument, IInstrument previousInstrument);
}
