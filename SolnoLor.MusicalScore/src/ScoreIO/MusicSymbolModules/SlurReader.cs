/*
 * Pairs MusicXML slur start and stop elements across notes. openSlurDict keeps one open slur per
 * slur number between calls, so addSlur must get each note's slur elements in reading order for a
 * stop to find its start.
 */
using System.Collections.Generic;
using SolnoLor.Common.Interfaces;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;

namespace SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules
{
    /// <summary>
    /// Reads MusicXML slur elements: a start opens a slur under its number, a stop closes the
    /// open slur of that number on the current note.
    /// </summary>
    public class SlurReader
    {
        /// <summary>
        /// Open slurs by MusicXML slur number; an entry lives from its start element until the stop
        /// with the same number removes it.
        /// </summary>
        private readonly Dictionary<int, Slur> openSlurDict = new Dictionary<int, Slur>();

        public SlurReader(MusicSheet musicSheet)
        {
        }

        public void addSlur(IXmlElement[] slurNodes, Note currentNote)
        {
            foreach (IXmlElement slurNode in slurNodes)
            {
                // Elements without a type are skipped, and so is any type other than start or
                // stop.
                if (slurNode.attribute("type") == null)
                {
                    continue;
                }
                // A missing number means slur 1. A number that does not parse leaves
                // int.TryParse's result at 0, so it is keyed as slur 0.
                int slurNumber = 1;
                if (slurNode.attribute("number") != null)
                {
                    int.TryParse(slurNode.attribute("number").Value, out slurNumber);
                }
                string type = slurNode.attribute("type").Value;
                if (type == "start")
                {
                    Slur slur = new Slur();
                    slur.StartNote = currentNote;
                    // A second start with the same number replaces the open slur. The earlier one
                    // stays in its start note's NoteSlurs but no stop can reach it any more.
                    openSlurDict[slurNumber] = slur;
                    currentNote.NoteSlurs.Add(slur);
                }
                else if (type == "stop" && openSlurDict.TryGetValue(slurNumber, out Slur slur))
                {
                    // A stop whose number has no open slur never gets here and is ignored.
                    slur.EndNote = currentNote;
                    openSlurDict.Remove(slurNumber);
                    // A slur that starts and stops on one note was already added in the start
                    // branch; whether it is added here is left to checkForDoubleSlur.
                    if (!currentNote.checkForDoubleSlur(slur))
                    {
                        currentNote.NoteSlurs.Add(slur);
                    }
                }
            }
        }
    }
}
