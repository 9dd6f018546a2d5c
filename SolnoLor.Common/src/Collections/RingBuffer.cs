/*
 * Bounded list holding at most Length items, oldest at index 0 and newest at the end. Adding past
 * the limit drops items from the front and remembers the last one dropped. Changes and indexed
 * access lock on the internal list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolnoLor.Common.Collections {
    public class RingBuffer<T> {
        private uint length; // size of the ringbuffer
        private readonly List<T> data = new List<T>();

        private T lastRemoved = default(T);

        public RingBuffer(UInt32 length) {
            this.length = length;
        }

        /// <summary>
        /// Returns the internal list itself, not a copy, so changes made through it are not held to
        /// Length.
        /// </summary>
        public List<T> Buffer {
            get { return this.data; }
        }

        public uint Length {
            get { return this.length; }
        }

        public int Count {
            get { return this.data.Count; }
        }

        /// <summary>
        /// These position properties go through the indexer, so they throw
        /// ArgumentOutOfRangeException when the buffer holds too few items.
        /// </summary>
        public T Oldest {
            get { return this[0]; }
        }

        public T Newest {
            get { return this[this.data.Count - 1]; }
        }

        public T SecondOldest {
            get { return this[1]; }
        }

        public T SecondNewest {
            get { return this[this.data.Count - 2]; }
        }

        public T LastRemoved {
            get { return this.lastRemoved; }
        }

        /// <summary>
        /// True only when the count equals Length exactly.
        /// </summary>
        public bool Filled {
            get { return data.Count == length; }
        }

        /// <summary>
        /// Shrinking drops the oldest items at once; growing keeps every item and only raises the
        /// limit.
        /// </summary>
        public void resize(uint newLength) {
            lock (data) {
                length = newLength;
                removeOutstandingEntries();
            }
        }

        /// <summary>
        /// Returns true when the add pushed out the oldest item, which becomes LastRemoved. With
        /// Length 0 the added item itself is removed at once and becomes LastRemoved.
        /// </summary>
        public bool Add(T element) {
            lock (data) {
                data.Add(element);

                if (this.data.Count > this.length) {
                    this.lastRemoved = this.data[0];
                    this.data.RemoveAt(0);
                    return true;
                }
                return false;
            }
        }

        public void AddRange(List<T> elements) {
            lock (data) {
                data.AddRange(elements);
                removeOutstandingEntries();
            }
        }

        public T[] getBufferCopy() {
            lock (data) {
                return this.data.ToArray();
            }
        }

        public void Clear() {
            lock (data) {
                lastRemoved = default(T);
                this.Buffer.Clear();
            }
        }

        public bool Contains(T element) {
            lock (data) {
                return data.Contains(element);
            }
        }

        /// <summary>
        /// Drops items from the front until one over the limit remains, then removes that one as
        /// LastRemoved, so only the newest dropped item is remembered. Length 3 holding [a, b, c]
        /// plus [d, e] drops a, records b, and leaves [c, d, e].
        /// </summary>
        private void removeOutstandingEntries() {
            while (data.Count > length + 1) {
                data.RemoveAt(0);
            }
            if (data.Count > length) {
                lastRemoved = data[0];
                data.RemoveAt(0);
            }
        }

        public T this[int index] {
            get {
                lock (data) {
                    return data[index];
                }
            }
            set {
                lock (data) {
                    data[index] = value;
                }
            }
        }
    }
}
