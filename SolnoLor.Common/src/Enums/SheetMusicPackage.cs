/*
 * Identifies a sheet music package, with None for no package.
 */
namespace SolnoLor.Common.Enums
{
    public enum SheetMusicPackage
    {
        None,
        XmasPackage,
        LearnPianoPackage1,
        Web_MXL
    }
}
