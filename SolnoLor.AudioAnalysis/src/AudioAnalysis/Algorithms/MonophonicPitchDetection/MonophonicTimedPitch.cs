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
        /// Compares by start, so an earlier start sorts before a later one.
        /// </summary>
        public int CompareTo(MonophonicTimedPitch other) => this.Start.CompareTo(other.Start);

        public void setStart(float start) => this.Start = start;

        public void setEnd(float end) => this.End = end;

        public void setPitch(float pitch) => this.Pitch = pitch;

        public bool Equals(MonophonicTimedPitch other) => 
            Start == other.Start && End == other.End && Pitch == other.Pitch ? true : false;

        public override string ToString() =>
            "Start: " + this.Start.ToString() + ", End: " + this.End.ToString() + ", Pitch: " + this.Pitch.ToString();
    }
}
