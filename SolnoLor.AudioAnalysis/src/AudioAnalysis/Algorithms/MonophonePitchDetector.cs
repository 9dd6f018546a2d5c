/*
 * Picks one tone per call from a set of detected tones and turns its frequency into a fractional
 * pitch key, smoothed against the previous call. Tones are ordered by ToneQualityComparer and only
 * the first is considered. Its frequency is held back on large jumps and averaged with the prior
 * accepted value.
 */
using System;
using System.Collections.Generic;
using MathNet.Numerics.Statistics;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.AudioAnalysis.DataObjects.Sorting;
using SolnoLor.Common.DataObjects;

namespace AudioAnalysis.Algorithms
{
    public class MonophonePitchDetector
    {
        private Queue<float> medianHistory = new Queue<float>();
        private Queue<float> avgHistory = new Queue<float>();
        private float qualityThreshold = 1f;
        private float frequencyRatioThreshold = 7.42f;
        private float prevFrequency = 0f;

        private ToneQualityComparer toneSorter = new ToneQualityComparer();

        public MonophonePitchDetector()
        {
        }

        public void reset()
        {
            medianHistory.Clear();
            avgHistory.Clear();
            prevFrequency = 0f;
        }

        /// <summary>
        /// Uses the newest tone of each persistent tone that has at least three persistent
        /// harmonics.
        /// </summary>
        public float detectPitchKey(List<PersistentTone> pTones)
        {
            List<Tone> tones = new List<Tone>();
            foreach (var pTone in pTones)
            {
                if (pTone.persistentHarmonics.Count >= 3)
                    tones.Add(pTone.Newest.Tone);
            }
            return detectPitchKey(tones);
        }

        public float detectPitchKey(List<Tone> tones)
        {
            float key = 0f;
            qualityThreshold *= 0.9f;
            tones.Sort(toneSorter);
            // Returns 0 unless the first tone after sorting has at least 2 harmonics and an SNR
            // above 6; the sort reorders the caller's list.
            if (tones.Count > 0 && tones[0].Harmonics.Count >= 2 && tones[0].SignalToNoiseRatio > 6f)
            {
                Tone selectedTone = tones[0];

                // At most two frequencies are kept, so the key comes from the mean of this and the
                // previous accepted frequency.
                if (avgHistory.Count > 1)
                    avgHistory.Dequeue();

                float freq = selectedTone.Frequency;
                // A jump by more than a factor of 7.42 either way repeats the previous frequency;
                // e.g. after 100 Hz, 800 Hz is replaced by 100 Hz.
                if (prevFrequency > 0f && (freq > prevFrequency * frequencyRatioThreshold || freq < prevFrequency / frequencyRatioThreshold))
                    freq = prevFrequency;
                prevFrequency = freq;
                avgHistory.Enqueue(freq);
                float avgFreq = (float)avgHistory.Mean();
                key = Pitch.calcFractionalKey(avgFreq);
            }

            return key;
        }
    }
}
