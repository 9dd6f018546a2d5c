using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolnoLor.Common.Interfaces;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Instructions;

namespace SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules
{
    /// <summary>
    /// Collects the repetition instructions of all parts while the measures are read: repeat bar
    /// lines and endings from barline elements, segno, coda and the jump words (D.C., D.S., Fine,
    /// To Coda) from direction types. Each instruction gets the index of the measure being read.
    /// </summary>
    public class RepetitionInstructionReader
    {
        private int currentMeasureIndex;

        public MusicSheet MusicSheet { get; set; }

        /// <summary>
        /// The MusicXML measures of each part, by part index.
        /// </summary>
        public Dictionary<int, IXmlElement[]> XmlMeasureList { get; } = new Dictionary<int, IXmlElement[]>();

        public List<RepetitionInstruction> RepetitionInstructions { get; } = new List<RepetitionInstruction>();

        public void prepareReadingMeasure(SourceMeasure measure, int currentMeasureIndex)
        {
            this.currentMeasureIndex = currentMeasureIndex;
        }

        /// <summary>
        /// Reads repeat signs and endings of a barline; a final bar line (light-heavy) without a
        /// repeat sign marks the end of the piece.
        /// </summary>
        public void handleLineRepetitionInstructions(IXmlElement barlineNode, out bool pieceEndingDetected)
        {
            pieceEndingDetected = false;
            IXmlElement ending = barlineNode.element("ending");
            if (ending != null && ending.attribute("type") != null && ending.attribute("number") != null)
            {
                List<int> endingNumbers = Regex.Matches(ending.attribute("number").Value, @"\d+").Select(m => int.Parse(m.Value)).ToList();
                AlignmentType alignment = ending.attribute("type").Value == "start" ? AlignmentType.Begin : AlignmentType.End;
                RepetitionInstructions.Add(new RepetitionInstruction(currentMeasureIndex, RepetitionInstructionEnum.Ending, alignment, null, endingNumbers));
            }
            IXmlElement repeat = barlineNode.element("repeat");
            if (repeat != null && repeat.attribute("direction") != null)
            {
                RepetitionInstructionEnum type = repeat.attribute("direction").Value == "forward" ? RepetitionInstructionEnum.StartLine : RepetitionInstructionEnum.BackJumpLine;
                RepetitionInstructions.Add(new RepetitionInstruction(currentMeasureIndex, type));
            }
            else if (barlineNode.element("bar-style") != null && barlineNode.element("bar-style").Value == "light-heavy")
            {
                pieceEndingDetected = true;
            }
        }

        /// <summary>
        /// Reads segno and coda signs and the jump words of a direction type. A coda sign (or the
        /// word) in the second half of the measure is a "to coda". Returns true when the direction
        /// was a repetition instruction.
        /// </summary>
        public bool handleRepetitionInstructionsFromWordsOrSymbols(IXmlElement directionTypeNode, float relativeMeasurePosition)
        {
            RepetitionInstructionEnum? type = null;
            RepetitionInstructionEnum coda = relativeMeasurePosition < 0.5f ? RepetitionInstructionEnum.Coda : RepetitionInstructionEnum.ToCoda;
            if (directionTypeNode.element("segno") != null)
            {
                type = RepetitionInstructionEnum.Segno;
            }
            else if (directionTypeNode.element("coda") != null)
            {
                type = coda;
            }
            else if (directionTypeNode.element("words") != null)
            {
                switch (Regex.Replace(directionTypeNode.element("words").Value.ToLower(), @"[\s\.]", ""))
                {
                    case "dc": case "dacapo": type = RepetitionInstructionEnum.DaCapo; break;
                    case "dcalfine": case "dacapoalfine": type = RepetitionInstructionEnum.DaCapoAlFine; break;
                    case "dcalcoda": case "dacapoalcoda": type = RepetitionInstructionEnum.DaCapoAlCoda; break;
                    case "ds": case "dalsegno": type = RepetitionInstructionEnum.DalSegno; break;
                    case "dsalfine": case "dalsegnoalfine": type = RepetitionInstructionEnum.DalSegnoAlFine; break;
                    case "dsalcoda": case "dalsegnoalcoda": type = RepetitionInstructionEnum.DalSegnoAlCoda; break;
                    case "fine": type = RepetitionInstructionEnum.Fine; break;
                    case "tocoda": type = RepetitionInstructionEnum.ToCoda; break;
                    case "coda": type = coda; break;
                }
            }
            if (type == null)
            {
                return false;
            }
            RepetitionInstructions.Add(new RepetitionInstruction(currentMeasureIndex, type.Value));
            return true;
        }

        /// <summary>
        /// Every part repeats the bar lines and words of the others: keeps one of identical
        /// instructions.
        /// </summary>
        public void removeRedundantInstructions()
        {
            for (int i = RepetitionInstructions.Count - 1; i > 0; i--)
            {
                for (int j = 0; j < i; j++)
                {
                    if (RepetitionInstructions[i].isIdenticalTo(RepetitionInstructions[j]))
                    {
                        RepetitionInstructions.RemoveAt(i);
                        break;
                    }
                }
            }
        }
    }
}
