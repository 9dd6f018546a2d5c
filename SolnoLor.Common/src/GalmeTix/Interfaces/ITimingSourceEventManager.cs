/*
 * Lets ITimingSourceListener objects subscribe to and unsubscribe from a timing source;
 * ITimingSource extends it.
 */
using MainCore.TimingSources.Interfaces;

namespace GalmeTix.Interfaces
{
    public interface ITimingSourceEventManager
    {
        void registerListener(ITimingSourceListener listener);

        void deregisterListener(ITimingSourceListener listener);
    }
}
