/*
 * A text comment on a sheet, placed at a musical position on a staff line, with its label and text
 * style.
 */
#region Using Directives

using SolnoLor.Common.DataObjects;

#endregion Using Directives

namespace SolnoLor.Common.Interfaces
{
    public interface IComment
    {
        Fraction Position { get; }

        int StaffLineIndex { get; }

        string Label { get; }

        TextStyle TextStyle { get; }
    }
}
