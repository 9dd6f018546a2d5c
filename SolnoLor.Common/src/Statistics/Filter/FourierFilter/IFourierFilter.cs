/*
 * Internal filter that takes FFT data as an EvenlySpacedDataObject and returns the filtered data.
 */
using SolnoLor.Common.DataObjects;

namespace SolnoLor.Common.Statistics.Filter.FourierFilter
{
    interface IFourierFilter
    {
        EvenlySpacedDataObject FilterData(EvenlySpacedDataObject fftData);
    }
}
