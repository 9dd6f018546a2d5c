/*
 * Sorts spectral peaks by the lower edge of their band, ascending, rather than by centre
 * frequency.
 */
using System.Collections.Generic;

namespace SolnoLor.AudioAnalysis.DataObjects.Sorting
{
    public class SpectralPeakLowerFrequencyComparer : IComparer<SpectralPeak>
    {
        #region IComparer<SpectralPeak> Members

        public int Compare(SpectralPeak x, SpectralPeak y)
        {
            // Example: a peak at 100 with width 20 has its edge at 90, so it sorts before a peak
            // at 95 with width 4 (edge 93).
            float lowerFrequencyX = x.Frequency - x.Width / 2;
            float lowerFrequencyY = y.Frequency - y.Width / 2;
            if (lowerFrequencyX > lowerFrequencyY)
                return 1;
            else if (lowerFrequencyX < lowerFrequencyY)
                return -1;
            else return 0;
        }

        #endregion
    }
}
