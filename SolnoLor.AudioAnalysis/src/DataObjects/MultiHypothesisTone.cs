/*
 * Builds a list of harmonic entries for one base tone by collecting the entries of other
 * MultiHypothesisTone objects and giving each the harmonic order nearest to its frequency ratio
 * against the base. The first entry is always the base tone itself, as order 1 with no peak and
 * weight 0. For each order, only the first entry after sorting with
 * PersistentToneMatchingEntryComparer is kept, and orders are appended in ascending order. Any
 * exception is logged at debug level and then rethrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SolnoLor.AudioAnalysis.DataObjects.Sorting;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;

namespace SolnoLor.AudioAnalysis.DataObjects
{
    public class MultiHypothesisTone
    {
        List<PersistentToneMatchingEntry> harmonics = new List<PersistentToneMatchingEntry>();

        /// <summary>
        /// Returns the first entry with a matching order, so order 1 always finds the base entry
        /// added first, even when another order-1 entry was added later.
        /// </summary>
        public PersistentToneMatchingEntry getEntry(int order)
        {
            foreach (PersistentToneMatchingEntry entry in harmonics)
            {
                if (entry.harmonic.Order == order)
                {
                    return entry;
                }
            }

            return null;
        }

        public List<PersistentToneMatchingEntry> Harmonics
        {
            get { return harmonics; }
        }

        public MultiHypothesisTone(Tone tone, List<MultiHypothesisTone> multiTones)
        {
            try
            {
                harmonics.Add(new PersistentToneMatchingEntry(new Harmonic(null, 1, 0), tone));

                Dictionary<int, List<PersistentToneMatchingEntry>> order2harmonics = new Dictionary<int, List<PersistentToneMatchingEntry>>();
                List<PersistentToneMatchingEntry> entries;

                foreach (MultiHypothesisTone multiTone in multiTones)
                {
                    foreach (PersistentToneMatchingEntry entry in multiTone.harmonics)
                    {
                        // For a base of 100 Hz, an entry at 290 Hz gets order 3, and one at 40 Hz
                        // rounds to 0 and is skipped. Math.Round rounds halves to even, so a ratio
                        // of 2.5 gives 2.
                        int order = (int)Math.Round(entry.virtualTone.Frequency / tone.Frequency);
                        if (order < 1)
                        {
                            continue;
                        }
                        // The order is written into the entry object itself, so the
                        // MultiHypothesisTone it came from sees the new order as well.
                        entry.harmonic.Order = order;

                        if (!order2harmonics.TryGetValue(entry.harmonic.Order, out entries))
                        {
                            entries = new List<PersistentToneMatchingEntry>();
                            order2harmonics.Add(entry.harmonic.Order, entries);
                        }

                        entries.Add(entry);
                    }
                }

                PersistentToneMatchingEntryComparer comparer = new PersistentToneMatchingEntryComparer();
                int j = 0; int k = 0;

                // Goes through orders 1, 2, 3 and so on until every order that is present has been
                // visited. Entries with a rounded order of 0 or less are left out above.
                // For each order, the first entry after sorting is kept.
                while (j < order2harmonics.Count)
                {
                    k++;
                    if (!order2harmonics.TryGetValue(k, out entries))
                    {
                        continue;
                    }

                    if (entries.Count > 1)
                    {
                        entries.Sort(comparer);
                    }

                    harmonics.Add(entries[0]);
                    j++;
                }
            }
            catch (Exception e) 
            {
                var methodInfo = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Debug, methodInfo.DeclaringType.Name + ": " + methodInfo.Name, e);
                throw;
            }
        }
    }
}
