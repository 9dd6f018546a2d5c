using SolnoLor.AudioAnalysis.DataObjects;
using System.Collections.Generic;

namespace SolnoLor.AudioAnalysis.Algorithms.PhaseRegionFinding
{
  /// <summary>
  /// Base class for finders that split a spectrum into regions using its unwrapped phase.
  /// Subclasses supply findRegionInPhase.
  /// </summary>
  public abstract class AbstractSpectralPhaseRegionFinder
  {
    protected float[] unwrappedPhase;
    protected float[] unwrappedPhaseDerivative;
    /// <summary>
    /// About 1.1 * pi. Jumps between neighbouring bins that are larger than this count as wraps,
    /// and smaller ones are kept as real phase changes.
    /// </summary>
    protected float maxPiJumpHeight = 3.455752f;  //defines intensity of phase derivation, where a number of 2imaginary tones at same position are detected
    protected List<SpectralPhaseRegion> spectralPhaseRegions = new List<SpectralPhaseRegion>();
    //methods
    protected AbstractSpectralPhaseRegionFinder(uint fftLength) {
      this.unwrappedPhase = new float[fftLength];
      this.unwrappedPhaseDerivative = new float[fftLength];
    }
    public float[] UnwrappedPhase { get { return unwrappedPhase; } }
    public float[] UnwrappedPhaseDerivative { get { return unwrappedPhaseDerivative; } }
    public List<SpectralPhaseRegion> PhaseRegions { get { return spectralPhaseRegions; } }
    /// <summary>
    /// Creates a pseudo-continuous phase. Especially in a noisy enviornment, a totally continuous
    /// phase is impossible to obtain, because each noise would cause a rapid change in phase, which
    /// competes with the continuously trendline of the actual phase, caused by a signal.
    /// By setting maxPiJumpHeight to 3.45 (1.1*pi) it is assured, that a rapid change in phase is allowed
    /// if it is less than 1.1pi of the last one. A faster change will lead to continuous sloping phase
    /// continuation. This forces the algorithm to detect the phase changes caused by a noise. A phase indicating
    /// a noise may on the one hand fill up a gap between two damped continuous sloped phases created by a signal.
    /// In this case the continuous linear slope will go through the noise produced phase, thus noise and signal phase
    /// overlap. 
    /// This is not a problem for the magnitude, because the magnitude gets 0 when noise is overlapping a signal-produced magnitude
    /// at its fixpoints (=max-peaks). Filling up a gap between two damped sloped phases will also happen to a magnitude-peak.
    /// So mixture magnitudes result in creating well-above-noise magnitude values which are handled somewhere else. 
    /// On the other hand, if the phase-slope continuation doesn't flow through the noise, the phase in the range after the noise
    /// will contain spiky changes, easy to erase where startpoint and endpoint are far away as well, because they are different phases.
    /// If phase is not continous, but just pseudo-continuous, two fixpoints may be generated, which should contain equal phase values,
    /// because the rapid change between these fixpoints is produced by a noise, which does not matter for timefrequency conversion. 
    /// </summary>
    public virtual float[] unwrapPhaseData(float[] phaseData) {//assume timeFrequencyConverter.Frequencyphase is given (from -Pi to Pi)
      // Running multiple of 2*pi added to every bin after a detected wrap.
      var unwrappedPhaseOffset = 0.0f;
      var piShiftSubtrahend = 2 * (float)System.Math.PI;

      float currentPhase = 0;
      float previousPhase = 0;
      float derivative = 0.0f;
      // phaseData must hold at least one element. Bin 0 is taken as the reference and is never
      // shifted.
      currentPhase = phaseData[0];
      this.unwrappedPhase[0] = currentPhase; //unwrapped phase is initial value   
      previousPhase = currentPhase;

      //Step1: create pseudo-continuous unwrapped phase
      for (int iFreq = 1; iFreq < phaseData.Length; iFreq++) {
        currentPhase = phaseData[iFreq];
        derivative = currentPhase - previousPhase;

        // An upward jump past the threshold is read as a wrap from -pi to pi, so 2*pi is
        // subtracted. Example: -3.0 then 3.0 gives a jump of 6.0, so the second bin becomes about
        // -3.28.
        if (derivative > this.maxPiJumpHeight) {
          unwrappedPhaseOffset -= piShiftSubtrahend;
        } else if (derivative < -maxPiJumpHeight) {
          unwrappedPhaseOffset += piShiftSubtrahend;
        }
        this.unwrappedPhase[iFreq] = currentPhase + unwrappedPhaseOffset;
        previousPhase = currentPhase;
      }
      //Step2: calculate the derivative of the unwrapped phase
      for (int iFreq = 1; iFreq < phaseData.Length; iFreq++) {
        this.unwrappedPhaseDerivative[iFreq] = this.unwrappedPhase[iFreq] - this.unwrappedPhase[iFreq - 1];
      }
      // Returns the internal buffer, which the next call overwrites.
      return this.unwrappedPhase;
    }
    /// <summary>
    /// finds harmonic frequency regions in the FFT
    /// </summary>
    /// <returns>the spectral phase regions found</returns>
    public List<SpectralPhaseRegion> findRegions(float[] amplitudeData, float[] phaseData) {
      return this.findRegionInPhase(amplitudeData, phaseData);
    }
    protected abstract List<SpectralPhaseRegion> findRegionInPhase(float[] amplitudeData, float[] phaseData);
  }
}
