/*
 * Collects timestamped intensity and frequency entries for one tone, in the order addEntry is
 * called. Each instance takes its ID from a static counter shared by all instances, so IDs count
 * up from 0 in construction order.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using System.Collections.Generic;

namespace SolnoLor.AudioAnalysis.Util
{
    public class LoadedPersistentTone
    {
        public LoadedPersistentTone()
        {
            ID = instanceCounter;
            instanceCounter++;

            Entries = new List<LoadedPersistentToneEntry>();
        }

        public uint ID { get; private set; }

        public List<LoadedPersistentToneEntry> Entries { get; private set; }

        /// <summary>
        /// No ordering or duplicate check is made; entries are appended as given.
        /// </summary>
        public void addEntry(AudioTimestamp timestamp, float intesity, float frequency)
        {
            Entries.Add(new LoadedPersistentToneEntry(timestamp, intesity, frequency));
        }

        public class LoadedPersistentToneEntry
        {
            public AudioTimestamp Timestamp;
            public float Intensity;
            public float Frequency;

            public LoadedPersistentToneEntry(AudioTimestamp timestamp, float intensity, float frequency)
            {
                Timestamp = timestamp;
                Intensity = intensity;
                Frequency = frequency;
            }
        }

        private static uint instanceCounter =0;
    }
}
