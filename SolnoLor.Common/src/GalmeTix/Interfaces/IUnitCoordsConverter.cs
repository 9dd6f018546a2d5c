/*
 * Converts a relative display position into a PointF_2D measured in units.
 */
using SolnoLor.Common.DataObjects;

namespace GalmeTix.Interfaces
{
    public interface IUnitCoordsConverter
    {
        PointF_2D getPositionInUnits(float relativePositionX, float relativePositionY);
    }
}
