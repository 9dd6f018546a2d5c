/*
 * Supported sheet file formats plus a custom-title entry, numbered from 0, with descriptive
 * aliases.
 */
namespace SolnoLor.Common.Enums
{
    public enum MusicSheetType
    {
        //Supported files
        mxl = 0,
        xml,
        mid,
        pdf,
        customTitle,
        MusicXmlPacked = mxl, MusicXml = xml, Midi = mid, Pdf = pdf, CustomTitle = customTitle
    }
}
