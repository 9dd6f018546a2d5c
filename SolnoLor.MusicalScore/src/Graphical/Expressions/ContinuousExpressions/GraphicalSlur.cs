using System;
using System.Collections.Generic;
using System.Linq;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.NoteBindingElements;
using SolnoLor.MusicalScore.Graphical.NoteElements;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;

namespace SolnoLor.MusicalScore.Graphical.Expressions.ContinuousExpressions
{
    /// <summary>
    /// A slur over the staff entries it spans on one staff line, as a Bezier curve in staff line
    /// coordinates. A slur that crosses a system break is split, one part per staff line.
    /// </summary>
    public class GraphicalSlur : GraphicalCurve
    {
        public GraphicalSlur(Slur slur)
        {
            Slur = slur;
        }

        public Slur Slur { get; }
        public List<PsStaffEntry> StaffEntries { get; } = new List<PsStaffEntry>();
        public PlacementEnum Placement { get; set; } = PlacementEnum.Above;

        public static GraphicalSlur CreateSplittedGraphicalSlur(GraphicalSlur graphicalSlur)
        {
            return new GraphicalSlur(graphicalSlur.Slur);
        }

        /// <summary>
        /// Ends at the slur's notes where they are on this line (else at the first or last entry),
        /// on the side away from the stem of the start note, and bulges just clear of every note in
        /// between.
        /// </summary>
        public void calculateCurve(EngravingRules rules)
        {
            if (StaffEntries.Count == 0)
                return;
            PsStaffEntry first = StaffEntries[0];
            PsStaffEntry last = StaffEntries[StaffEntries.Count - 1];
            GraphicalNote startNote = first.findGraphicalNoteFromNote(Slur.StartNote) ?? first.GraphicalVoiceEntries[0].Notes[0];
            GraphicalNote endNote = last.findGraphicalNoteFromNote(Slur.EndNote) ?? last.GraphicalVoiceEntries[0].Notes[0];
            Stem stem = ((PsGraphicalNote)startNote).NoteStem;
            Placement = stem != null && stem.Direction == StemEnum.StemUp ? PlacementEnum.Below : PlacementEnum.Above;
            float sign = Placement == PlacementEnum.Above ? -1 : 1;
            PointF_2D start = notePoint(first, startNote, sign, rules);
            PointF_2D end = notePoint(last, endNote, sign, rules);
            float extreme = sign < 0 ? Math.Min(start.Y, end.Y) : Math.Max(start.Y, end.Y);
            foreach (PsStaffEntry entry in StaffEntries)
                foreach (GraphicalVoiceEntry gve in entry.GraphicalVoiceEntries)
                    foreach (GraphicalNote note in gve.Notes)
                    {
                        float y = notePoint(entry, note, sign, rules).Y;
                        extreme = sign < 0 ? Math.Min(extreme, y) : Math.Max(extreme, y);
                    }
            float height = Math.Min(rules.TieHeightMaximum * 2, rules.TieHeightMinimum + (end.X - start.X) * 0.1f);
            float controlY = extreme + sign * height;
            BezierStartPt = start;
            BezierEndPt = end;
            BezierStartControlPt = new PointF_2D(start.X + (end.X - start.X) / 3, controlY);
            BezierEndControlPt = new PointF_2D(end.X - (end.X - start.X) / 3, controlY);
        }

        private static PointF_2D notePoint(PsStaffEntry entry, GraphicalNote note, float sign, EngravingRules rules)
        {
            float x = entry.ParentMeasure.PositionAndShape.RelativePosition.X + entry.PositionAndShape.RelativePosition.X;
            float y = note.PositionAndShape.RelativePosition.Y + sign * rules.SlurNoteHeadYOffset;
            return new PointF_2D(x, y);
        }
    }
}
