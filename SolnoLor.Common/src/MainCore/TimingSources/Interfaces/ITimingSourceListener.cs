#region using directives

using SolnoLor.Common.DataObjects;

#endregion

namespace MainCore.TimingSources.Interfaces
{
    /// <summary>
    /// interface for timing source listener.
    /// </summary>
    public interface ITimingSourceListener
    {
        /// <summary>
        /// returns true if listener is ready for receiving updates.
        /// </summary>
        bool ListenerReady();

        /// <summary>
        /// notifies listener of a time change at the timing source.
        /// </summary>
        void TimeChanged(Fraction fraction);
    }
}
