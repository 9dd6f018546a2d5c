/*
 * Callback type delivering a computed float array tagged with an integer id.
 */
using SolnoLor.Common.DataObjects;

namespace SolnoLor.AudioAnalysis.Algorithms.Pipeline
{
    public delegate void DataArrayCalculatedDelegate(float[] data, int dataId);
}
