/*
 * Receives the details whenever the score position changes.
 */
using SolnoLor.Common.DataObjects;

namespace SolnoLor.Common.Interfaces
{
    public interface ICursorPosChangedListener
    {
        void scorePositionChanged(CursorPosChangedData scorePositionChangedData);
    }
}
