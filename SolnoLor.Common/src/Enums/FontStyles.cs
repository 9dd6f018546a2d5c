/*
 * Text font styles; PLAIN is an alias of Regular, value 0.
 */
namespace SolnoLor.Common.Enums
{
    public enum FontStyles
    {
        Regular,
        Bold,
        Italic,
        BoldItalic,
        Underlined,

        PLAIN = Regular
    }
}
