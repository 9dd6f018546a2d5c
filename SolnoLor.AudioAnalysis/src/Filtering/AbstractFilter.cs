/*
 * Filters write their result through outData and report whether they work in place.
 */
namespace SolnoLor.AudioAnalysis.Filtering
{
    public abstract class AbstractFilter
    {
        public abstract void filterData(float[] data, ref float[] outData);
        public abstract bool isInplace();
    }
}
