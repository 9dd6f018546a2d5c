/*
 * Builds the drawable form of an ornament, with optional accidentals stacked directly above and
 * below it. The constructor stores the source container, creates this object's bounding box under
 * the parent and then places the children in it. The ornament sits at the origin, each accidental
 * touches it edge to edge, and the box is then recomputed to enclose them all.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.GraphicalStaffEntryElements;
using SolnoLor.MusicalScore.Graphical.NoteElements;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScore.Graphical.HelperObjects
{
    public class GraphicalOrnamentContainer : GraphicalObject
    {
        public GraphicalOrnamentContainer(OrnamentContainer ornamentContainer, RenderingCommon.BoundingBox parent, float scalingFactor)
        {
            GetOrnamentContainer = ornamentContainer;
            // The box must exist before the children are created, because each child is attached
            // to it as its parent.
            boundingBox = new RenderingCommon.BoundingBox(this, parent, false);

            createObjectsAndSetRelativePositions(scalingFactor);
        }

        public OrnamentContainer GetOrnamentContainer { get; }

        public GraphicalOrnament GraphicalOrnament { get; private set; }

        public Accidental AccidentalAbove { get; private set; }

        public Accidental AccidentalBelow { get; private set; }

        void createObjectsAndSetRelativePositions(float scalingFactor)
        {
            GraphicalOrnament = new GraphicalOrnament(GetOrnamentContainer.GetOrnament, boundingBox);
            GraphicalOrnament.PositionAndShape.RelativePosition = new PointF_2D(0, 0);

            // An accidental is created only when the container's value differs from its default;
            // otherwise the property stays null.
            if (GetOrnamentContainer.AccidentalAbove != default)
            {
                AccidentalAbove = new Accidental(GetOrnamentContainer.AccidentalAbove, boundingBox, scalingFactor);
                // For example, ornament top margin -1.5 and accidental bottom margin 0.5 give y =
                // -2, so the accidental's bottom edge lands at -1.5.
                AccidentalAbove.PositionAndShape.RelativePosition = new PointF_2D(0, GraphicalOrnament.PositionAndShape.BorderMarginTop - AccidentalAbove.PositionAndShape.BorderMarginBottom);
            }

            if (GetOrnamentContainer.AccidentalBelow != default)
            {
                AccidentalBelow = new Accidental(GetOrnamentContainer.AccidentalBelow, boundingBox, scalingFactor);
                AccidentalBelow.PositionAndShape.RelativePosition = new PointF_2D(0, GraphicalOrnament.PositionAndShape.BorderMarginBottom - AccidentalBelow.PositionAndShape.BorderMarginTop);
            }

            // This runs after all children are positioned, so the box covers them.
            boundingBox.calculateBoundingBox();
        }
    }
}
