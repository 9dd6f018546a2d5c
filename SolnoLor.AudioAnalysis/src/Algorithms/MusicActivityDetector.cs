using System;
using System.Linq;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.AudioAnalysis.Algorithms.ToneFinding;

namespace SolnoLor.AudioAnalysis.Algorithms
{
    /// <summary>
    /// The MusicActivityDetector detects whether the audio signal passed to update() represents activity of any known instrument. 
    /// Activity means tones of the instrument are in the signal right now.
    /// </summary>
    public class MusicActivityDetector {
        public bool MusicIsPresent { get; private set; }
        public bool NoiseIsPresent { get; private set; }
        private float qualityThreshold = 0.1f;
        private int startIterationCount = 7;
        private int currentIterationCount;
        private float globalMaxShortTimeAverageQuality = 0.0f;

        /// <summary>
        /// Detects whether the audio signal represents activity of any known instrument. This method touches the model of MusicActivityDetector
        /// </summary>
        /// <param name="data">The result of the tone finding functionality that is passed up to here, performed</param>
        public void update(ToneFindingPipelineData data) {
            // Both flags are cleared first so that an early return on an empty peak list always
            // reports no music.
            NoiseIsPresent = false;
            MusicIsPresent = false;

            if (data.Peaks.Count == 0) return;

            // Decaying the running maximum by 2% per call lets the reference level recover after
            // one very loud tone; after about 35 calls it is halved.
            globalMaxShortTimeAverageQuality *= 0.98f; //decrease by 2% each iteration, safety measure
            float maxQuality = 0.0f;
            foreach (ToneToPersistentToneLinker linker in data.ConfirmedPersistentTones) maxQuality = Math.Max(maxQuality, linker.PersistentTone.MaxShortTimeAverageQuality);
            globalMaxShortTimeAverageQuality = Math.Max(globalMaxShortTimeAverageQuality, maxQuality);

			// Music is recognised when the current best quality exceeds 10% of the decayed
			// maximum; each hit re-arms a hold of seven calls.
			if (maxQuality / globalMaxShortTimeAverageQuality > qualityThreshold) currentIterationCount = startIterationCount;

			// The hold keeps MusicIsPresent true for the next calls after the last hit, so short
			// gaps between tones do not toggle the flag.
			if (currentIterationCount > 0) {
				--currentIterationCount;
                MusicIsPresent = true;
			} else {
				MusicIsPresent = false;
			}
        }
    }
}
