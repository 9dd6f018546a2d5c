using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.MusicParts;
using SolnoLor.MusicalScore.VoiceData;
using System.Collections.Generic; 

namespace SolnoLor.AudioAnalysis.Algorithms.InstantPitchMonitoring
{
    public class IpmTonesCreator
    {
        /// <summary>
        /// Builds a list sorted by extended end time; each entry collects every tone whose extended
        /// range covers that entry's timestamp.
        /// </summary>
        public static List<IpmTonesTimestepStorage> create(MusicSheet musicsheet, Fraction extendToneLengthBy = null)
        {
            List<IpmTonesTimestepStorage> currentlyExpectedTones = new List<IpmTonesTimestepStorage>();
            MusicPartManagerIterator voiceEntryIterator = musicsheet.MusicPartManager.getIterator(
                new Fraction(0, 1, 0, true), false);
            do // iterate over the notes in the sheet
            {
                var currentVoiceEntries = voiceEntryIterator.currentPitchMonitoringVoiceEntries();

                if (currentVoiceEntries.Count == 0) // if none, move on to next notes
                {
                    // moveToNext must run before continue, or the do-while never advances.
                    voiceEntryIterator.moveToNext(true);
                    continue;
                }

                // If a note is found, create an IpmTone Datum for that note
                List<IpmTone> createdIpmTones = createIpmTonesForVoiceEntries(
                    currentVoiceEntries,
                    voiceEntryIterator.CurrentUnrolledTimestamp);

                if (createdIpmTones.Count == 0) // if none, move on to next notes
                {
                    voiceEntryIterator.moveToNext(true);
                    continue;
                }
                
                // These are considered as being possibilities to be played
                addTonesAndCreateEntriesIfNecessary(ref currentlyExpectedTones, createdIpmTones, extendToneLengthBy);

                voiceEntryIterator.moveToNext(true);
            } while (voiceEntryIterator.EndReached == false);

            // copy all tones to previous timesteps
            for (var i = currentlyExpectedTones.Count - 1; i >= 0; i--)
            {
                // Entries are created with a tone list, so null only arises if a caller changed
                // IpmTones.
                if (currentlyExpectedTones[i].IpmTones == null)
                {
                    continue;
                }
                foreach (var currentlyExpectedTone in currentlyExpectedTones[i].IpmTones)
                {
                    var extendedStart = currentlyExpectedTone.GetExtendedStart(extendToneLengthBy);
                    for (var j = i - 1; j >= 0; j--)
                    {
                        if (extendedStart <= currentlyExpectedTones[j].EntryTimestamp)
                        {
                            currentlyExpectedTones[j].addQTone(currentlyExpectedTone);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }

            return currentlyExpectedTones;
        }
        private static void addTonesAndCreateEntriesIfNecessary(ref List<IpmTonesTimestepStorage> expectedTones, List<IpmTone> qualityTones, Fraction extendToneLengthBy)
        {
            foreach (var qtone in qualityTones) // for all created ipm tones
            {
                var extendedEnd = qtone.GetExtendedEnd(extendToneLengthBy);
                // Entries are keyed by the tone's extended end, so tones ending together share one
                // entry.
                var dummyTone = new IpmTonesTimestepStorage(extendedEnd, null, extendToneLengthBy); // -> dummy for comparison
                var index = expectedTones.BinarySearch(dummyTone, new IpmTonesTimestepStorageComparer()); // search for tones with identical timestamps
                if (index < 0) // if not found, an extra entry for this tone has to be added to the sorted list
                {
                    // BinarySearch returns the complement of the insertion point when not found,
                    // which keeps the list sorted.
                    index = ~index;
                    dummyTone.IpmTones = new List<IpmTone> { qtone }; // this list will be added to a new timestep
                    if (index == expectedTones.Count) // if the insertion point equals Count, the new element has to be added at the end
                    {
                        expectedTones.Add(dummyTone);
                    }
                    else
                    {
                        expectedTones.Insert(index, dummyTone);
                    }
                }
                else // now there is definitely an entry. Check whether this tone is already a soon-to-be-expected tone. if not, add it
                {
                    expectedTones[index].addQTone(qtone);
                }
            }
        }

        private static List<IpmTone> createIpmTonesForVoiceEntries(List<VoiceEntry> currentVoiceEntries, Fraction currentTimestamp)
        {
            // A null input gives null, unlike an empty input, which gives an empty list.
            if (currentVoiceEntries == null) return null;
            var returnList = new List<IpmTone>();
            foreach (VoiceEntry voiceEntry in currentVoiceEntries)
            {
                foreach (Note note in voiceEntry.Notes)
                {
                    // Unpitched notes and X-head notes are not monitored.
                    if (note.Pitch == null) continue;
                    if (note.HeadShape == Note.NoteHeadShape.X) continue;
                    // For tied notes only the first note of the tie yields a tone.
                    if (note.NoteTie != null && note != note.NoteTie.StartNote) continue;
                    returnList.Add(new IpmTone(new Algorithms.ScoreFollowing.ExpectedTones.BasicExpectedTone(note, currentTimestamp)));
                }
            }

            return returnList;
        }
    }
}
