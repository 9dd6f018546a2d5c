/*
 * Converts between time samples and amplitude and phase spectra. computeSpectrum takes time data,
 * computeTimeSignal rebuilds a signal from amplitude and phase, and the two length methods report
 * the array size of each domain.
 */
#region using directives


#endregion

namespace SolnoLor.Common.Interfaces
{
    public interface IFourierTransform
    {
        float[] Amplitude { get; }
        float[] Phase { get; }
        float[] DebugArray { get; }

        void computeSpectrum(float[] timeData);
        float[] computeTimeSignal(float[] amplitude, float[] phase);
        int getTimeArrayLength();
        int getFourierArraysLength();
    }
}
