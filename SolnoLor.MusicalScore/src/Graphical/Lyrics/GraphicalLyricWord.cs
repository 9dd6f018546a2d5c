/*
 * Wraps a LyricWord with one graphical entry slot per syllable; initialize, run from the
 * constructor, adds a null for each syllable so entries can be stored later at their syllable's
 * index. isFilled returns true once no slot is null, and also for a word with no syllables.
 */
using SolnoLor.MusicalScore.VoiceData.Lyrics;
using System.Collections.Generic;

namespace SolnoLor.MusicalScore.Graphical.Lyrics
{
    public class GraphicalLyricWord
    {


        public GraphicalLyricWord(LyricWord lyricWord)
        {
            GetLyricWord = lyricWord;
            initialize();
        }


        /// <summary>
        /// The underlying lyric word.
        /// </summary>
        public LyricWord GetLyricWord { get; }

        /// <summary>
        /// Contains all lyrics entries which belong to the same word.
        /// </summary>
        public List<GraphicalLyricEntry> GraphicalLyricsEntries { get; set; } = new List<GraphicalLyricEntry>();


        public bool isFilled()
        {
            for (int i = 0; i < GraphicalLyricsEntries.Count; i++)
            {
                if (GraphicalLyricsEntries[i] == null)
                    return false;
            }
            return true;
        }

        private void initialize()
        {
            for (int i = 0; i < GetLyricWord.Syllables.Count; i++)
            {
                GraphicalLyricsEntries.Add(null);
            }
        }
    }
}
