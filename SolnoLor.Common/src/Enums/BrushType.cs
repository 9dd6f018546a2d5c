/*
 * Fill styles for drawing: solid, or one of five gradient profiles, with fixed values 0 to 5.
 */
namespace SolnoLor.Common.Enums
{
    public enum BrushType
    {
        SOLID = 0,
        GRADIENT_WeakBothSided = 1,
        GRADIENT_StrongBothSided = 2,
        GRADIENT_WeakLeftStrongRight = 3,
        GRADIENT_StrongLeftWeakRight = 4,
        GRADIENT_LeftToRight = 5
    }
}
