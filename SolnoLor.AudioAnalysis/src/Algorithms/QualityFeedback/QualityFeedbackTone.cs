/*
 * Holds one expected score note as a quality tone. It keeps the note's time span, from its start
 * timestamp to start plus playback length, and the per-frame samples recorded while the note
 * should sound. It also holds the pitch and timing scores set when the tone is validated. The
 * nested sample type doubles as its own timestamp comparer, so samples can be kept sorted. reset
 * clears samples, scores and the validation flag so the tone can be scored again.
 */
using SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.ExpectedTones;
using SolnoLor.AudioAnalysis.Algorithms.ToneFinding;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.MusicalScore.VoiceData;
using System;
using System.Collections.Generic;

namespace SolnoLor.AudioAnalysis.Algorithms.QualityFeedback
{
    /// <summary>
    /// A QualityFeedbackTone represents a musical note (e.g. quarter note C4) that
    /// is expected to be audible for a specific timeframe (from Start to End). Within
    /// this timeframe, the PitchMonitor calculates intensities for the very same note's 
    /// pitch. These intensities are finally stored in 'TimestepValues' as list of
    /// TimestepResults.
    /// </summary>
    public class QualityFeedbackTone : IQualityFeedbackTone
    {
        /// <summary>
        /// Shared by all instances. The ID field initializer reads it before the constructor
        /// increments it, so tones get IDs 0, 1, 2 and onward in creation order.
        /// </summary>
        static int instanceCount = 0;
        public int ID = instanceCount;

        private BasicExpectedTone sheetTone;

        public QualityFeedbackTone(BasicExpectedTone tone)
        {
            sheetTone = tone;
            HasBeenAlreadyBeenValidated = false;
            // End is fixed at construction from the note's playback length, while Start is always
            // read from the wrapped expected tone.
            End = Fraction.plus(sheetTone.StartTimestamp, tone.Note.PlaybackLength);
            this.TimestepValues = new List<TimestepResult>();

            instanceCount++;
        }

        public Fraction End { get; protected set; }
        /// <summary>
        /// Hold the latest frame's values; the calculator copies them into a new sample each frame.
        /// </summary>
        public float CurrentSpectralSignal { get; set; }
        public float CurrentPitchOffset { get; set; }
        /// <summary>
        /// Set once the tone has been scored; reset clears it.
        /// </summary>
        public bool HasBeenAlreadyBeenValidated { get; set; }
        public float TimingScore { get; set; }
        public float PitchScore { get; set; }

        /// <summary>
        /// Bandpass filtered fft amplitudes
        /// </summary>
        public List<TimestepResult> TimestepValues { get; set; }
        public Fraction Start { get { return sheetTone.StartTimestamp; } }
        public Note ParentNote { get { return sheetTone.Note; } }

        public class TimestepResult : IComparer<TimestepResult>
        {
            public TimestepResult(Fraction timestamp, Fraction length, float spectralSignal, float pitchOffset)
            {
                this.Timestamp = timestamp;
                this.SpectralSignal = spectralSignal;
                this.PitchOffset = pitchOffset;
                this.Length = length;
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
            /// Orders samples by Timestamp only; the x argument merely supplies the Fraction
            /// instance whose Compare is called.
            /// </summary>
            public int Compare(TimestepResult x, TimestepResult y)
            {
                return x.Timestamp.Compare(x.Timestamp, y.Timestamp);
            }
        }



        static readonly float pow = 1.3f;
        static readonly float overallQualScore_maxNormalizerBase = 0.9f;
        static readonly float overallQualScore_maxNormalizer = (float)(2 * Math.Pow(overallQualScore_maxNormalizerBase, pow));

        public override String ToString()
        {
            return String.Format("PitchScore: {0:0.00}, TimingScore: {1:0.00}, OverallScore: {2:0.00}, Note: {3}",
                    PitchScore, TimingScore, getOverallQualityFeedbackScore(), sheetTone.Note);
        }



        public void reset()
        {
            this.HasBeenAlreadyBeenValidated = false;
            // Clearing the samples keeps a new evaluation from mixing in samples from the earlier
            // pass.
            TimestepValues.Clear();
            PitchScore = 0;
            TimingScore = 0;
        }

        public void calcFeedback(IntensityLookupFourierTransform fft)
        {

        }


        /// <summary>
        /// Calculate balanced average of pitch- and timing score.
        /// For each score use non-linear approximation function to peek values.
        /// </summary>
        /// <returns></returns>
        public float getOverallQualityFeedbackScore()
        {
            // Geometric mean of the two scores, zero whenever either score is zero. Example:
            // timing 0.81 and pitch 0.25 give 0.9 × 0.5 = 0.45.
            return (float)(Math.Sqrt(TimingScore) * Math.Sqrt(PitchScore));
        }

        public Fraction GetExtendedStart(Fraction extendToneLengthBy)
        {
            // A null extension returns Start unchanged; otherwise the window opens that much
            // earlier.
            Fraction result = extendToneLengthBy == null ? Start : Fraction.minus(Start, extendToneLengthBy);
            return result;
        }

        public Fraction GetExtendedEnd(Fraction extendToneLengthBy)
        {
            // A null extension returns End unchanged; otherwise the window closes that much later.
            Fraction result = extendToneLengthBy == null ? End : Fraction.plus(End, extendToneLengthBy);
            return result;
        }

        internal BasicExpectedTone BasicExpectedTone
        {
            get { return sheetTone; }
        }

        /// <summary>
        /// Predicts the tone from the note's HalfTone and the given cutoff; the calculator caches
        /// these per list of expected tones.
        /// </summary>
        public Tone GetPredictedTone(float highFrequencyCutOff)
        {
            Tone expTone = Tone.GetPredictedTone(sheetTone.Note.HalfTone, highFrequencyCutOff);
            return expTone;
        }

    }
}
