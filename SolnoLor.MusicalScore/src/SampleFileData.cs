/*
 * Describes one audio sample by its path, name, pitch shift and original MIDI key. It can compare
 * two samples exactly, or test whether they are the same file used at a different pitch.
 */
using System;

namespace SolnoLor.MusicalScore
{
    public class SampleFileData: IEquatable<SolnoLor.MusicalScore.SampleFileData>
    {
        public string SampleName { get; protected set; }
        public string SamplePath { get; protected set; }
        public int PitchShift { get; protected set; }
        public int OriginalMidiKey { get; protected set; }

        public SampleFileData(string path, string name, int pitchShift, int originalMidiKey)
        {
            SamplePath = path;
            SampleName = name;
            PitchShift = pitchShift;
            OriginalMidiKey = originalMidiKey;
        }

        /// <summary>
        /// True only when all four properties match; the two strings are compared by value.
        /// </summary>
        public bool Equals(SampleFileData other)
        {
            if (other.SampleName == SampleName && other.SamplePath == SamplePath && other.PitchShift == PitchShift && other.OriginalMidiKey == OriginalMidiKey)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Names are compared only up to the first '.', so "piano.wav" and "piano.ogg" count as the
        /// same name, and the paths must also be equal. It returns true only if the pitch shift or
        /// the original key differs, so an exact match gives false here.
        /// </summary>
        public bool EqualsDifferentPitch(SampleFileData other)
        {
            string otherSampleName = other.SampleName.Split('.')[0];
            string thisSampleName = SampleName.Split('.')[0];

            if (otherSampleName == thisSampleName && other.SamplePath == SamplePath && (other.PitchShift != PitchShift || other.OriginalMidiKey != OriginalMidiKey))
            {
                return true;
            }
            return false;
        }
    }
}
