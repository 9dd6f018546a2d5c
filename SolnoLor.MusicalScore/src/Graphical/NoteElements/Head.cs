/*
 * Head wraps one notehead glyph of a note as a graphical object, with its bounding box placed
 * inside the note's box at the note's own origin. It can also hold one tie ghost object, which it
 * detaches from its layout parent when that object is replaced.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Enums;
using SolnoLor.MusicalScore.Graphical.NoteBindingElements;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScore.Graphical.NoteElements
{
    public class Head : GraphicalObject
    {
        TieGhostObject tieGhostObject;

        public MusicSymbol HeadSymbol { get; set; }
        public PsGraphicalNote Parent { get; }

        public TieGhostObject TieGhostObjectChild
        {
            get => tieGhostObject;
            set
            {
                // Clears the old tie ghost's layout parent before swapping, so the outgoing box is
                // not left hanging under the old parent.
                if (tieGhostObject != null)
                {
                    tieGhostObject.PositionAndShape.Parent = null;
                }

                tieGhostObject = value;
            }
        }

        public Head(PsGraphicalNote parent, MusicSymbol headSymbol, float scalingFactor = 1f)
        {
            this.Parent = parent;
            HeadSymbol = headSymbol;
            // The box becomes a child of the note's box, sized from the symbol and scaling factor.
            boundingBox = new PsBoundingBox(parent.PositionAndShape, headSymbol, this, scalingFactor);
            boundingBox.RelativePosition = new PointF_2D(0f, 0f);
        }
    }
}
