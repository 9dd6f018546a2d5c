using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScore.Graphical.Expressions.ContinuousExpressions
{
    /// <summary>
    /// An 8va/8vb/15ma/15mb mark on one staff line: the glyph at the start and a dashed line from
    /// dashesStart to dashesEnd (staff line coordinates). A shift over a system break has one part
    /// per staff line; only the last gets the closing hook.
    /// </summary>
    public class GraphicalOctaveShift : GraphicalObject
    {
        public GraphicalOctaveShift(OctaveShift octaveShift, StaffLine staffLine, float startX, float endX, bool endsOnDifferentStaffLine, bool isSecondPart)
        {
            GetOctaveShift = octaveShift;
            this.endsOnDifferentStaffLine = endsOnDifferentStaffLine;
            this.isSecondPart = isSecondPart;
            switch (octaveShift.Type)
            {
                case OctaveEnum.VB8:
                    octaveSymbol = MusicSymbol.Octave8ShiftDown;
                    break;
                case OctaveEnum.MA15:
                    octaveSymbol = MusicSymbol.Octave15ShiftUp;
                    break;
                case OctaveEnum.MB15:
                    octaveSymbol = MusicSymbol.Octave15ShiftDown;
                    break;
                default:
                    octaveSymbol = MusicSymbol.Octave8ShiftUp;
                    break;
            }
            boundingBox = new PsBoundingBox(staffLine.PositionAndShape, octaveSymbol, this);
            this.startX = startX;
            this.endX = endX;
        }

        private readonly float startX;
        private readonly float endX;

        public OctaveShift GetOctaveShift { get; }
        public MusicSymbol octaveSymbol { get; }
        public PointF_2D dashesStart { get; private set; }
        public PointF_2D dashesEnd { get; private set; }
        public bool endsOnDifferentStaffLine { get; }
        public bool isSecondPart { get; }

        public bool IsAbove => octaveSymbol == MusicSymbol.Octave8ShiftUp || octaveSymbol == MusicSymbol.Octave15ShiftUp;

        /// <summary>
        /// Puts the glyph at the start with its edge on y and the dashes from its right side to the
        /// end, level with its middle.
        /// </summary>
        public void setPosition(float y)
        {
            boundingBox.RelativePosition = new PointF_2D(startX - boundingBox.BorderMarginLeft, y);
            float middle = y + (boundingBox.BorderTop + boundingBox.BorderBottom) / 2;
            dashesStart = new PointF_2D(boundingBox.RelativePosition.X + boundingBox.BorderMarginRight, middle);
            dashesEnd = new PointF_2D(endX, middle);
        }
    }
}
