/*
 * Holds one frame of a persistent tone: the Tone, its owner, the intensity the owner computed and
 * the short-time averages, which the owner sets after construction and may overwrite later.
 */
namespace SolnoLor.AudioAnalysis.DataObjects
{
  using Common.DataObjects;
  using System;

  public class PersistentToneEntry : IComparable
  {
    public PersistentToneEntry(AudioTimestamp timestamp, Tone tone, PersistentTone owner)
    {
      Timestamp = timestamp;
      this.Tone = tone;
      this.Owner = owner;
    }

    public AudioTimestamp Timestamp;   
    public Tone Tone;
    public PersistentTone Owner;
    public float ShortTimeAverageFrequency { get; set; }
    public float ShortTimeAverageHarmonicMatchQuality { get; set; }
    public float ShortTimeAverageCombQuality { get; set; }
    public float ShortTimeAverageQuality { get; set; }
    public float Intensity { get; set; }

    /// <summary>
    /// Orders entries by start byte; a null or non-entry argument compares as equal.
    /// </summary>
    public int CompareTo(object obj)
    {
      PersistentToneEntry entry = obj as PersistentToneEntry;
      if (entry == null)
      {
        return 0;
      }

      if (this.Timestamp.startByte > entry.Timestamp.startByte)
      {
        return 1;
      }

      if (this.Timestamp.startByte < entry.Timestamp.startByte)
      {
        return -1;
      }

      return 0;
    }
  }

  /// <summary>
  /// Per-harmonic rise figures that PersistentTone.addTone fills for its newest frame.
  /// </summary>
  public class HarmonicParametersEntry
  {
    public Harmonic harmonic;
    public float intensityRise;
    public float relativeIntensityRise;
  }
}
