/*
 * Models a note the score follower expects to hear: its frequency is derived from the note's half
 * tone and, for ExpectedTone, its fractional key is derived from that frequency. ExpectedTone adds
 * timing in milliseconds and in score fractions, plus lists of matching and confirming persistent
 * tones. Only its four-argument constructor sets the score-fraction start, length and end.
 */
namespace SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.ExpectedTones
{
    using Common.DataObjects;
    using MusicalScore.VoiceData;

    public class BasicExpectedTone
    {
        /// <summary>
        /// Frequency is computed once here from note.HalfTone; setting Note later through the
        /// protected setter does not update it.
        /// </summary>
        public BasicExpectedTone(Note note, Fraction startTimestamp)
        {
            this.Note = note;

            this.Frequency = Pitch.calcFrequency(note.HalfTone);

            this.StartTimestamp = startTimestamp;
        }

        public Note Note { get; protected set; }

        public float Frequency { get; private set; }

        public Fraction StartTimestamp { get; private set; }
    }

    public class ExpectedTone : BasicExpectedTone
    {
        public static float HalftoneCompare = 51f / 100;

        public int ConfirmCount = 0;

        private bool confirmed = false;
        private Fraction musicTimestamp;
        private Fraction length;
        private Fraction end;

        /// <summary>
        /// MusicTimestamp, Length and End stay null with this constructor; only the four-argument
        /// overload fills them.
        /// </summary>
        public ExpectedTone(Note note, double lengthInMilliseconds, Fraction musicTimestamp)
            : base(note, musicTimestamp)
        {
            this.LengthInMilliseconds = lengthInMilliseconds;

            this.FractionalKey = Pitch.calcFractionalKey(this.Frequency);

            this.MatchingPersistentTones = new System.Collections.Generic.List<DataObjects.PersistentTone>();
            this.ConfirmingTones = new System.Collections.Generic.List<DataObjects.PersistentTone>();

            this.Note = note;
        }

        public ExpectedTone(Note note, double lengthInMilliseconds, Fraction musicTimestamp, Fraction length)
            : this(note, lengthInMilliseconds, musicTimestamp)
        {
            this.musicTimestamp = musicTimestamp;
            this.length = length;
            // End is fixed at construction as start plus length, so a start of 1/4 with a length
            // of 1/8 gives 3/8; it does not follow later changes.
            this.end = Fraction.plus(musicTimestamp, length);
        }

        public double StartTime { get; set; }

        public double LengthInMilliseconds { get; set; }

        public InstrumentAudioCharacteristics Characteristics { get; private set; }

        public Fraction MusicTimestamp
        {
            get
            {
                return this.musicTimestamp;
            }
        }
        public float FractionalKey { get; private set; }

        public System.Collections.Generic.List<DataObjects.PersistentTone> MatchingPersistentTones { get; set; }

        public float Confidence { get; set; }

        public Fraction Length
        {
            get
            {
                return this.length;
            }
        }

        public Fraction End
        {
            get
            {
                return this.end;
            }
        }

        public bool Confirmed
        {
            get
            {
                return this.confirmed;
            }

            set
            {
                this.confirmed = value;
            }
        }

        public System.Collections.Generic.List<DataObjects.PersistentTone> ConfirmingTones { get; set; }

        /// <summary>
        /// EndMs is StartTime plus LengthInMilliseconds, so 1200 and 250 print as 1450.00; the
        /// 00.00 format pads to at least two integer digits, so 5.3 prints as 05.30. Length must be
        /// set, because toFloatString is called on it.
        /// </summary>
        public override string ToString()
        {
            return "StartMs: " + string.Format("{0:00.00}", this.StartTime) + "; EndMs: " + string.Format("{0:00.00}", this.StartTime + this.LengthInMilliseconds) +
                "; LengthMs: " + string.Format("{0:00.00}", this.LengthInMilliseconds) + "; StartMT: " + this.musicTimestamp + "; LengthMT: " + this.length.toFloatString() +
                "; FractionalKey: " + string.Format("{0:00.00}", this.FractionalKey);
        }

        /// <summary>
        /// Clears only the confirmation flag and the matching tones; ConfirmCount and
        /// ConfirmingTones keep their values.
        /// </summary>
        public void reset()
        {
            this.Confirmed = false;
            this.MatchingPersistentTones.Clear();
        }
    }
}
