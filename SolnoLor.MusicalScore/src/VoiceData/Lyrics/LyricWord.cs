/*
 * Groups the syllables of one lyric word in order and finds which syllable, if any, sits on a
 * given voice entry.
 */
using System.Collections.Generic;
using SolnoLor.MusicalScore.VoiceData;

namespace SolnoLor.MusicalScore.VoiceData.Lyrics
{
    public class LyricWord
    {
        public List<LyricsEntry> Syllables { get; } = new List<LyricsEntry>();

        public LyricWord()
        {
        }

        /// <summary>
        /// A linear scan comparing each syllable's Parent with the given entry; an empty word
        /// returns false.
        /// </summary>
        public bool containsVoiceEntry(VoiceEntry voiceEntry)
        {
            for (int i = 0, n = Syllables.Count; i < n; i++)
            {
                LyricsEntry syllable = Syllables[i];
                if (syllable.Parent == voiceEntry)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first syllable whose Parent is the given entry, or null when none is. A word
        /// with two syllables on the same entry yields only the earlier one.
        /// </summary>
        public LyricsEntry findLyricEntryInVoiceEntry(VoiceEntry voiceEntry)
        {
            for (int i = 0, n = Syllables.Count; i < n; i++)
            {
                LyricsEntry syllable = Syllables[i];
                if (syllable.Parent == voiceEntry)
                {
                    return syllable;
                }
            }

            return null;
        }
    }
}
