/*
 * Holds one syllable of lyric text for one verse, tied to the voice entry it is sung on and to the
 * word it belongs to. An entry counts as the start of its word only when it is that word's first
 * syllable.
 */
namespace SolnoLor.MusicalScore.VoiceData.Lyrics
{
    public class LyricsEntry
    {
        public bool Extend; // means last syllable of the word which is not cut off but continued until the start of the next syllable
        public LyricsEntry(string text, int verseNumber, LyricWord word, VoiceEntry parent)
        {
            Text = text;
            Word = word;
            Parent = parent;
            VerseNumber = verseNumber;
        }

        public string Text { get; set; }

        public LyricWord Word { get; }

        public VoiceEntry Parent { get; set; }

        public int VerseNumber { get; private set; }

        public bool isWordStartingEntry()
        {
            if (Word != null && Word.Syllables.Count > 0 && Word.Syllables[0] == this)
            {
                return true;
            }

            return false;
        }
    }
}
