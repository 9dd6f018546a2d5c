/*
 * Hands one value at a time from producer to consumer. push waits until the slot is empty, stores
 * the value and signals it; take waits until a value is present, copies it and marks the slot
 * empty. abort wakes any blocked push or take with OperationCanceledException, and reset restores
 * the empty, non-aborted state.
 */
using System;
using System.Threading;

namespace SolnoLor.Common.Threading
{
    public class BlockingCell<T>
    {
        private EventWaitHandle objectInside = new EventWaitHandle(false, EventResetMode.AutoReset);
        /// <summary>
        /// Starts signaled so the first push does not block. Each auto-reset Set releases only one
        /// waiting thread.
        /// </summary>
        private EventWaitHandle objectTaken = new EventWaitHandle(true, EventResetMode.AutoReset);
        private T cell;
        private T returnCell;
        private bool abortRequested;
        private bool hasBeenAborted;

        public BlockingCell()
        {
        }

        public void reset()
        {
            abortRequested = false;
            hasBeenAborted = false;
            objectTaken.Set();
            objectInside.Reset();
        }

        public void abort()
        {
            abortRequested = true;
            objectTaken.Set();
            objectInside.Set();
        }

        public void push(T obj)
        {
            // The thread woken by abort clears abortRequested and sets this flag, so the next push
            // or take also throws, once.
            if (hasBeenAborted)
            {
                hasBeenAborted = false;
                throw new OperationCanceledException();
            }

            objectTaken.WaitOne();

            if (abortRequested)
            {
                abortRequested = false;
                hasBeenAborted = true;
                throw new OperationCanceledException();
            }

            cell = obj;

            objectInside.Set();
        }

        public T take()
        {
            if (hasBeenAborted)
            {
                hasBeenAborted = false;
                throw new OperationCanceledException();
            }
            objectInside.WaitOne();

            if (abortRequested)
            {
                abortRequested = false;
                hasBeenAborted = true;
                throw new OperationCanceledException();
            }

            returnCell = cell;
            objectTaken.Set();
            return returnCell;
        }
    }
}
