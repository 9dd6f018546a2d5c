/*
 * Pairs a Tuplet with nested graphical note lists shaped like the tuplet's Notes lists, filled
 * with nulls at construction and later replaced by drawn notes, along with the label and bracket
 * lines drawn for it. isFilled checks that every slot is set, and findTupletNumber derives the
 * number to show from the tuplet's fractions.
 */
using System.Collections.Generic;
using SolnoLor.RenderingCommon.Graphical;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.VoiceData;
using GraphicalLine = SolnoLor.RenderingCommon.Graphical.Primitives.GraphicalLine;

namespace SolnoLor.MusicalScore.Graphical.NoteBindingElements
{
    public class GraphicalTuplet
    {


        public GraphicalTuplet(Tuplet tuplet)
        {
            GetTuplet = tuplet;
            initialize();
        }


        /// <summary>
        /// The underlying tuplet
        /// </summary>
        public Tuplet GetTuplet { get; }

        /// <summary>
        /// Contains all notes which belong to this tuplet.
        /// </summary>
        public List<List<PsGraphicalNote>> GraphicalNotes { get; set; } = new List<List<PsGraphicalNote>>();

        public GraphicalSheetLabel TupletLabel { get; set; }

        public GraphicalLine LeftHorizontalLine { get; set; }

        public GraphicalLine LeftVerticalLine { get; set; }

        public GraphicalLine RightHorizontalLine { get; set; }

        public GraphicalLine RightVerticalLine { get; set; }


        public bool isFilled()
        {
            for (int i = 0; i < GraphicalNotes.Count; i++)
            {
                for (int j = 0; j < GraphicalNotes[i].Count; j++)
                {
                    if (GraphicalNotes[i][j] is null)
                        return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Counts each fraction as one unit plus extra units for how many times it holds the
        /// smallest; e.g. 1/8, 1/8, 1/4 gives 3 + (2 - 1) = 4. The ratio is truncated, so 3/16
        /// against 1/8 adds nothing. Fractions[0] must exist.
        /// </summary>
        public int findTupletNumber()
        {
            var min = GetTuplet.Fractions[0];
            for (int i = 1; i < GetTuplet.Fractions.Count; i++)
            {
                if (min > GetTuplet.Fractions[i])
                    min = GetTuplet.Fractions[i];
            }
            int tupletNumber = GetTuplet.Fractions.Count;
            for (int i = 0; i < GetTuplet.Fractions.Count; i++)
            {
                if (GetTuplet.Fractions[i] > min)
                {
                    float div = GetTuplet.Fractions[i].RealValue / min.RealValue;
                    tupletNumber += ((int)div - 1);
                }
            }
            return tupletNumber;
        }

        /// <summary>
        /// One inner list per Notes group, each holding one null per note of that group.
        /// </summary>
        private void initialize()
        {
            for (int i = 0; i < GetTuplet.Notes.Count; i++)
            {
                var graphicalNoteList = new List<PsGraphicalNote>();
                for (int j = 0; j < GetTuplet.Notes[i].Count; j++)
                {
                    graphicalNoteList.Add(null);
                }
                GraphicalNotes.Add(graphicalNoteList);
            }
        }
    }
}
