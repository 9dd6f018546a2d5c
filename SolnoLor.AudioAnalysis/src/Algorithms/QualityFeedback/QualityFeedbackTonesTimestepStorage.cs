/*
 * Groups the quality tones that may be heard up to one entry timestamp, forming one step of the
 * calculator's sorted timeline. The calculator fills QualityFeedbackTones while building the
 * timeline. Each frame it calls SetCurrentlyExpectedTones to pick the subset whose widened start
 * has been reached. Copies share tone objects but not the list.
 */
using SolnoLor.Common.DataObjects;
using System.Collections.Generic;
using System.Linq;

namespace SolnoLor.AudioAnalysis.Algorithms.QualityFeedback
{
    public class QualityFeedbackTonesTimestepStorage
    {
        readonly Fraction extendToneLengthBy;

        public QualityFeedbackTonesTimestepStorage(Fraction entryTimestamp, List<QualityFeedbackTone> qualityFeedbackTones, Fraction extendToneLengthBy)
        {
            QualityFeedbackTones = qualityFeedbackTones;
            EntryTimestamp = entryTimestamp;
            // Both stay null until SetCurrentlyExpectedTones runs on a storage that has a tone
            // list.
            CurrentlyExpectedQTones = null;
            CurrentlyAudibleQTonesTimestamp = null;
            this.extendToneLengthBy = extendToneLengthBy;
        }

        public List<QualityFeedbackTone> QualityFeedbackTones { get; set; }
        public Fraction EntryTimestamp { get; set; }

        /// <summary>
        /// Tones that are expected to be audible at the current timestamp. QualityFeedbackGenerator always
        /// updates that fied when a new timestamp is reached LATER THAN the included timestamp.
        /// </summary>
        public List<QualityFeedbackTone> CurrentlyExpectedQTones { get; private set; }

        /// <summary>
        /// The actual timestamp on which the list is valid. Can be used to decide if an entry is still audible.
        /// </summary>
        public Fraction CurrentlyAudibleQTonesTimestamp { get; private set; }
        public Fraction ExtendToneLengthBy { get { return extendToneLengthBy; } }

        public override string ToString()
        {
            return $"{EntryTimestamp.ToString()}, numTones: {(QualityFeedbackTones != null ? QualityFeedbackTones.Count : 0)}";
        }

        public QualityFeedbackTonesTimestepStorage GetCopy()
        {
            // Only the list is copied; the tone objects are shared with this storage.
            return new QualityFeedbackTonesTimestepStorage(EntryTimestamp, new List<QualityFeedbackTone>(QualityFeedbackTones), extendToneLengthBy);
        }

        public bool AddQTone(QualityFeedbackTone qtone)
        {
            // Duplicates are found with List.Contains. QualityFeedbackTone does not override
            // Equals, so a duplicate means the same object.
            if (QualityFeedbackTones.Contains(qtone))
            {
                return false;
            }
            QualityFeedbackTones.Add(qtone);
            return true;
        }

        public void SetCurrentlyExpectedTones(Fraction currentTimestamp)
        {
            // With no tone list, the earlier selection and timestamp stay as they were.
            if (QualityFeedbackTones == null)
            {
                return;
            }
            else
            {
                this.CurrentlyAudibleQTonesTimestamp = currentTimestamp;
                if (extendToneLengthBy != null)
                {
                    // Keeps tones whose start minus the extension is at or before the timestamp;
                    // nothing here checks the end. Example: start 1 with extension 1/8 is expected
                    // from 7/8 on.
                    CurrentlyExpectedQTones = QualityFeedbackTones.Where(qtone => Fraction.minus(qtone.Start, extendToneLengthBy) <= currentTimestamp).ToList();
                }
                else
                {
                    CurrentlyExpectedQTones = QualityFeedbackTones.Where(qtone => qtone.Start <= currentTimestamp).ToList();
                }
            }
        }

    }
}
