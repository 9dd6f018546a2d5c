/*
 * Turns the lyric XML children of one note into LyricsEntry objects and stores them on the given
 * VoiceEntry, keyed by verse number. Syllables are grouped into LyricWord objects through the
 * syllabic value. The openLyricWords map keeps words open between calls, so a word begun on one
 * note can be continued and closed on later notes of the same verse. For that reason, one reader
 * instance must be fed its notes in reading order. A failure on one lyric node is logged, and the
 * remaining nodes are still read.
 */
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Strings;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Lyrics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules {
    /// <summary>
    /// Reads the <code>lyric</code> xml nodes and assigns the lyrics to the corresponding <see cref="VoiceEntry"/>.
    /// </summary>
    internal class LyricsReader {

        // lyric words that are still open, per verse number
        private Dictionary<int, LyricWord> openLyricWords = new Dictionary<int, LyricWord>();
        /// <summary>
        /// Working reference to the word being extended; it is set back to null once a single or
        /// end syllable closes the word.
        /// </summary>
        private LyricWord currentLyricWord;

        /// <summary>
        /// Reads the lyric xml nodes and assigns the lyrics to the given <see cref="VoiceEntry"/>.
        /// </summary>
        internal void addLyricEntry(IEnumerable<IXmlElement> lyricNodeList, VoiceEntry currentVoiceEntry) {
            // Captured once so that both error handlers can name this method as the log source.
            MethodBase mb = MethodInfo.GetCurrentMethod();
            if (lyricNodeList == null) {
                return;
            }
            // Each lyric node is processed inside its own try block, so an exception only drops
            // that node and the loop moves on.
            foreach (IXmlElement lyricEntry in lyricNodeList.ToArray()) {
                try {
                    // Without a syllabic element the text counts as single: it either stands alone
                    // or closes an open word of its verse.
                    string syllabic = "single";
                    // A lyric node without a text child produces no entry.
                    if (lyricEntry.element("text") == null) {
                        continue;
                    }
                    IXmlElement xmlText = lyricEntry.element("text");
                    if (lyricEntry.element("syllabic") != null) {
                        syllabic = lyricEntry.element("syllabic").Value;
                    }

                    // elided syllables: use the text and syllabic found after the elision element
                    if (lyricEntry.element("elision") != null) {
                        // Elision is handled only when the first text is "-". The code finds the
                        // index of the first elision child and then uses the text and syllabic
                        // that follow it.
                        if (xmlText.Value == "-") {
                            IXmlElement[] elements = lyricEntry.elements().ToArray();
                            int startElisionIndex = 0;
                            for (int i = 0; i < elements.Length; i++) {
                                IXmlElement subElement = elements[i];
                                if (subElement.Name == "elision") {
                                    startElisionIndex = i;
                                    break;
                                }
                            }
                            IXmlElement renewedXmlText = null;
                            IXmlElement renewedSyllabic = null;
                            // Index 0 also serves as the not-found value, so an elision that is
                            // the very first child is ignored.
                            if (startElisionIndex > 0) {
                                // Later matches overwrite earlier ones, so the last text and
                                // syllabic after the elision win.
                                for (int i = startElisionIndex; i < elements.Length; i++) {
                                    IXmlElement subElement = elements[i];
                                    if (subElement.Name == "text") {
                                        renewedXmlText = subElement;
                                    }
                                    if (subElement.Name == "syllabic") {
                                        renewedSyllabic = subElement;
                                    }
                                }
                            }
                            // Both elements are required, and the syllabic is forced to "middle"
                            // whatever its value. For example, text "-", elision, text "ne",
                            // syllabic "end" gives the text "ne", which continues the open word
                            // instead of ending it.
                            if (renewedXmlText != null && renewedSyllabic != null) {
                                xmlText = renewedXmlText;
                                syllabic = "middle";
                            }
                        }
                    }

                    // The verse defaults to 1. It also stays 1 when the number attribute has no
                    // trailing digits.
                    int lyricNumber = 1;
                    if (lyricEntry.attributes() != null) {
                        if (lyricEntry.attribute("number") != null) {
                            try {
                                // Only trailing digits are read, so "verse2" gives 2 and
                                // "part1verse3" gives 3.
                                Match m = Regex.Match(lyricEntry.attribute("number").Value, @"\d+$");
                                if (m.Success) {
                                    lyricNumber = StringToNumberConverter.toInteger(m.Value);
                                }
                            }
                            catch (Exception) {
                                try {
                                    // This fallback runs only when the first conversion throws. It
                                    // takes the text after the first "verse", with case ignored.
                                    string[] split = lyricEntry.attribute("number").Value.ToLower().Split(new string[] { "verse" }, StringSplitOptions.None);
                                    if (split.Length > 1) {
                                        lyricNumber = StringToNumberConverter.toInteger(split[1]);
                                    }
                                }
                                catch (Exception e) {
                                    String message = TextTranslation.translateText("ReaderErrorMessages/LyricVerseNumberError", "Invalid lyric verse number");
                                    MusicSheet musicSheet = new MusicSheet();
                                    musicSheet.SheetErrors.addErrorMessageInTempList(message);
                                    Logger.DefaultLogger.logError(LogLevel.ERROR, String.Format("{0}: {1}",
                                        mb.DeclaringType.Name, mb.Name), message, e);
                                    // A verse number that cannot be read skips this whole lyric
                                    // node.
                                    continue;
                                }
                            }
                        }
                    }

                    LyricsEntry currentLyricEntry = null;
                    // Single or end closes the open word of the same verse and removes it from the
                    // map. With no open word, the entry stands alone with a null word.
                    if ("single".Equals(syllabic) || "end".Equals(syllabic)) {
                        if (openLyricWords.ContainsKey(lyricNumber)) {
                            // last syllable of an open word, e.g. "s" of "wa"-"s"
                            currentLyricWord = openLyricWords[lyricNumber];
                            currentLyricEntry = new LyricsEntry(xmlText.Value, lyricNumber, currentLyricWord, currentVoiceEntry);
                            currentLyricWord.Syllables.Add(currentLyricEntry);
                            openLyricWords.Remove(lyricNumber);
                            currentLyricWord = null;
                        } else {
                            currentLyricEntry = new LyricsEntry(xmlText.Value, lyricNumber, null, currentVoiceEntry);
                        }
                        // The extend flag is read only for single and end syllables.
                        currentLyricEntry.Extend = lyricEntry.element("extend") != null;
                    } else if ("begin".Equals(syllabic)) {
                        // A begin syllable while a word is still open drops the old word from the
                        // map; it keeps its syllables but can no longer be extended.
                        if (openLyricWords.ContainsKey(lyricNumber)) {
                            openLyricWords.Remove(lyricNumber);
                            currentLyricWord = null;
                        }
                        currentLyricWord = new LyricWord();
                        openLyricWords.Add(lyricNumber, currentLyricWord);
                        currentLyricEntry = new LyricsEntry(xmlText.Value, lyricNumber, currentLyricWord, currentVoiceEntry);
                        currentLyricWord.Syllables.Add(currentLyricEntry);
                    } else if ("middle".Equals(syllabic)) {
                        // A middle syllable with no open word becomes a standalone entry.
                        if (openLyricWords.ContainsKey(lyricNumber)) {
                            currentLyricWord = openLyricWords[lyricNumber];
                            currentLyricEntry = new LyricsEntry(xmlText.Value, lyricNumber, currentLyricWord, currentVoiceEntry);
                            currentLyricWord.Syllables.Add(currentLyricEntry);
                        } else {
                            currentLyricEntry = new LyricsEntry(xmlText.Value, lyricNumber, null, currentVoiceEntry);
                        }
                    }

                    // Any other syllabic value leaves this null, so nothing is stored.
                    if (currentLyricEntry != null) {
                        // Only the first entry per verse is kept on a voice entry, but the
                        // syllable has already been added to its word.
                        if (!currentVoiceEntry.LyricsEntries.ContainsKey(lyricNumber)) {
                            currentVoiceEntry.LyricsEntries.Add(lyricNumber, currentLyricEntry);
                        }
                        // Registers each verse number once on the parent of the entry's voice.
                        if (!currentVoiceEntry.ParentVoice.Parent.LyricVersesNumbers.Contains(lyricNumber)) {
                            currentVoiceEntry.ParentVoice.Parent.LyricVersesNumbers.Add(lyricNumber);
                        }
                    }
                }
                catch (Exception e) {
                    // Any other failure is logged with a generic message, and the node is skipped.
                    String message = TextTranslation.translateText("ReaderErrorMessages/LyricError", "Error while reading lyric entry.");
                    MusicSheet musicSheet = new MusicSheet();
                    musicSheet.SheetErrors.addErrorMessageInTempList(message);
                    Logger.DefaultLogger.logError(LogLevel.ERROR, String.Format("{0}: {1}",
                        mb.DeclaringType.Name, mb.Name), message, e);
                }
            }
        }
    }
}
