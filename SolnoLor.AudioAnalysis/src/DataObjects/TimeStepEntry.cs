/*
 * Pairs an audio timestamp with a list of persistent tones; the constructor stores the list
 * reference as passed.
 */
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.AudioAnalysis.DataObjects
{
    public class TimeStepEntry
    {
        /// <summary>
        /// readonly fixes only the reference; any holder of the same list can still add or remove
        /// tones.
        /// </summary>
        public readonly List<PersistentTone> tones;
        public AudioTimestamp timestamp;

        public TimeStepEntry(AudioTimestamp timestamp, List<PersistentTone> tones)
        {
            this.timestamp = timestamp;
            this.tones = tones;
        }
    }
}
