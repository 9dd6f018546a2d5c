namespace AudioAnalysis.Algorithms.MonophonicPitchDetection
{
    /// <summary>
    /// The start<see cref="float"/>, end<see cref="float"/> and pitch<see cref="float"/> of a monophonic pitch
    /// </summary>
    public struct MonophonicTimedPitch : System.IComparable<MonophonicTimedPitch>, System.IEquatable<MonophonicTimedPitch>
    {
        /// <summary>
        /// The start<see cref="float"/>
        /// </summary>
        public float Start;

        /// <summary>
        /// The end<see cref="float"/>
        /// </summary>
        public float End;

        /// <summary>
        /// The pitch<see cref="float"/>
        /// </summary>
        public float Pitch;

        /// <summary>
        /// Rounds up the start difference, so starts less than one second apart compare as 0 when
        /// this one is earlier and as 1 when it is later.
        /// </summary>
        public int CompareTo(MonophonicTimedPitch other) => (int) System.Math.Ceiling(this.Start - other.Start);

        public void setStart(float start) => this.Start = start;

        public void setEnd(float end) => this.End = end;

        public void setPitch(float pitch) => this.Pitch = pitch;

        public bool Equals(MonophonicTimedPitch other) => 
            Start == other.Start && End == other.End && Pitch == other.Pitch ? true : false;

        public override string ToString() =>
            "Start: " + this.Start.ToString() + ", End: " + this.End.ToString() + ", Pitch: " + this.Pitch.ToString();
    }
}
