using System;

namespace SolnoLor.Common.DataObjects
{
    /// <summary>
    /// Represents data which is arranged in evenly spaced intervals over an
    /// interval of unit values. For example this can be used to store a 
    /// volume enevelope of an audio sample with 100 measurements over a 
    /// duration of 5s -> any value in the range 0-5s can then be interpolated
    /// </summary>
    public class EvenlySpacedDataObject : IDataObject
    {
        private float[] data;
        private float minUnitValue;
        private float maxUnitValue;
        private float scale;

        public EvenlySpacedDataObject(float[] data, float minUnitValue, float maxUnitValue)
        {
            this.data = data;
            this.minUnitValue = minUnitValue;
            this.maxUnitValue = maxUnitValue;
            float diff = maxUnitValue - minUnitValue;
            // A single value gives a division by zero, and the scale becomes infinite or NaN.
            // Example: 101 samples over 0 to 5 gives a scale of 0.05.
            scale = diff / (data.Length - 1);
    }

        public EvenlySpacedDataObject(EvenlySpacedDataObject dataObject)
        {
            // Copies the array so the two objects never share sample storage.
            data = (float[])dataObject.data.Clone();
            minUnitValue = dataObject.minUnitValue;
            maxUnitValue = dataObject.maxUnitValue;
            scale = dataObject.scale;
        }

        public float Scale
        {
            get
            {
                return scale;
            }
        }
        /// <summary>
        /// Converts an index to a unit value respection the current scaling of the data object.
        /// It is assumed that the bounds have been checked beforehand
        /// </summary>
        public float transformIndexToUnitValue(int index)
        {
            return (index * scale) + minUnitValue;
        }

        public int transformUnitValueToNearestIndex(float value)
        {
            // The result is not clamped, so values outside the range give indices outside the
            // array.
            return (int) Math.Round((value - minUnitValue) / scale);
        }

        public float getMinUnitValue()
        {
            return minUnitValue;
        }

        public float getMaxUnitValue()
        {
            return maxUnitValue;
        }

        public float[] getData()
        {
            // Returns the stored array itself, so changes to it change this object.
            return data;
        }

        /// <summary>
        /// Allows to replace the old data array with a new one. The properties minUnitValue and maxUnitValue
        /// are unchanged an the right scale for the new data set is calucated.
        /// </summary>
        public void setData(float[] data)
        {
            this.data = data;
            float diff = maxUnitValue - minUnitValue;
            // The scale is recomputed so that the first and last values still map to the same
            // range.
            scale = diff / (data.Length - 1);
        }
    }
}
