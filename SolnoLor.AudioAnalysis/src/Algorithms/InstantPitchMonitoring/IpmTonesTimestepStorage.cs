/*
 * Groups expected tones under one timestamp, so that a sorted list of groups can be binary
 * searched with IpmTonesTimestepStorageComparer. That comparer compares only EntryTimestamp and
 * returns 0 for entries at the same time. Each group can then narrow its tones to those whose
 * start, moved earlier by the optional extension, has been reached.
 */
using System.Collections.Generic;
using System.Linq;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.AudioAnalysis.Algorithms.InstantPitchMonitoring
{
    public class IpmTonesTimestepStorage
    {
        private readonly Fraction extendToneLengthBy;

        public IpmTonesTimestepStorage(Fraction entryTimestamp, List<IpmTone> ipmTones, Fraction extendToneLengthBy)
        {
            IpmTones = ipmTones;
            EntryTimestamp = entryTimestamp;
            this.CurrentlyExpectedQTones = null;
            CurrentlyAudibleQTonesTimestamp = null;
            this.extendToneLengthBy = extendToneLengthBy;
        }

        /// <summary>
        /// May be null, as in entries built only for searching; addQTone and GetCopy need it to be
        /// non-null.
        /// </summary>
        public List<IpmTone> IpmTones { get; set; }
        public Fraction EntryTimestamp { get; set; }

        /// <summary>
        /// List of tones that are played back between timestamps.
        /// </summary>
        public List<IpmTone> CurrentlyExpectedQTones { get; private set; }
        public Fraction CurrentlyAudibleQTonesTimestamp { get; private set; }
        
        public Fraction ExtendToneLengthBy { get { return extendToneLengthBy; } }

        public override string ToString()
        {
            return $"{EntryTimestamp.ToString()}, numTones: {(IpmTones != null ? IpmTones.Count : 0)}";
        }

        /// <summary>
        /// The copy gets a new list holding the same tone objects, and its currently expected tones
        /// are not carried over.
        /// </summary>
        public IpmTonesTimestepStorage GetCopy()
        {
            return new IpmTonesTimestepStorage(EntryTimestamp, new List<IpmTone>(IpmTones), extendToneLengthBy);
        }

        /// <summary>
        /// Returns false and adds nothing when the same tone object is already present.
        /// </summary>
        public bool addQTone(IpmTone qtone)
        {
            if (IpmTones.Contains(qtone))
            {
                return false;
            }
            IpmTones.Add(qtone);
            return true;
        }

        /// <summary>
        /// Example with an extension of 1/8: a tone starting at 1 is included from timestamp 7/8
        /// onward.
        /// </summary>
        public void setCurrentlyExpectedTones(Fraction currentTimestamp)
        {
            if (IpmTones == null) return;
            CurrentlyAudibleQTonesTimestamp = currentTimestamp;

            if (extendToneLengthBy != null)
                CurrentlyExpectedQTones = IpmTones.Where(qtone => Fraction.minus(qtone.Start, extendToneLengthBy) <= currentTimestamp).ToList();
            else
                CurrentlyExpectedQTones = IpmTones.Where(qtone => qtone.Start <= currentTimestamp).ToList();
        }
    }
    public class IpmTonesTimestepStorageComparer : IComparer<IpmTonesTimestepStorage>
    {
        public int Compare(IpmTonesTimestepStorage x, IpmTonesTimestepStorage y)
        {
            if (x.EntryTimestamp < y.EntryTimestamp)
            {
                return -1;
            }
            else if (x.EntryTimestamp > y.EntryTimestamp)
            {
                return 1;
            }
            return 0;
        }
    }
}
