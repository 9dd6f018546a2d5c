using System;
using SolnoLor.Common.Enums;

namespace SolnoLor.RenderingCommon
{

    /// <summary>
    /// provides functionality for measuring text width height by providing the width/height ratio, that can then be converted to StaffSpace height unit.
    ///  sp. The text height is referenced as Font Size in Platforms like Android.

    /// </summary>
    public interface ITextMeasurer
    {
        /// <summary>
        /// computes how "flawed" the given text is to a measurement with given font and style. As a result of this measurement
        /// the ratio of width to font height is returned.
        /// </summary>
        /// <param name ="text">The text that should be measured </param>
        /// <param name="font"> the font that should be taken as a reference for measurement</param>
        /// <param name="style"> the font style to be measured</param>
        float computeTextWidthToHeightRatio(String text, Fonts font, FontStyles style);


    }
}
