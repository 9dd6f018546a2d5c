/*
 * Pairs a list of PersistentTone objects with one EatingCriteria value. The one-argument
 * constructor starts from an empty list, while the other stores the caller's list itself, so
 * changes to either are seen by both.
 */
using System.Collections.Generic;

namespace SolnoLor.AudioAnalysis.DataObjects
{
    class EatingObject
    {
        public EatingObject(List<PersistentTone> tones, EatingCriteria criterion)
        {
            Tones = tones;
            Criterion = criterion;
        }

        public EatingObject(EatingCriteria criterion)
        {
            Tones = new List<PersistentTone>();
            Criterion = criterion;
        }

        public List<PersistentTone> Tones;
        public EatingCriteria Criterion;

        internal enum EatingCriteria
        {
            UNSPECIFIED = 0,
            MISSING_HARMONIC_PATTERN = 1,
            DRIFTING_CRITERION = 2
        }
    }   
}
