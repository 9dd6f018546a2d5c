/*
 * Holds tempo and metre and converts between note durations and milliseconds. One beat is a
 * quarter, 0.25, lasting 60000 / BeatsPerMinute ms, and setting BeatsPerMinute recomputes that
 * beat length.
 */
using SolnoLor.Common.DataObjects;
using System;
using System.Linq;

namespace SolnoLor.Common.DataObjects {
    public class PlaybackSettings {

        float beatsPerMinute;
        Fraction rhythm;
        double beatLengthInMilliseconds;
        double beatRealValue;

        /// <summary>
        /// Leaves every field at zero except beatRealValue, which is set to a quarter as in the
        /// two-argument constructor.
        /// </summary>
        public PlaybackSettings() {
            this.beatRealValue = 0.25; // so far only quarter notes are supported!
        }

        public PlaybackSettings(Fraction rhythm, float beatsPerMinute) {
            this.rhythm = rhythm;
            this.beatsPerMinute = beatsPerMinute;
            // At 120 bpm a beat lasts 60000 / 120 = 500 ms; zero bpm gives infinity because the
            // division is done in float.
            this.beatLengthInMilliseconds = 60000 / beatsPerMinute;
            this.beatRealValue = 0.25; // so far only quarter notes are supported!
        }


        public PlaybackSettings(PlaybackSettings from) : this(from.Rhythm, from.BeatsPerMinute) {
        }

        public float BeatsPerMinute {
            get { return beatsPerMinute; }
            set { beatsPerMinute = value;
                this.beatLengthInMilliseconds = 60000 / beatsPerMinute;
                }
        }
        public Fraction Rhythm {
            get { return rhythm; }
            set { rhythm = value; }
        }

        public double BeatRealValue {
            get { return beatRealValue; }
        }

        public double BeatLengthInMilliseconds {
            get { return beatLengthInMilliseconds; }
        }

        /// <summary>
        /// At 120 bpm a duration of 0.5 gives 0.5 * 500 / 0.25 = 1000 ms.
        /// </summary>
        public double getDurationInMilliseconds(Fraction duration) {
            double duration_time = duration.RealValue * this.BeatLengthInMilliseconds / this.beatRealValue;
            return duration_time;
        }

        public double getDurationInMilliseconds(double durationRealValue) {
            double duration_time = durationRealValue * this.BeatLengthInMilliseconds / this.beatRealValue;
            return duration_time;
        }

        /// <summary>
        /// Splits the time into whole beats plus a remainder counted in units of
        /// 1/fractionPrecision. At 120 bpm, 750 ms is 1.5 beats: the whole part is 1 and the
        /// remainder is round(0.5 * 1024 / 4) = 128 units, that is 0.125, half of a 0.25 beat.
        /// </summary>
        public Fraction getDurationAsNoteDuration(double milliseconds, int fractionPrecision = 1024) {
            double framesPerBeat = milliseconds / BeatLengthInMilliseconds;

            int realvalue = (int)Math.Floor(framesPerBeat);

            Fraction res = new Fraction(realvalue, 4, 0, true);

            double fractionalValue = framesPerBeat - realvalue;

            realvalue = (int)Math.Round((fractionalValue / (1.0f / fractionPrecision)) / 4);

            // Any positive time shorter than one beat keeps a remainder of at least one unit.
            if (realvalue == 0 && milliseconds > 0 && framesPerBeat < 1) realvalue = 1;


            res.add(new Fraction(realvalue, fractionPrecision, 0, true));

            return res;
        }
    }
}
