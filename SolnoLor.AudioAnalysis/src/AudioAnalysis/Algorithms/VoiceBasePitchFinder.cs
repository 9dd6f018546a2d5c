/*
 * Collects tones over a listening period and picks a representative one as the median by frequency
 * of the valid tones kept. Timing starts with the first tone above SNRFloor. Tones are stored
 * until MaxTimeToListenMs passes, or earlier once MinTimeToListen has passed and enough tones are
 * stored; StillCollecting then turns false. SNRFloor follows the highest SNR seen, so a strong
 * tone can evict weaker stored tones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AudioAnalysis.Algorithms;
using SolnoLor.AudioAnalysis.DataObjects;

namespace AudioAnalysis.Algorithms
{
    public class VoiceBasePitchFinder
    {
        public float MaxFrequency { get; set; } = 500f;
        public float MinFrequency { get; set; } = 61.74f;
        /// <summary>
        /// Milliseconds, compared with currentMs minus the start time.
        /// </summary>
        public double MinTimeToListen { get; set; } = 1800;
        public double MaxTimeToListenMs { get; set; } = 6000;
        public bool StillCollecting { get; private set; } = true;
        public double FrequencyDeltaThreshold { get; set; } = 1 + 0.015;
        public float MaxSNR { get; protected set; } = 100f;
        /// <summary>
        /// The floor is MaxSNR times the factor, 20 by default; the setter sets the factor, not the
        /// floor.
        /// </summary>
        public float SNRFloor { get { return MaxSNR * _snrFloorFactor; } protected set { _snrFloorFactor = value; } }
        public bool EnoughToneDataPresent { get { return listDeltaEnough(); } protected set { } }

        protected float _snrFloorFactor = .2f;
        protected double startTimeMs = double.NegativeInfinity;
        /// <summary>
        /// DuplicateKeyComparer never reports equality, so equal frequencies become separate
        /// entries and ContainsKey never finds a key.
        /// </summary>
        protected SortedList<float, Tone> toneList = new SortedList<float, Tone>(new DuplicateKeyComparer<float>());

        public void reset()
        {
            this.StillCollecting = true;
            // The new list uses the default comparer, so equal frequencies then share one entry.
            this.toneList = new SortedList<float, Tone>();
            this.startTimeMs = double.NegativeInfinity;
            this.MaxSNR = 100;
        }

        public void collectToneData(Tone tone, double currentMs)
        {
            if (!StillCollecting)
                return;
            //Initializes begin time point.
            if (startTimeMs == double.NegativeInfinity  && tone?.SignalToNoiseRatio > SNRFloor)
            {
                startTimeMs = currentMs;
            }

            //Makes sure we don't start unless we get a tone with signal to noise ratio higher than specified in SNRFloor.
            if (startTimeMs == double.NegativeInfinity)
                return;

            double msDeltaStartTime = currentMs - startTimeMs;

            // Past MaxTimeToListenMs collection stops and this tone is not stored. Up to
            // MinTimeToListen every valid tone is stored, and in between collection stops as soon
            // as at least four tones are stored.
            if (msDeltaStartTime >= MaxTimeToListenMs) {
                StillCollecting = false;
            }
            else if (msDeltaStartTime <= MinTimeToListen)
            {
                //add tone and continue
                checkAndAddTone(tone);
            }
            else
            {
                if (listDeltaEnough())
                {
                    StillCollecting = false;
                }
                else
                {
                    checkAndAddTone(tone);
                }
            }
        }

        protected void checkAndAddTone(Tone tone)
        {
            if (!isToneValid(tone))
                return;

            bool added = false;
            // Under the default comparer, an existing frequency is replaced only by a tone with a
            // higher SNR.
            if (!toneList.ContainsKey(tone.Frequency))
            {
                toneList.Add(tone.Frequency, tone);
                added = true;
            }
            else
            {
                if (toneList[tone.Frequency].SignalToNoiseRatio < tone.SignalToNoiseRatio)
                {
                    toneList[tone.Frequency] = tone;
                    added = true;
                }
            }
            if (added)
            {
                // A higher MaxSNR raises SNRFloor, e.g. MaxSNR 150 gives a floor of 30. Stored
                // tones now below the floor are removed, iterating from the end so removals don't
                // shift entries not yet visited.
                MaxSNR = Math.Max(MaxSNR, tone.SignalToNoiseRatio);
                for (int i = toneList.Count - 1; i > -1; i--)
                {
                    if (toneList.Values[i].SignalToNoiseRatio < SNRFloor)
                        toneList.RemoveAt(i);
                }
            }
        }

        public Tone getMedianTone()
        {
            // Takes the middle entry by frequency, or the lower middle one for an even count: 5
            // tones give index 2 and 4 give index 1. Needs at least one stored tone.
            var i = (int)Math.Round((double)toneList.Count / 2, MidpointRounding.AwayFromZero) - 1;
            return toneList.Values[i];
        }

        protected bool isToneValid(Tone tone)
        {
            if (tone == null)
                return false;
            bool SNR = tone.SignalToNoiseRatio >= SNRFloor;
            bool freq = tone.Frequency <= MaxFrequency && tone.Frequency >= MinFrequency;
            bool harmonics = tone.Harmonics.Count > 2;
            bool quality = tone.Quality > 100;
            return (SNR && freq && harmonics && quality);
        }

        protected List<Tone> getMedianToneList()
        {
            // Returns entries from the 30% position to the end; e.g. 10 tones give indices 3 to 9.
            int numCount = (int)Math.Floor(toneList.Count * 0.7);
            int start = (int)Math.Ceiling(toneList.Count * 0.3);
            return toneList.Values.ToList().GetRange(start, numCount);
        }

        protected bool listDeltaEnough()
        {
            if (toneList.Count < 4) return false;

            return true;
        }
    }

    /// <summary>
    /// Treating equal keys as greater lets a sorted collection hold duplicate keys, and key lookups
    /// then never match.
    /// </summary>
    public class DuplicateKeyComparer<TKey> : IComparer<TKey> where TKey : IComparable
    {
        public int Compare(TKey x, TKey y)
        {
            var result = x.CompareTo(y);

            if (result == 0)
                return 1; // Handle equality as beeing greater
            else
                return result;
        }
    }
}
