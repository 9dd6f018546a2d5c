using System.Collections.Generic;
using System.Linq;

#nullable enable

namespace AudioAnalysis.Algorithms.MonophonicPitchDetection
{
    /// <summary>
    /// A detected note has a starting time and a sorted collection (<see cref="SortedSet{T}"/>) of <see cref="InputData"/> entries with a timestamp above (or equal to) the start and below the end.
    /// </summary>
    public class DetectedNote : System.IEquatable<DetectedNote>
    {
        /// <summary>
        /// Kept ordered by InputDataTimeComparer, so two entries with the same timestamp count as
        /// duplicates and only the first one added is kept.
        /// </summary>
        public System.Collections.Generic.SortedSet<InputData> NoteTimeline;

        /// <summary>
        /// Returns the timestamp of the <see cref="NoteTimeline"/> last entry
        /// </summary>
        public float End =>
            NoteTimeline.Count > 0 ? NoteTimeline.Last().Timestamp : -1;

        /// <summary>
        /// Returns the median pitch of all <see cref="NoteTimeline"/> entries
        /// </summary>
        public float MedianPitch
        {
            get
            {
                if (NoteTimeline.Count > 0)
                {
                    // Frames with no pitch are left out, so the median covers only the voiced
                    // frames.
                    var testInputs = NoteTimeline.Where(testInput => testInput.Pitch != null);
                    var stableConsecutivePitches = testInputs as InputData[] ?? testInputs.ToArray();

                    // If every frame is unpitched, this falls through to -1, the same value
                    // returned for an empty timeline.
                    if (stableConsecutivePitches.Count() > 0)
                    {
                        var filteredInputs = stableConsecutivePitches.ToList();
                        // InputDataPitchComparer orders by the sign of the pitch difference, so
                        // the median is exact.
                        filteredInputs.Sort(new InputDataPitchComparer());
                        // Example: with 4 pitches the pivot is 1.5, so the median averages indexes
                        // 1 and 2; with 5 pitches the pivot is 2.
                        float pivot = (filteredInputs.Count - 1) / 2.0f;
                        if (filteredInputs.Count % 2 == 0)
                        {
                            var a = filteredInputs[((int) System.Math.Floor(pivot))].Pitch!.Value;
                            var b = filteredInputs[((int) System.Math.Ceiling(pivot))].Pitch!.Value;
                            return ((a + b) / 2.0f);
                        }
                        else
                        {
                            return filteredInputs[(int) pivot].Pitch!.Value;
                        }
                    }
                    else
                    {
                        return -1;
                    }
                }
                else
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Computes a quality criterion based on the amount of pitch variation within the note (the fewer variation, the higher the weight)
        /// </summary>
        public float PitchWeight =>
            (NoteTimeline.Count > 0)
                ? (NoteTimeline.Count(testInput => testInput.Pitch != null && System.Math.Abs(testInput.Pitch.Value - this.MedianPitch) <= 1.0f)) / (float) NoteTimeline.Count
                : 0;

        /// <summary>
        /// Get average amplitude of all <see cref="NoteTimeline"/> entries
        /// </summary>
        public float AverageAmplitude =>
            (NoteTimeline.Count > 0)
                ? NoteTimeline.Select(filterData => filterData.Amplitude).Average()
                : 0;

        /// <summary>
        /// Set only by the constructor and never derived from NoteTimeline, so it may differ from
        /// the first entry's timestamp.
        /// </summary>
        public float Begin;

        public override string ToString() =>
            "Begin: " + Begin.ToString() + ", End: " + End.ToString() + ", Median Pitch: " + MedianPitch.ToString() + ", Average Amplitude: " + AverageAmplitude.ToString();

        public DetectedNote(float begin)
        {
            Begin = begin;
            NoteTimeline = new System.Collections.Generic.SortedSet<InputData>(new InputDataTimeComparer());
        }

        /// <summary>
        /// Other must not be null; the null-forgiving operator only silences the warning, and a
        /// null argument throws NullReferenceException.
        /// </summary>
        public bool Equals(DetectedNote? other)
        {
            if (Begin == other!.Begin && End == other.End && NoteTimeline?.Count == other.NoteTimeline?.Count)
            {
                for (int n = 0; n < NoteTimeline!.Count; n++)
                {
                    // ElementAt walks the sorted set from the start on each call, so this loop is
                    // quadratic in the number of entries.
                    if (!NoteTimeline.ElementAt(n).Equals(other.NoteTimeline!.ElementAt(n)))
                    {
                        return false;
                    }
                }

                return true;
            }
            else
            {
                return false;
            }
        }
    }

    /// <summary>
    /// A class to sort detected notes based on their starting time
    /// </summary>
    public class DetectedNoteTimeComparer : System.Collections.Generic.IComparer<DetectedNote>
    {
        public int Compare(DetectedNote first, DetectedNote second)
        {
            // Only the sign of the difference is returned, so equal Begin values compare as 0.
            float diff = (first!.Begin - second!.Begin);
            if (diff < 0)
            {
                return -1;
            }
            else if (diff > 0)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// A class to sort detected notes based on  their average amplitude
    /// </summary>
    public class DetectedNoteAmplitudeComparer : System.Collections.Generic.IComparer<DetectedNote>
    {
        public int Compare(DetectedNote first, DetectedNote second)
        {
            // Returns the sign of the amplitude difference, so equal amplitudes compare as 0.
            return first!.AverageAmplitude.CompareTo(second!.AverageAmplitude);
        }
    }

    /// <summary>
    /// A class to sort detected notes based on their median pitch. Compares by <see cref="DetectedNote.MedianPitch"/>
    /// </summary>
    public class DetectedNotePitchComparer : System.Collections.Generic.IComparer<DetectedNote>
    {
        public int Compare(DetectedNote? first, DetectedNote? second)
        {
            // A note with no pitched frames has MedianPitch -1 and sorts before every pitched
            // note.
            if (first!.MedianPitch == -1 && second!.MedianPitch != -1)
            {
                return -1;
            }
            else if ((first.MedianPitch != -1 && second!.MedianPitch == -1))
            {
                return 1;
            }
            else if (first.MedianPitch == -1 && second!.MedianPitch == -1)
            {
                return 0;
            }
            else
            {
                // Compares the same way as the amplitude comparer, by the sign of the difference.
                return first.MedianPitch.CompareTo(second!.MedianPitch);
            }
        }
    }
}
