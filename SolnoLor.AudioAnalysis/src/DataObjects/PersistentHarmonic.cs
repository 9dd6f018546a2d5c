/*
 * Tracks one harmonic order of a tone over time. Each addHarmonic call appends a timestamped entry
 * and pushes the peak energy through a rise detector and two average-median filters. The latest
 * intensity, its change, the filtered values and the rising flag therefore always refer to the
 * same newest call. The history grows in call order, which getPeak's early exit treats as time
 * order.
 */
namespace SolnoLor.AudioAnalysis.DataObjects
{
  using Common.Algorithms.SignalProcessing;
  using Common.DataObjects;
  using Common.Statistics.Filter;
  using System;
  using System.Collections.Generic;

  public class PersistentHarmonic
  {
    /// <summary>
    /// Entries in the order addHarmonic was called. Frequency and Newest read the last one, and
    /// they throw ArgumentOutOfRangeException once ClearHistory has emptied the list.
    /// </summary>
    private readonly List<PersistentHarmonicEntry> harmonicHistory = new List<PersistentHarmonicEntry>();

    public PersistentHarmonic(AudioTimestamp timestamp, int order, SpectralPeak peak, float relativeIntensityContribution)
    {
      Order = order;
      // Seeding the latest intensity with the first peak's energy before addHarmonic runs makes
      // the first intensityChange zero rather than the full energy.
      latestIntensity = peak.Energy;
      // The first argument is 1000 divided by the step length in ms, e.g. 100 for a 10 ms step; it
      // is fixed by the first timestamp.
      this.intensityRiseDetector = new SignalRiseDetector((float)(1000.0 / timestamp.incrementStepLengthMs),
                                                                 0.25f, 0.14f,
                                                                 0.020f, 0.1f, 50.0f,
                                                                 1.5f);
      addHarmonic(timestamp, peak, relativeIntensityContribution);
    }

    public int Order { get; private set; }

    /// <summary>
    /// Stays 0 until it is set through AveragedRelIntContribution or the calc method below.
    /// PersistentTone's base subtraction skips any harmonic whose value is not positive.
    /// </summary>
    private float averagedRelContributionToIntensityBeforeFirstSplit = 0;
    private SignalRiseDetector intensityRiseDetector;
    private AverageMedianFilter intensityCompareFilter = new AverageMedianFilter(10, 0.4f, 0.6f);
    private AverageMedianFilter intensityChangeCompareFilter = new AverageMedianFilter(10, 0.2f, 0.8f);
    private float compareIntensity;
    private float latestIntensity;
    private float intensityChange;
    private bool risingSignal;

    public float IntensityChangeAverage { get; private set; }

    public float AveragedRelIntContribution
    {
      get { return this.averagedRelContributionToIntensityBeforeFirstSplit; }
      set { this.averagedRelContributionToIntensityBeforeFirstSplit = value; }
    }

    public float CompareIntensity
    {
      get { return this.compareIntensity; }
    }

    public bool RisingSignal
    {
      get { return this.risingSignal; }
    }

    public float Intensity
    {
      get { return this.latestIntensity; }
    }

    public float IntensityChange
    {
      get { return this.intensityChange; }
    }

    public float Frequency
    {
      get
      {
        float freq = this.harmonicHistory[this.harmonicHistory.Count - 1].peak.Frequency;
        return freq;
      }
    }

    public PersistentHarmonicEntry Newest
    {
      get
      {
        return this.harmonicHistory[this.harmonicHistory.Count - 1];
      }
    }

    /// <summary>
    /// Searches from the newest entry backwards and stops at the first entry older than the
    /// timestamp; this relies on entries being added in time order. Returns null when no entry
    /// matches.
    /// </summary>
    public PersistentHarmonicEntry getPeak(AudioTimestamp timeStamp)
    {
      for (int index = this.harmonicHistory.Count - 1; index >= 0; index--)
      {
        if (this.harmonicHistory[index].timestamp == timeStamp)
        {
          return this.harmonicHistory[index];
        }

        if (timeStamp.isNewerThan(this.harmonicHistory[index].timestamp))
        {
          break;
        }
      }

      return null;
    }

    public void addHarmonic(AudioTimestamp timestamp, SpectralPeak peak, float relativeIntensityContribution)
    {
      this.harmonicHistory.Add(new PersistentHarmonicEntry(timestamp, peak, relativeIntensityContribution));
      // The change must be taken before latestIntensity is overwritten on the next line; e.g.
      // energies 3 then 5 give a change of 2.
      this.intensityChange = peak.Energy - this.latestIntensity;
      this.latestIntensity = peak.Energy;
      this.risingSignal = this.intensityRiseDetector.detectRisingSignal(this.latestIntensity, 0, 0f);
      this.compareIntensity = this.intensityCompareFilter.addNewValue(this.latestIntensity);
      this.IntensityChangeAverage = this.intensityChangeCompareFilter.addNewValue(this.intensityChange);
    }

    /// <summary>
    /// Averages relativeIntensityContribution over up to 21 entries ending just before
    /// historyIndex. E.g. historyIndex 30 sums entries 9 to 29 and divides by 21, and historyIndex
    /// 5 sums entries 0 to 4 and divides by 5. With historyIndex 0 nothing is summed and the stored
    /// value is left as it was.
    /// </summary>
    public void calcAveragedRelContributionToIntensityBeforeFirstSplit(int historyIndex)
    {
      //calculate the average intensity just before a potential overtone split
      int startIndex = Math.Max(0, historyIndex - 20 - 1);
      int endIndex   = Math.Min(historyIndex - 1, this.harmonicHistory.Count - 1);

      float sumIntensity = 0;
      for (int index = startIndex; index <= endIndex; index++)
      {
        sumIntensity += this.harmonicHistory[index].relativeIntensityContribution;
      }

      int num = historyIndex - startIndex;
      if (num > 0)
      {
        this.averagedRelContributionToIntensityBeforeFirstSplit = sumIntensity / num;
      }
    }

    /// <summary>
    /// Only the entry list is cleared; the latest intensity, its change, both filters and the rise
    /// detector keep their state.
    /// </summary>
    public void ClearHistory()
    {
      this.harmonicHistory.Clear();
    }
  }
}
