namespace SolnoLor.Common.Enums
{
    /// <summary>
    /// Selects where a library entry takes its title from.
    /// </summary>
    public enum TitleMode
    {
        MusicXmlTitle, // This mode uses titles from MusicXML file, fallback is file name
        Filename       // This mode uses the filename as title, just cut off ".xml" or ".mxl" extension
    }
}
