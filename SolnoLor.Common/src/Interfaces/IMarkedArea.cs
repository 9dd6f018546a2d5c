/*
 * A labelled area of the sheet between two musical positions, with a render style number.
 */
#region Using Directives

using SolnoLor.Common.DataObjects;

#endregion Using Directives

namespace SolnoLor.Common.Interfaces
{
    public interface IMarkedArea
    {
        Fraction Start { get; }
        Fraction End { get; }

        string Label { get; }
        int RenderStyle { get; }
    }
}
