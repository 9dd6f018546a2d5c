/*
 * Orders storages ascending by EntryTimestamp and treats equal timestamps as equal. The
 * calculator's binary searches rely on this both to find a frame's storage and to keep insertions
 * in order.
 */
using System.Collections.Generic;

namespace SolnoLor.AudioAnalysis.Algorithms.QualityFeedback
{
    public class QualityFeedbackTonesTimestepStorageComparer : IComparer<QualityFeedbackTonesTimestepStorage>
    {
        public int Compare(QualityFeedbackTonesTimestepStorage x, QualityFeedbackTonesTimestepStorage y)
        {
            if (x.EntryTimestamp < y.EntryTimestamp)
            {
                return -1;
            }
            if (x.EntryTimestamp > y.EntryTimestamp)
            {
                return 1;
            }
            else return 0;
        }
    }
}
