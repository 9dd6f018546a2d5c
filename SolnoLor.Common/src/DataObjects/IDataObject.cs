namespace SolnoLor.Common.DataObjects
{
    /// <summary>
    /// Describes how an instrument's sound is excited and how it sustains afterwards.
    /// </summary>
    public enum ExcitationType
    {
        PickOrHammer, BlowOrBow
    }

    public enum SustainType
    {
        Constant, Dropping, MusicianDependent
    }

    /// <summary>
    /// Maps data indices to values in physical units and back. Index conversion rounds to the
    /// nearest index.
    /// </summary>
    public interface IDataObject
    {
        /// <summary>
        /// Transforms an index into a unit value
        /// </summary>
        /// <param name="index">the index</param>
        /// <returns>the unit value</returns>
        float transformIndexToUnitValue(int index);

        /// <summary>
        /// Transforms a unit value into the nearest possible data index
        /// </summary>
        /// <param name="value">the unit value</param>
        /// <returns>the nearest possible data index</returns>
        int transformUnitValueToNearestIndex(float value);

        /// <summary>
        /// Returns the lower bound of the unit value range.
        /// </summary>
        float getMinUnitValue();

        /// <summary>
        /// Returns the upper bound of the unit value range.
        /// </summary>
        float getMaxUnitValue();

        /// <summary>
        /// The raw samples addressed by index.
        /// </summary>
        float[] getData();

        void setData(float[] data);
    }
}
