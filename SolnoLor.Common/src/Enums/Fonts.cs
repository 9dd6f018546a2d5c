/*
 * Three distinct font keys; every other member is an alias that shares the value of TimesNewRoman
 * or SolnoLor.
 */
namespace SolnoLor.Common.Enums
{
    /// <summary>
    /// Keys used with IFontList.getFont.
    /// </summary>
    public enum Fonts
    {
        SolnoLor,
        TimesNewRoman,
        Kokila,

        /// <summary>
        /// Aliases equal their targets, so comparisons cannot tell them apart.
        /// </summary>
        DEFAULT = TimesNewRoman,
        Times = TimesNewRoman, TimesBold = TimesNewRoman, TEXT = TimesNewRoman, StyleText = TimesNewRoman,
        SansSerif = TimesNewRoman, OpenSans = TimesNewRoman, FontVerdana = TimesNewRoman, StyleLyricSymbols = SolnoLor,
        TIMES_12 = TimesNewRoman, Fonts_Petaluma = TimesNewRoman
    }
}
