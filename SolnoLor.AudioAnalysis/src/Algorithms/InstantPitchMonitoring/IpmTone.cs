/*
 * Holds one expected sheet note during pitch monitoring: its notated start and end, the spectral
 * measurements collected for it per timestep, and the timing and pitch scores derived from them.
 * End is fixed at construction as the note's start plus its playback length. The timesteps and
 * scores are filled in from outside and cleared by reset.
 */
using System;
using System.Collections.Generic;
using SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.ExpectedTones;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.MusicalScore.VoiceData;

namespace SolnoLor.AudioAnalysis.Algorithms.InstantPitchMonitoring
{
    public class IpmTone : IIpmTone
    {
        private static int instanceCount = 0;
        /// <summary>
        /// Field initializers run before the constructor body increments the counter, so tones
        /// receive IDs 0, 1, 2 in the order they are created.
        /// </summary>
        public int ID = instanceCount;

        private BasicExpectedTone sheetTone;

        public IpmTone(BasicExpectedTone tone)
        {
            sheetTone = tone;
            HasBeenAlreadyBeenValidated = false;
            End = Fraction.plus(sheetTone.StartTimestamp, sheetTone.Note.PlaybackLength);
            TimestepValues = new List<TimestepResult>();
            instanceCount++;
        }

        public Fraction End { get; protected set; }
        public float CurrentSpectralSignal { get; set; }
        public float CurrentPitchOffset { get; set; }

        public bool HasBeenAlreadyBeenValidated { get; set; }
        public float TimingScore { get; set; } = 0f;
        public float PitchScore { get; set; } = 0f;



        public float FoundPitchKey { get; set; } = 0;
        public float FoundStartTime { get; set; } = 0;
        public float FoundEndTime { get; set; } = 0;

        public List<TimestepResult> TimestepValues { get; set; }

        public Fraction Start { get { return sheetTone.StartTimestamp; } }
        public Note ParentNote { get { return sheetTone.Note; } }

        public override string ToString()
        {
            return $"PitchScore: {PitchScore:0.00}, TimingScore: {TimingScore:0.00}, OverallScore: {getOverallIpmScore():0.00}, Note: {sheetTone.Note.ToString()}";
        }

        /// <summary>
        /// The Found and Current values are not cleared.
        /// </summary>
        public void reset()
        {
            HasBeenAlreadyBeenValidated = false;
            TimestepValues.Clear();
            PitchScore = 0f;
            TimingScore = 0f;
        }
        /// <summary>
        /// Geometric mean of the two scores: timing 0.64 and pitch 0.25 give 0.8 * 0.5 = 0.4, and a
        /// zero in either score gives 0.
        /// </summary>
        public float getOverallIpmScore()
        {
            return (float)(Math.Sqrt(TimingScore) * Math.Sqrt(PitchScore));
        }
        public class TimestepResult : IComparer<TimestepResult>
        {
            public TimestepResult(Fraction timestamp, Fraction length, float spectralSignal, float pitchOffset)
            {
                Timestamp = timestamp;
                SpectralSignal = spectralSignal;
                PitchOffset = pitchOffset;
                Length = length;
            }

            public Fraction Timestamp { get; set; }
            public Fraction Length { get; set; }
            public float SpectralSignal { get; set; }
            public float PitchOffset { get; set; }

            public override string ToString()
            {
                return $"Timestamp: {Timestamp.RealValue:0.00}, Signal: {SpectralSignal}, PitchOffset: {PitchOffset}";
            }

            /// <summary>
            /// Orders timesteps by their timestamps.
            /// </summary>
            public int Compare(TimestepResult x, TimestepResult y)
            {
                return x.Timestamp.Compare(x.Timestamp, y.Timestamp);
            }
        }

        /// <summary>
        /// A null extension returns the notated start; otherwise the start moves earlier by the
        /// extension, just as GetExtendedEnd moves the end later.
        /// </summary>
        public Fraction GetExtendedStart(Fraction extendToneLengthBy)
        {
            var start = extendToneLengthBy == null ? Start : Fraction.minus(Start, extendToneLengthBy);
            return start;
        }

        public Fraction GetExtendedEnd(Fraction extendToneLengthBy)
        {
            var end = extendToneLengthBy == null ? End : Fraction.plus(End, extendToneLengthBy);
            return end;
        }

        public Tone GetPredictedTone(float highFrequencyCutOff)
        {
            return Tone.getPredictedTone(ParentNote.HalfTone, highFrequencyCutOff);
        }

        internal BasicExpectedTone BasicExpectedTone { get { return sheetTone; } }
    }
}
