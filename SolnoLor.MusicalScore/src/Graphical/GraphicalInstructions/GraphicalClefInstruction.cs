using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData.Instructions;

namespace SolnoLor.MusicalScore.Graphical.GraphicalInstructions
{
    /// <summary>
    /// A clef glyph; in-staff clefs (changes inside or at the end of a measure) are drawn smaller.
    /// </summary>
    public class GraphicalClefInstruction : AbstractGraphicalInstruction
    {
        public GraphicalClefInstruction(ClefInstruction clefInstruction, GraphicalStaffEntry parent, bool inStaff, float inStaffScalingFactor)
            : base(parent)
        {
            ClefInstruction = clefInstruction;
            InStaff = inStaff;
            GetClefSymbol = clefInstruction.ClefType == ClefEnum.F ? MusicSymbol.F_CLEF
                : clefInstruction.ClefType == ClefEnum.C ? MusicSymbol.C_CLEF : MusicSymbol.G_CLEF;
            boundingBox = new PsBoundingBox(parent.PositionAndShape, GetClefSymbol, this, inStaff ? inStaffScalingFactor : 1f);
        }

        public ClefInstruction ClefInstruction { get; }
        public bool InStaff { get; }
        public MusicSymbol GetClefSymbol { get; }

        /// <summary>
        /// Y of the glyph's anchor: the G clef curls round the second line from the bottom, the
        /// F clef hangs from the top line, the C clef stands on the bottom line.
        /// </summary>
        private float clefY()
        {
            switch (GetClefSymbol)
            {
                case MusicSymbol.F_CLEF:
                    return 0;
                case MusicSymbol.C_CLEF:
                    return EngravingRules.BottomStaffLine;
                default:
                    return EngravingRules.BottomStaffLine - 1;
            }
        }

        public void setRelativePosition(float xPosition)
        {
            boundingBox.RelativePosition = new PointF_2D(xPosition, clefY());
        }

        /// <summary>
        /// Puts a clef that changes inside a measure just left of its staff entry's left margin.
        /// </summary>
        public void setInStaffClefRelativePosition(float staffEntryBorderMarginLeft, float scalingFactor)
        {
            boundingBox.RelativePosition = new PointF_2D(staffEntryBorderMarginLeft - boundingBox.BorderMarginRight, clefY());
        }
    }
}
