using System.Collections.Generic;
using System.Linq;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Lyrics;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;

namespace SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules {
    /// <summary>
    /// Adds slurs from the first note of a lyric word spanning several syllables
    /// to the last note before the next lyric entry of the same voice.
    /// </summary>
    public class LyricWordsSlurExtender : IAfterSheetReadingModule {

        /// <summary>
        /// Runs after the whole sheet is read, because a slur's end is only known once later voice
        /// entries of the same voice have been seen.
        /// </summary>
        public void calculate(MusicSheet musicSheet) {
            // iterate over all instruments
            for (int i = 0; i < musicSheet.getCompleteNumberOfStaves(); i++) {
                // slurs referring to lyrics are only valid within the same staff
                Dictionary<Voice, Slur> lyricSlur = new Dictionary<Voice, Slur>();
                // iterate over measures
                for (int sourceMeasureIndex = 0, sourceMeasureCount = musicSheet.SourceMeasures.Count; sourceMeasureIndex < sourceMeasureCount; ++sourceMeasureIndex) {
                    // get SourceStaffEntry
                    List<SourceStaffEntry> ssL = musicSheet.SourceMeasures[sourceMeasureIndex].getEntriesPerStaff(i);
                    for (int j = 0; j < ssL.Count; j++) {
                        SourceStaffEntry sse = ssL[j];
                        for (int k = 0; k < sse.VoiceEntries.Count; k++) {
                            VoiceEntry voiceEntry = sse.VoiceEntries[k];
                            // continue, if there are no lyrics for this voice entry
                            List<KeyValuePair<int, LyricsEntry>> entries = voiceEntry.LyricsEntries.ToList();
                            // Entries with lyrics close the pending slur and may open a new one;
                            // entries without lyrics only move its end note forward.
                            if (entries.Count > 0) {
                                for (var i1 = 0; i1 < entries.Count; i1++) {
                                    int number = entries[i1].Key;
                                    LyricsEntry entry = entries[i1].Value;
                                    if (entry.Word != null) {
                                        if (lyricSlur.ContainsKey(voiceEntry.ParentVoice) && lyricSlur[voiceEntry.ParentVoice].StartNote != voiceEntry.Notes[0]) {
                                            // the last lyrics entry ended a slur that started at the beginning of the lyric word
                                            Slur lyricWordSlur = lyricSlur[voiceEntry.ParentVoice];
                                            // The slur is attached only if it got an end note and
                                            // the two notes are not already joined by the same
                                            // tie, which would make the slur redundant.
                                            if (lyricWordSlur.EndNote != null && (lyricWordSlur.StartNote.NoteTie == null || lyricWordSlur.StartNote.NoteTie != lyricWordSlur.EndNote.NoteTie)) {
                                                lyricWordSlur.StartNote.NoteSlurs.Add(lyricWordSlur);
                                                lyricWordSlur.EndNote.NoteSlurs.Add(lyricWordSlur);
                                            }
                                            // remove the Slur for this voice entry
                                            lyricSlur.Remove(voiceEntry.ParentVoice);
                                        }
                                        // if this is not a lyrics word on its own and this is the first lyrics entry
                                        // of a lyric word, start a new Slur
                                        if (!voiceEntry.hasStartingSlur() && entry != entry.Word.Syllables.Last() && !lyricSlur.ContainsKey(voiceEntry.ParentVoice)) {
                                            Slur lyricWordSlur = new Slur();
                                            lyricWordSlur.StartNote = voiceEntry.Notes[0];
                                            // store Slur in map
                                            lyricSlur.Add(voiceEntry.ParentVoice, lyricWordSlur);
                                        }
                                    }
                                }
                            } else {
                                // close open lyrics Slur for this voice, as it will be for sure less preferred than the current slur (might happen with terminated lyrics words)
                                if (lyricSlur.ContainsKey(voiceEntry.ParentVoice) && !voiceEntry.Notes[0].isRest()) {
                                    // Overwritten on each following lyric-less non-rest note, so
                                    // the slur ends on the last such note before the next lyric
                                    // entry; rests never become the end.
                                    lyricSlur[voiceEntry.ParentVoice].EndNote = voiceEntry.Notes[0];
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
