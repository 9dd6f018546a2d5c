/*
 * Flags that place a text against its anchor: bits 1, 2 and 4 give the horizontal side, bits 8 to
 * 64 the vertical, and each named combination below ORs such bits.
 */
using System;

namespace SolnoLor.Common.Enums
{
    /// <summary>
    /// Where a text lies relative to its anchor point: one horizontal and one vertical part, which
    /// callers may combine with |.
    /// </summary>
    [Flags]
    public enum TextAlignment
    {
        Left = 1,
        HorizontalCenter = 2,
        Right = 4,
        Top = 8,
        VerticalCenter = 16,
        Bottom = 32,
        /// <summary>
        /// Above is a bit of its own, so it can be set together with another vertical part, as in
        /// LEFT_ABOVE_VERITCALCENTERED.
        /// </summary>
        Above = 64,

        CENTER = HorizontalCenter | VerticalCenter,
        LEFT_VERTICAL_CENTERED = Left | VerticalCenter,
        LEFT_BOTTOM = Left | Bottom,
        CENTER_BOTTOM = HorizontalCenter | Bottom,
        RIGHT_VERTICAL_CENTERED = Right | VerticalCenter,
        RIGHT_TOP = Right | Top,
        CENTER_ABOVE = HorizontalCenter | Above,
        LEFT_ABOVE_VERITCALCENTERED = Left | Above | VerticalCenter,
        LEFT_ABOVE = Left | Above,
        LEFT = Left | VerticalCenter,
        /// <summary>
        /// Many names share one value; for example LEFT, MiddleLeft and LEFT_VERTICAL_CENTERED are
        /// all 1 | 16 = 17, so they compare equal.
        /// </summary>
        UpLeft = Left | Top, UpCenter = HorizontalCenter | Top, UpRight = Right | Top,
        MiddleLeft = Left | VerticalCenter, MiddleCenter = CENTER, MiddleRight = Right | VerticalCenter,
        DownLeft = Left | Bottom, DownCenter = HorizontalCenter | Bottom, DownRight = Right | Bottom,
        LeftTop = UpLeft, CenterTop = UpCenter, LeftCenter = MiddleLeft, CenterCenter = MiddleCenter, RightCenter = MiddleRight,
        LeftBottom = DownLeft, CenterBottom = DownCenter, RightBottom = DownRight,
    }
}
