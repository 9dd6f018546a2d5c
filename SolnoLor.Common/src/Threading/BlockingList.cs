/*
 * A FIFO queue shared between threads. add appends while holding an auto-reset handle used as a
 * lock. take and takeAll wait until the list is non-empty, then remove from the front under the
 * same handle. When maxLength is exceeded the oldest element is dropped, so producers never block
 * on a full list.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SolnoLor.Common.Threading
{
    public class BlockingList<T>
    {
        readonly LinkedList<T> list = new LinkedList<T>();
        EventWaitHandle listAccessHandle = new EventWaitHandle(true, EventResetMode.AutoReset);
        /// <summary>
        /// Manual-reset, so it stays signaled while the list has elements and lets every waiting
        /// taker through. It is reset only when the list becomes empty.
        /// </summary>
        EventWaitHandle takeHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        int maxLength = int.MaxValue;

        public BlockingList()
        {
        }

        public BlockingList(int maxLength)
        {
            this.maxLength = maxLength;
        }

        public int Count => list.Count;

        public void add(T element)
        {
            listAccessHandle.WaitOne();

            list.AddLast(element);

            if (list.Count > maxLength)
            {
                list.RemoveFirst();
            }

            takeHandle.Set();
            listAccessHandle.Set();
        }

        public T take(int waitMs)
        {
            T element = default(T);

            // A timeout, or a list emptied by another taker in the meantime, returns default(T),
            // which looks the same as a stored default value. The call can wait up to twice waitMs
            // because both handles use it.
            if (!takeHandle.WaitOne(waitMs))
            {
                return element;
            }

            if (listAccessHandle.WaitOne(waitMs))
            {
                if (list.Count > 0)
                {
                    element = list.First.Value;
                    list.RemoveFirst();
                    if (list.Count == 0)
                    {
                        takeHandle.Reset();
                    }
                }

                listAccessHandle.Set();
            }

            return element;
        }

        public T take()
        {
            return take(Timeout.Infinite);
        }

        public T[] takeAll(int waitMs)
        {
            T[] elements = null;

            if (!takeHandle.WaitOne(waitMs))
            {
                return elements;
            }

            if (listAccessHandle.WaitOne(waitMs))
            {
                if (list.Count > 0)
                {
                    elements = new T[list.Count];
                    list.CopyTo(elements, 0);
                    list.Clear();
                    takeHandle.Reset();
                }

                listAccessHandle.Set();
            }

            return elements;
        }

        public T[] takeAll()
        {
            return takeAll(Timeout.Infinite);
        }

        public void clear()
        {
            listAccessHandle.WaitOne();

            list.Clear();

            takeHandle.Reset();

            listAccessHandle.Set();
        }
    }
}
