/*
 * A reader/writer lock built from event handles. Readers pass a manual-reset gate and increment a
 * counter guarded by an auto-reset handle used as a mutex. A writer queues behind other writers,
 * closes the gate so no new readers enter, then polls every 10 ms until the count falls to zero.
 */
using System.Threading;

namespace SolnoLor.Common.Threading
{
    public class MultipleReadSingleWriteObject<T>
    {
        private readonly EventWaitHandle readCountSyncWaithandle = new EventWaitHandle(true, EventResetMode.AutoReset);
        public readonly T DataObject;
        private int readCount = 0;
        public int ReadCount => readCount;

        private readonly EventWaitHandle writeWaithandle = new EventWaitHandle(true, EventResetMode.AutoReset);
        private readonly EventWaitHandle readWaithandle = new EventWaitHandle(true, EventResetMode.ManualReset);
        private readonly EventWaitHandle readLeaveWaithandle = new EventWaitHandle(true, EventResetMode.AutoReset);

        public MultipleReadSingleWriteObject(T dataObject)
        {
            DataObject = dataObject;
        }

        public void getReadRights()
        {
            while (readWaithandle.WaitOne())
            {
                readCountSyncWaithandle.WaitOne();
                // Rechecks the gate after taking the counter lock, because a writer may have
                // closed it after the first wait returned. A wait on a manual-reset handle does
                // not consume its signal.
                if (readWaithandle.WaitOne(1))
                {
                    readCount++;
                    readCountSyncWaithandle.Set();
                    return;
                }
                readCountSyncWaithandle.Set();
            }
        }

        public void releaseReadRights()
        {
            readCountSyncWaithandle.WaitOne();
            readCount--;
            readCountSyncWaithandle.Set();
            readLeaveWaithandle.Set();
        }

        public void getWriteRights()
        {
            writeWaithandle.WaitOne();
            readWaithandle.Reset();

            while (true)
            {
                readCountSyncWaithandle.WaitOne();
                if (readCount > 0)
                {
                    readCountSyncWaithandle.Set();
                    new ManualResetEvent(false).WaitOne(10);
                }
                else
                {
                    readCountSyncWaithandle.Set();
                    break;
                }
            }

            readLeaveWaithandle.Set();
        }

        public void releaseWriteRights()
        {
            // Reopening the gate before releasing writeWaithandle lets blocked readers wake; the
            // next writer then closes it again.
            readWaithandle.Set();
            writeWaithandle.Set();
        }
    }
}
