using SolnoLor.Common.DataObjects;

namespace SolnoLor.RenderingCommon
{
    /// <summary>
    /// Maps a rectangle of the sheet in units onto a region of the display in pixels. The region lies
    /// at RelativeDisplayPosition and has RelativeDisplaySize, both as fractions of the whole display
    /// (the whole display by default); UpperLeftPositionInUnits is shown at the region's upper left
    /// corner, and WidthInUnits/HeightInUnits fill the region's width and height.
    /// </summary>
    public class ScreenViewingRegion
    {
        public ScreenViewingRegion()
        {
            RelativeDisplaySize = new SizeF_2D(1, 1);
        }

        /// <summary>
        /// The height in units follows from the width and the region's aspect ratio.
        /// </summary>
        public ScreenViewingRegion(SizeF_2D displaySizeInPixel, float widthInUnits) : this()
        {
            DisplaySizeInPixel = displaySizeInPixel;
            WidthInUnits = widthInUnits;
        }

        /// <summary>
        /// A new display size keeps the width in units and sets the height that fills it.
        /// </summary>
        public SizeF_2D DisplaySizeInPixel
        {
            get { return displaySizeInPixel; }
            set
            {
                displaySizeInPixel = value;
                WidthInUnits = widthInUnits;
            }
        }
        private SizeF_2D displaySizeInPixel;
        public PointF_2D RelativeDisplayPosition { get; set; }
        public SizeF_2D RelativeDisplaySize { get; set; }
        public PointF_2D UpperLeftPositionInUnits { get; set; }
        /// <summary>
        /// Units are square: a new width also sets the height that fills the region's pixels.
        /// </summary>
        public float WidthInUnits
        {
            get { return widthInUnits; }
            set
            {
                widthInUnits = value;
                SizeF_2D region = RegionSizeInPixel;
                if (region.Width > 0) HeightInUnits = value * region.Height / region.Width;
            }
        }
        private float widthInUnits;
        public float HeightInUnits { get; set; }

        public SizeF_2D RegionSizeInPixel
        {
            get { return new SizeF_2D(DisplaySizeInPixel.Width * RelativeDisplaySize.Width, DisplaySizeInPixel.Height * RelativeDisplaySize.Height); }
        }

        public SizeF_2D ViewRegionInUnits
        {
            get { return new SizeF_2D(WidthInUnits, HeightInUnits); }
        }

        /// <summary>
        /// Whether a position relative to the whole display (0..1) lies inside this region.
        /// </summary>
        public bool isInsideDisplayArea(float relativePositionX, float relativePositionY)
        {
            return relativePositionX >= RelativeDisplayPosition.X && relativePositionX <= RelativeDisplayPosition.X + RelativeDisplaySize.Width
                && relativePositionY >= RelativeDisplayPosition.Y && relativePositionY <= RelativeDisplayPosition.Y + RelativeDisplaySize.Height;
        }

        /// <summary>
        /// Whether the box overlaps the viewed rectangle; spans tells whether it also reaches past one of
        /// the rectangle's borders.
        /// </summary>
        public bool isVisible(BoundingBox boundingBox, out bool spans)
        {
            float left = boundingBox.AbsolutePosition.X + boundingBox.BorderLeft;
            float right = boundingBox.AbsolutePosition.X + boundingBox.BorderRight;
            float top = boundingBox.AbsolutePosition.Y + boundingBox.BorderTop;
            float bottom = boundingBox.AbsolutePosition.Y + boundingBox.BorderBottom;
            float viewRight = UpperLeftPositionInUnits.X + WidthInUnits;
            float viewBottom = UpperLeftPositionInUnits.Y + HeightInUnits;
            spans = left < UpperLeftPositionInUnits.X || right > viewRight || top < UpperLeftPositionInUnits.Y || bottom > viewBottom;
            return right >= UpperLeftPositionInUnits.X && left <= viewRight && bottom >= UpperLeftPositionInUnits.Y && top <= viewBottom;
        }

        /// <summary>
        /// A position relative to the whole display (0..1) to sheet units.
        /// </summary>
        public PointF_2D transformToUnitCoordinates(PointF_2D relativeDisplayPosition)
        {
            return new PointF_2D(
                UpperLeftPositionInUnits.X + WidthInUnits * (relativeDisplayPosition.X - RelativeDisplayPosition.X) / RelativeDisplaySize.Width,
                UpperLeftPositionInUnits.Y + HeightInUnits * (relativeDisplayPosition.Y - RelativeDisplayPosition.Y) / RelativeDisplaySize.Height);
        }

        /// <summary>
        /// A position in sheet units to pixels on the display.
        /// </summary>
        public PointF_2D transformToScreenCoordinates(PointF_2D positionInUnits)
        {
            return new PointF_2D(transformPositionXToScreenCoordinates(positionInUnits.X),
                transformLengthYToScreenCoordinates(positionInUnits.Y - UpperLeftPositionInUnits.Y) + RelativeDisplayPosition.Y * DisplaySizeInPixel.Height);
        }

        /// <summary>
        /// A rectangle in sheet units to pixels on the display.
        /// </summary>
        public RectangleF_2D transformToScreenCoordinates(RectangleF_2D rectangleInUnits)
        {
            PointF_2D upperLeft = transformToScreenCoordinates(new PointF_2D(rectangleInUnits.X, rectangleInUnits.Y));
            return new RectangleF_2D(upperLeft.X, upperLeft.Y, transformLengthXToScreenCoordinates(rectangleInUnits.Width), transformLengthYToScreenCoordinates(rectangleInUnits.Height));
        }

        public float transformLengthXToScreenCoordinates(float lengthInUnits)
        {
            return lengthInUnits * RegionSizeInPixel.Width / WidthInUnits;
        }

        public float transformPositionXToScreenCoordinates(float xInUnits)
        {
            return (xInUnits - UpperLeftPositionInUnits.X) * RegionSizeInPixel.Width / WidthInUnits + RelativeDisplayPosition.X * DisplaySizeInPixel.Width;
        }

        public float transformLengthXToUnitCoordinates(float lengthInPixel)
        {
            return lengthInPixel * WidthInUnits / RegionSizeInPixel.Width;
        }

        public float transformLengthYToUnitCoordinates(float lengthInPixel)
        {
            return lengthInPixel * HeightInUnits / RegionSizeInPixel.Height;
        }

        public float transformLengthYToScreenCoordinates(float lengthInUnits)
        {
            return lengthInUnits * RegionSizeInPixel.Height / HeightInUnits;
        }
    }
}
