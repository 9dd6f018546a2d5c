/*
 * Links a Tie to its start and end graphical notes, either of which may be null until set, and
 * stores the four cubic Bezier points inherited from GraphicalCurve through setBezierPoints so the
 * curve can then be sampled.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScore.Graphical.NoteBindingElements
{
    public class GraphicalTie : GraphicalCurve
    {


        public GraphicalTie(Tie tie, GraphicalNote start = null, GraphicalNote end = null)
        {
            GetTie = tie;
            StartNote = start;
            EndNote = end;
        }


        public Tie GetTie { get; }

        public GraphicalNote StartNote { get; set; }

        public GraphicalNote EndNote { get; set; }

        public void setBezierPoints(PointF_2D startPt, PointF_2D startControlPt, PointF_2D endControlPt, PointF_2D endPt)
        {
            this.BezierStartPt = startPt;
            this.BezierStartControlPt = startControlPt;
            this.BezierEndPt = endPt;
            this.BezierEndControlPt = endControlPt;
        }
    }
}
