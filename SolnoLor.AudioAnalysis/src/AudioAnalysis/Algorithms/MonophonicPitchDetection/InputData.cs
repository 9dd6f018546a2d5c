namespace AudioAnalysis.Algorithms.MonophonicPitchDetection
{
    /// <summary>
    /// The seconds<see cref="float"/> timestamp, the detected pitch value<see cref="float"/> and detected amplitude<see cref="float"/> of a monophonic pitch detection input signal frame
    /// </summary>
    public struct InputData : System.IEquatable<InputData>
    {
        /// <summary>
        /// The seconds<see cref="float"/> timestamp
        /// </summary>
        public float Timestamp;

        /// <summary>
        /// The detected pitch<see cref="float"/> value readable in MIDI units: 440 Hz = 69, 880 Hz = 81
        /// </summary>
        public float? Pitch;

        /// <summary>
        /// The detected amplitude<see cref="float"/> 
        /// </summary>
        public float Amplitude;

        public InputData(float timestamp, float? pitch, float amplitude)
        {
            Timestamp = timestamp;
            Pitch = pitch;
            Amplitude = amplitude;
        }

        public override string ToString() =>
            "Timestamp: " + Timestamp.ToString() + ", Pitch: " + (Pitch != null ? Pitch.Value.ToString() : "Null") + ", Amplitude: " + Amplitude.ToString();

        /// <summary>
        /// Compares floats exactly. A null Pitch equals only another null Pitch.
        /// </summary>
        public bool Equals(InputData other) => Timestamp == other.Timestamp && Pitch == other.Pitch && Amplitude == other.Amplitude ? true : false;
    }

    /// <summary>
    ///Compares input data entries based on their timestamps
    /// </summary>
    public class InputDataTimeComparer : System.Collections.Generic.IComparer<InputData>
    {
        public int Compare(InputData first, InputData second)
        {
            // Gives the sign of the timestamp difference. DetectedNote relies on this to order its
            // timeline and to treat equal timestamps as duplicates.
            float diff = (first.Timestamp - second.Timestamp);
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
    ///Compares input data entries based on their amplitude
    /// </summary>
    public class InputDataAmplitudeComparer : System.Collections.Generic.IComparer<InputData>
    {
        /// <summary>
        /// Gives the sign of the amplitude difference, so the order is symmetric for any
        /// amplitudes.
        /// </summary>
        public int Compare(InputData first, InputData second) =>
            first.Amplitude.CompareTo(second.Amplitude);
    }

    /// <summary>
    ///Compares input data entries based on their pitch
    /// </summary>
    public class InputDataPitchComparer : System.Collections.Generic.IComparer<InputData>
    {
        public int Compare(InputData first, InputData second)
        {
            // Entries with no pitch sort before all pitched entries.
            if (first.Pitch == null && second.Pitch != null)
            {
                return -1;
            }
            else if (first.Pitch != null && second.Pitch == null)
            {
                return 1;
            }
            else if (first.Pitch == null && second.Pitch == null)
            {
                return 0;
            }
            else
            {
                // Gives the sign of the pitch difference, so pitches less than one unit apart
                // are still ordered.
                return first.Pitch!.Value.CompareTo(second.Pitch!.Value);
            }
        }
    }
}
