/*
 * Keeps a bounded, time-ordered list of TimeStepEntry objects behind a
 * MultipleReadSingleWriteHelper, so changes run inside write and indexed reads run inside read.
 * add appends an entry and, once the list exceeds maxLength, drops the oldest, so at most
 * maxLength entries remain. The tone methods walk backwards from the newest entry and depend on
 * entries being in ascending startByte order, which lets each walk stop at the first entry older
 * than the tone's range. Each tone method sets HistoryEntriesChanged to true, and nothing here
 * clears it.
 */
using System;
using System.Collections.Generic;
using SolnoLor.Common.Threading;

namespace SolnoLor.AudioAnalysis.DataObjects
{
    public class History
    {
        private readonly MultipleReadSingleWriteHelper<List<TimeStepEntry>> entries;
        private readonly int maxLength;

        public History(int maxLength)
        {
            this.maxLength = maxLength;

            List<TimeStepEntry> stuff = new List<TimeStepEntry>();
            entries = new MultipleReadSingleWriteHelper<List<TimeStepEntry>>(stuff);
        }

        /// <summary>
        /// Set whenever tones are added to or removed from the history entries.
        /// </summary>
        public bool HistoryEntriesChanged
        {
            get;
            set;
        }

        public void removeToneFromHistory(PersistentTone tone)
        {
            HistoryEntriesChanged = true;

            this.entries.write(() =>
            {
                int i = entries.DataObject.Count - 1;

                // Skips entries that start after the tone's newest timestamp. For example, with
                // entry start bytes 0, 100, 200, 300 and 400 and a tone spanning 100 to 300, entry
                // 400 is skipped, entries 300, 200 and 100 lose the tone, and the walk stops at 0.
                while (i >= 0 && this.entries.DataObject[i].timestamp.startByte > tone.Newest.Timestamp.startByte)
                {
                    i--;
                }

                while (i >= 0 && this.entries.DataObject[i].timestamp.startByte >= tone.Oldest.Timestamp.startByte)
                {
                    this.entries.DataObject[i].tones.Remove(tone);
                    i--;
                }
            });

            // The tone is disposed only after the write block has finished removing it from every
            // entry in its range.
            tone.Dispose();
        }

        public void removeToneEntriesFromTimestampToNow(PersistentTone tone, double untilTimeMs)
        {
            HistoryEntriesChanged = true;
            this.entries.write(() =>
            {
                int i = entries.DataObject.Count - 1;

                while (i >= 0 && this.entries.DataObject[i].timestamp.startByte > tone.Newest.Timestamp.startByte)
                {
                    i--;
                }

                // Here the lower bound is a time in milliseconds rather than the tone's oldest
                // byte, and the tone is not disposed, so it stays in entries older than
                // untilTimeMs.
                while (i >= 0 && this.entries.DataObject[i].timestamp.startMs >= untilTimeMs)
                {
                    this.entries.DataObject[i].tones.Remove(tone);
                    i--;
                }
            });
        }

        public void addToneToHistory(PersistentTone tone)
        {
            HistoryEntriesChanged = true;
            this.entries.write(() =>
            {
                int i = entries.DataObject.Count - 1;

                while (i >= 0 && this.entries.DataObject[i].timestamp.startByte > tone.Newest.Timestamp.startByte)
                {
                    i--;
                }

                while (i >= 0 && this.entries.DataObject[i].timestamp.startByte >= tone.Oldest.Timestamp.startByte)
                {
                    // The Contains check keeps a tone from being listed twice in one entry when it
                    // is added again over an overlapping range.
                    if (!this.entries.DataObject[i].tones.Contains(tone))
                    {
                        this.entries.DataObject[i].tones.Add(tone);
                    }

                    i--;
                }
            });
        }

        /// <summary>
        /// Read a specific timestamp entry
        /// </summary>
        /// <param name="i">which timestamp</param>
        /// <returns>timestampentry object</returns>
        public TimeStepEntry this[int i]
        {
            get
            {
                TimeStepEntry entry = null;
                this.entries.read(() =>
                {
                    // An index at or past Count yields null instead of an exception, but a
                    // negative index still reaches the list and throws.
                    if (i < entries.DataObject.Count)
                    {
                        entry = entries.DataObject[i];
                    }
                });

                return entry;
            }
            set
            {
                this.entries.write(() => entries.DataObject[i] = value);
            }
        }

        /// <summary>
        /// Get the last timestamp entry
        /// </summary>
        /// <returns>Timestamp Entry Object</returns>
        public TimeStepEntry Last
        {
            // Last needs at least one entry, because an empty history gives index -1.
            get { return this[entries.DataObject.Count - 1]; }
            set { this[entries.DataObject.Count - 1] = value; }
        }

        public int Count
        {
            get { return entries.DataObject.Count; }
        }

        public void add(TimeStepEntry entry)
        {
            this.entries.write(() =>
            {
                entries.DataObject.Add(entry);

                // Removing index 0 shifts every later entry down by one, so an index taken before
                // add points one entry newer afterwards.
                if (entries.DataObject.Count > maxLength)
                {
                    entries.DataObject.RemoveAt(0);
                }
            });
        }
    }
}
