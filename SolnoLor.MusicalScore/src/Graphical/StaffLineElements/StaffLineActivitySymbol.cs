/*
 * Places a fixed-size symbol at the left edge of a staff line, in the margin before it.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScore.Graphical.StaffLineElements
{
    public class StaffLineActivitySymbol : GraphicalObject
    {
        
        public StaffLineActivitySymbol(StaffLine staffLine)
        {
            this.ParentStaffLine = staffLine;
            BoundingBox staffLineBoundingBox = staffLine.PositionAndShape;
            BoundingBox musicSystemBoundingBox = staffLine.ParentMusicSystem.PositionAndShape;
            // The box is parented to the music system rather than the staff line, so its y is
            // copied from the line's relative position at construction, and from x 0.5 it extends
            // 10.5 units to the left.
            boundingBox = new BoundingBox(this, musicSystemBoundingBox, false);
            this.boundingBox.BorderLeft = -10.5f;
            this.boundingBox.BorderRight = 0f;
            this.boundingBox.BorderTop = -1.0f;
            this.boundingBox.BorderBottom = 6.0f;
            this.boundingBox.RelativePosition = new PointF_2D(0.5f, staffLineBoundingBox.RelativePosition.Y);
        }

        public StaffLine ParentStaffLine { get; }
    }

}
