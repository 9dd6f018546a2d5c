/*
 * Holds one timestamped spectral peak of a harmonic, together with the share of the tone's
 * intensity that PersistentTone computed for it.
 */
namespace SolnoLor.AudioAnalysis.DataObjects
{
  using Common.DataObjects;

  public class PersistentHarmonicEntry
  {
    public PersistentHarmonicEntry(AudioTimestamp timestamp, SpectralPeak peak, float relativeIntensityContribution)
    {
      this.timestamp = timestamp;
      this.peak = peak;
      this.relativeIntensityContribution = relativeIntensityContribution;
    }

    public AudioTimestamp timestamp;
    public SpectralPeak peak;
    public float relativeIntensityContribution;
  }
}
