/*
 * Models a vertical line drawn across a music system, such as a barline or repeat sign, tied to
 * its top measure and optionally a bottom measure. The constructor records those references, takes
 * the top staff line from the top measure, and parents its bounding box to the system's box. The
 * static width helper sums the thin-line, bold-line, dot and spacing values from the engraving
 * rules for each line style.
 */
using SolnoLor.MusicalScore.Enums;
using SolnoLor.Common.Enums;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScore.Graphical.Primitives
{
    public class SystemLine : GraphicalObject
    {
        /// <summary>
        /// topMeasure must be non-null because its ParentStaffLine is read here; bottomMeasure may
        /// stay null.
        /// </summary>
        public SystemLine(SystemLinesEnum lineType, SystemLinePosition linePosition, MusicSystem musicSystem, GraphicalMeasure topMeasure, GraphicalMeasure bottomMeasure = null)
        {
            this.lineType = lineType;
            this.linePosition = linePosition;
            this.parentMusicSystem = musicSystem;
            this.topMeasure = topMeasure;
            this.bottomMeasure = bottomMeasure;
            this.parentTopStaffLine = topMeasure.ParentStaffLine;
            boundingBox = new RenderingCommon.BoundingBox(this, musicSystem.PositionAndShape);
        }

        public SystemLinesEnum lineType {get;}
        public SystemLinePosition linePosition {get;}
        public MusicSystem parentMusicSystem {get;}
        public StaffLine parentTopStaffLine { get; }
        public GraphicalMeasure topMeasure { get; }
        public GraphicalMeasure bottomMeasure { get; }

        /// <summary>
        /// Each style's width is the sum of its line, dot and gap widths. For example, with thin
        /// 0.1, bold 0.5 and spacing 0.3, ThinBold is 0.1 + 0.5 + 0.3 = 0.9. A style with no case
        /// here returns 0.
        /// </summary>
        public static float getObjectWidthForLineType(EngravingRules rules, SystemLinesEnum systemLineType)
        {
            var output = default(float);
            switch (systemLineType)
            {
                case SystemLinesEnum.SingleThin:
                    output = rules.SystemThinLineWidth;
                    break;
                case SystemLinesEnum.DoubleThin:
                    output = rules.SystemThinLineWidth * 2 + rules.DistanceBetweenVerticalSystemLines;
                    break;
                case SystemLinesEnum.ThinBold:
                    output = rules.SystemThinLineWidth + rules.SystemBoldLineWidth + rules.DistanceBetweenVerticalSystemLines;
                    break;
                // BoldThinDots and DotsThinBold use the same parts in mirrored order, so their
                // widths are equal.
                case SystemLinesEnum.BoldThinDots:
                    output = rules.SystemThinLineWidth + rules.SystemBoldLineWidth + rules.DistanceBetweenVerticalSystemLines + rules.SystemDotWidth + rules.DistanceBetweenDotAndLine;
                    break;
                case SystemLinesEnum.DotsThinBold:
                    output = rules.SystemThinLineWidth + rules.SystemBoldLineWidth + rules.DistanceBetweenVerticalSystemLines + rules.SystemDotWidth + rules.DistanceBetweenDotAndLine;
                    break;
                // Two bold lines with a dot outside each, so dot width and dot gap count twice,
                // but there is only one gap between the lines.
                case SystemLinesEnum.DotsBoldBoldDots:
                    output = 2 * rules.SystemBoldLineWidth + 2 * rules.SystemDotWidth + 2 * rules.DistanceBetweenDotAndLine + rules.DistanceBetweenVerticalSystemLines;
                    break;
            }
            return output;
        }
    }
}
