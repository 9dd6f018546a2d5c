/*
 * A graphical object whose bounding box is placed relative to the staff entry of the given head's
 * parent; constructing it registers it as that head's TieGhostObjectChild.
 */
using SolnoLor.RenderingCommon;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.Graphical.NoteElements;

namespace SolnoLor.MusicalScore.Graphical.NoteBindingElements
{
    public class TieGhostObject : RenderingCommon.Graphical.GraphicalObject
    {


        public TieGhostObject(Head parent)
        {
            this.boundingBox = new BoundingBox(this, parent.Parent.ParentStaffEntry.PositionAndShape, false);         
            parent.TieGhostObjectChild = this;
        }
    }
}
