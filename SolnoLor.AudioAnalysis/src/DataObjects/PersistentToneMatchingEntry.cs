/*
 * Pairs a harmonic with a tone, storing both references as given.
 */
namespace SolnoLor.AudioAnalysis.DataObjects
{
  using Common.DataObjects;

public class PersistentToneMatchingEntry
    {
    public Harmonic harmonic;
    public Tone virtualTone;

    public PersistentToneMatchingEntry(Harmonic harmonic, Tone virtualTone)
    {
      this.harmonic = harmonic;
      this.virtualTone = virtualTone;
    }

    }



}
