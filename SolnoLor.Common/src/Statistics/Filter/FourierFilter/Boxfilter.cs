/*
 * Band-pass filter for spectrum data: it keeps the values whose unit position lies between the low
 * and high cut and sets all others to zero. ReInit lets one instance be retuned without creating a
 * new filter.
 */
using SolnoLor.Common.DataObjects;

namespace SolnoLor.Common.Statistics.Filter.FourierFilter
{
    public class Boxfilter : IFourierFilter
    {
        private float _lowFrequencyCut;
        private float _highFrequencyCut;

        public Boxfilter(float lowFrequencyCut, float highFrequencyCut)
        {
            ReInit(lowFrequencyCut, highFrequencyCut);
        }

        public void ReInit(float lowFrequencyCut, float highFrequencyCut)
        {
            _lowFrequencyCut = lowFrequencyCut;
            _highFrequencyCut = highFrequencyCut;
        }

        /// <summary>
        /// Both cuts are mapped to their nearest index, and the band includes both end indices.
        /// E.g. if the cuts map to 3 and 7, entries 3 through 7 keep their values and all others
        /// become 0. Both cut indices must lie within the array, and the result spans the same unit
        /// range as the input.
        /// </summary>
        public EvenlySpacedDataObject FilterData(EvenlySpacedDataObject fftData)
        {
            //Array holen!
            var fftDataArray = fftData.getData();
            //create new filter array!
            var filterArray = new float[fftDataArray.Length];
            //get cut indices
            var lowCutIndex = fftData.transformUnitValueToNearestIndex(_lowFrequencyCut);
            var highCutIndex = fftData.transformUnitValueToNearestIndex(_highFrequencyCut);
            //create boxfilter
            for (int i = 0; i < lowCutIndex; i++)
            {
                filterArray[i] = 0;
            }
            for (int i = lowCutIndex; i <= highCutIndex; i++)
            {
                filterArray[i] = 1;
            }
            for (int i = highCutIndex + 1; i < fftDataArray.Length; i++)
            {
                filterArray[i] = 0;
            }
            //multiply values with filter
            for (int i = 0; i < fftDataArray.Length; i++)
                fftDataArray[i] = fftDataArray[i] * filterArray[i];

            //return filter values
            return new EvenlySpacedDataObject(fftDataArray, fftData.getMinUnitValue(), fftData.getMaxUnitValue());
        }
    }
}
