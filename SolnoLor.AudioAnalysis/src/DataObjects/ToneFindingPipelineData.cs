/*
 * Carries the working data of one tone-finding pass. The constructor sets only the two timestamps
 * and the signal. The other references stay null and PeakFinderHighFrequencyCutoff stays 0 until
 * later stages assign them; MonophoneResults is the exception.
 */
using System.Collections.Generic;
using SolnoLor.AudioAnalysis.Algorithms.ToneFinding;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.AudioAnalysis.DataObjects
{
    public class ToneFindingPipelineData
    {
        public ToneFindingPipelineData(AudioTimestamp timestamp, Fraction sheetTimestamp, SignalData signalData)
        {
            Timestamp = timestamp;
            SheetTimestamp = sheetTimestamp;
            SignalData = signalData;
        }
        public AudioTimestamp Timestamp { get; set; }
        public Fraction SheetTimestamp { get; set; }
        public SignalData SignalData { get; set; }
        public float PeakFinderHighFrequencyCutoff { get; set; }
        public FourierTransform IntensityFFT { get; set; }
        public List<SpectralPeak> Peaks { get; set; }
        /// <summary>
        /// Starts as an empty list, so stages can append results without first checking for null;
        /// the three floats in each tuple carry no names.
        /// </summary>
        public List<(float, float, float)> MonophoneResults { get; set; } = new List<(float, float, float)>();
        public ToneFinder ToneFinder { get; set; }
        public List<Tone> Tones { get; set; }
        public List<Tone> FreshTones { get; set; }
        public List<ToneToPersistentToneLinker> ConfirmedPersistentTones { get; set; }
    }
}
