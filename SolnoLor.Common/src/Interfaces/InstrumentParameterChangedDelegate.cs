/*
 * Callback for an instrument parameter change, naming the client, instrument id and parameter,
 * with current and previous values as object.
 */
using SolnoLor.Common.Enums;

namespace SolnoLor.Common.Interfaces
{
    public delegate void InstrumentParameterChangedDelegate(ISolnoLorPlaybackClient client, int instrumentId, InstrumentParameters parameter, object currentValue, object previousValue);
}
