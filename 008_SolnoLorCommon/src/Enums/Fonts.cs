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

        DEFAULT = TimesNewRoman
    }
}
