/*
 * A callback raised with the new cursor timestamp and the details of the change.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Interfaces;

namespace SolnoLor.Common.Delegates
{
    public delegate void CursorPositionChanged(Fraction timestamp, CursorPosChangedData data);
}
