/*
 * Turns a direction string and an octave count into an OctaveEnum value at construction, and holds
 * the staff number and the two MultiExpressions that bound the shift, which callers set
 * afterwards.
 */
using System;

namespace SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions
{
    public class OctaveShift
    {
        public OctaveShift(string type, short octave)
        {
            setOctaveShiftValue(type, octave);
        }
        public OctaveEnum Type { get; set; }
        public int StaffNumber { get; set; }
        public MultiExpression ParentStartMultiExpression { get; set; }
        public MultiExpression ParentEndMultiExpression { get; set; }

        /// <summary>
        /// Only octave 1 or 2 with a type of exactly "down" or "up" gives a shift, and the match is
        /// case-sensitive; any other pair, such as octave 3 or "Up", gives NONE.
        /// </summary>
        private void setOctaveShiftValue(string type, short octave)
        {
            if (octave == 1 && type == "down") Type = OctaveEnum.VA8;
            else if (octave == 1 && type == "up") Type = OctaveEnum.VB8;
            else if (octave == 2 && type == "down") Type = OctaveEnum.MA15;
            else if (octave == 2 && type == "up") Type = OctaveEnum.MB15;
            else Type = OctaveEnum.NONE;
        }
    }
}
