/*
 * A contract for items that score themselves against an arbitrary object; MatrixComparison fills
 * its matrix from these float results.
 */
namespace SolnoLor.Common.Algorithms.Comparison
{
    public interface IMatrixComparable
    {
        float compare(object o);
    }
}
