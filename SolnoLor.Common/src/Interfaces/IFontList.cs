/*
 * Maps a font identifier to a platform font object, returned untyped.
 */
#region using directives

using SolnoLor.Common.Enums;

#endregion

namespace SolnoLor.Common.Interfaces
{
    public interface IFontList
    {
        object getFont(Fonts font);
    }
}
