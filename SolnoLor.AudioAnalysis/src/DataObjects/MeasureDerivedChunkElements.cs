/*
 * Holds a list of Fourier chunk arrays together with a weight and a time in seconds, all fixed at
 * construction, and only Fit can be set later. The list is stored by reference, so changes made
 * through FourierChunkSet or by the caller are shared.
 */
using System.Collections.Generic;

namespace SolnoLor.AudioAnalysis.DataObjects
{
    public class MeasureDerivedChunkElements
    {
        private List<float[]> _chunkSet;
        private float _weight;
        private float _second;

        public MeasureDerivedChunkElements(List<float[]> fourierChunkSet, float weight, float second)
        {
            this._chunkSet = fourierChunkSet;
            this._weight = weight;
            this._second = second;
        }

        public List<float[]> FourierChunkSet
        {
            get
            {
                return _chunkSet;
            }
        }

        public float Weight
        {
            get
            {
                return _weight;
            }
        }

        public float Second
        {
            get
            {
                return _second;
            }
        }

        public float Fit
        {
            get;set;
        }
    }
}
