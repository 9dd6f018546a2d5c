/*
 * Stem models a note stem as a bounding box whose width and side margins come from scaled
 * engraving rules and whose height is set by updateStem. Direction decides which way the box grows
 * from its start point. Set Direction before calling updateStem, because updateStem and EndPoint
 * both read it.
 */
using System;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScore.Graphical.NoteElements
{
    public class Stem : GraphicalObject
    {
        float Width;
        float Margin;
        public StemEnum Direction { get; set; }

        public PSColor? Color { get; set; } = null;

        /// <summary>
        /// Abs is used because up stems have a negative top border.
        /// </summary>
        public float Length { get => Math.Abs(boundingBox.Size.Height); }

        public PointF_2D StartPoint
        {
            get
            {
                PointF_2D endPoint = EndPoint;
                if (Direction == StemEnum.StemUp)
                {
                    endPoint.Y += Length;
                }
                else
                {
                    endPoint.Y -= Length;
                }

                // Returns the box's relative position, which updateStem sets to the stem's start
                // point.
                return boundingBox.RelativePosition;
            }
        }

        public PointF_2D EndPoint
        {
            get
            {
                // Shifts the start position by Length, upward (smaller Y) for up stems and
                // downward otherwise.
                PointF_2D endPoint = boundingBox.RelativePosition;
                if (Direction == StemEnum.StemUp)
                {
                    endPoint.Y -= Length;
                }
                else
                {
                    endPoint.Y += Length;
                }

                return endPoint;
            }
        }

        public Stem(float scalingFactor = 1f)
        {
            Width = EngravingRules.Rules.StemWidth * scalingFactor;
            Margin = EngravingRules.Rules.StemMargin * scalingFactor;

            // Horizontal extent is fixed here: the box spans 0 to Width, and its margins extend
            // Margin further on each side, giving -Margin to Width + Margin.
            boundingBox = new PsBoundingBox(true, this);
            boundingBox.BorderLeft = 0;
            boundingBox.BorderRight = Width;
            boundingBox.BorderMarginLeft = boundingBox.BorderLeft - Margin;
            boundingBox.BorderMarginRight = boundingBox.BorderRight + Margin;
        }

        public void updateStem(PointF_2D startPoint, PointF_2D endPoint)
        {
            boundingBox.RelativePosition = startPoint;
            if(Direction == StemEnum.StemUp)
            {
                // Example: start Y 3 and end Y 0.5 on an up stem give BorderTop -2.5 and
                // BorderMarginTop -2.5 - Margin, so the margin is added only at the free end and
                // never at the note.
                boundingBox.BorderTop = -Math.Abs(endPoint.Y - startPoint.Y);
                boundingBox.BorderBottom = 0f;
                boundingBox.BorderMarginTop = boundingBox.BorderTop - Margin;
                boundingBox.BorderMarginBottom = 0;
            } else
            {
                boundingBox.BorderTop = 0f;
                boundingBox.BorderBottom = Math.Abs(endPoint.Y - startPoint.Y);
                boundingBox.BorderMarginTop = 0f;
                boundingBox.BorderMarginBottom = boundingBox.BorderBottom + Margin;
            }
        }
    }
}
