using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScore.Graphical.GraphicalInstructions
{
    /// <summary>
    /// Base of the clef, key and time signature drawn in a staff entry.
    /// </summary>
    public abstract class AbstractGraphicalInstruction : GraphicalObject
    {
        protected AbstractGraphicalInstruction(GraphicalStaffEntry parent)
        {
            Parent = parent;
        }

        public GraphicalStaffEntry Parent { get; }
    }
}
