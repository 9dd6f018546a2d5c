/*
 * Follows one detected tone over time as a list of per-frame entries, each carrying the frame's
 * Tone, a corrected intensity and short-time averages over a 100 ms window. addTone appends a
 * frame and updates the start and end times, running quality sums, per-order PersistentHarmonic
 * tracks and per-harmonic rise parameters. insertTone places earlier frames in time order and is
 * used by merge, which then recomputes every short-time average. split moves trailing frames into
 * a new tone. splitOffOvertone moves the harmonics of one overtone order into a new tone, linked
 * back through intensityCalculationBaseTone and intensityDependentOvertones; that link decides how
 * each side computes its intensity, and split, merge and Dispose each move or undo it.
 */
namespace SolnoLor.AudioAnalysis.DataObjects
{
  using Common.DataObjects;
  using System;
  using System.Collections.Generic;
  using DataObjects.Sorting;

  public class PersistentTone : IComparer<PersistentTone>, IDisposable
  {
    //static
    protected static uint instanceCounter = 0;
    //Private members
    private readonly uint id;
    /// <summary>
    /// Width of the short-time averaging window. addTone looks back this far from the new frame's
    /// start, while recalculateAveragingParameters looks forward this far from each entry's start.
    /// </summary>
    private float AveragingDurationMs = 100; //short time averaging


    //private members having getters
    private double durationMs;
    private double startTimeMs;
    /// <summary>
    /// Set from the first frame as endMs - incrementStepLengthMs rather than startMs. E.g. a first
    /// frame with startMs 0, endMs 40 and step 10 gives startTimeMs 0 but alternativeStartTimeMs
    /// 30; after frames ending at 50 and 60, durationMs is 60 while alternativeDurationMs is 30.
    /// </summary>
    private double alternativeStartTimeMs;
    private double alternativeDurationMs;
    private double endTimeMs;

    private double totalEntriesDurationMs = 0; //might differ from final duration ms due to jumps allowed inside persistent tones
    /// <summary>
    /// Running sums behind the Total* averages. addTone and insertTone add each frame's values and
    /// removeTone subtracts them; each average divides the sum by the history count at the time it
    /// is recomputed.
    /// </summary>
    private double totalHarmonicMatchQualitySum = 0;
    private double totalCombQualitySum = 0;
    private double totalQualitySum = 0;
    private float totalAverageHarmonicMatchQuality;
    private float totalAverageCombQuality;
    private float totalAverageQuality;
    /// <summary>
    /// These maxima are only ever raised through Math.Max. insertTone updates maxIntensity but not
    /// the three quality maxima, and removeTone changes none of them.
    /// </summary>
    private float maxIntensity;
    private float maxShortTimeAverageQuality;
    private float maxShortTimeAverageCombQuality;
    private float maxShortTimeAverageHarmonicMatchQuality;

    /// <summary>
    /// Holds the same entries as history, sorted ascending by raw Tone.Frequency rather than by the
    /// short-time average; Frequency reads its middle element.
    /// </summary>
    private readonly List<PersistentToneEntry> frequencyOrderedHistory = new List<PersistentToneEntry>(); //For Key Search

    /// <summary>
    /// Set only on tones created by split, where it points at the tone they were cut from.
    /// </summary>
    private PersistentTone splitFromPreviousViaNoteOn = null;
    /// <summary>
    /// Non-null only for a tone produced by splitOffOvertone, or by a split of such a tone. The
    /// base tone's intensityDependentOvertones then holds this tone with its overtone order.
    /// </summary>
    private PersistentTone intensityCalculationBaseTone = null; //In the case of overtones

    /// <summary>
    /// Must mirror intensityCalculationBaseTone, with each key pointing back here; otherwise the
    /// dictionary lookup in calculateIntensity or insertTone throws KeyNotFoundException.
    /// </summary>
    private Dictionary<PersistentTone, int> intensityDependentOvertones = new Dictionary<PersistentTone, int>(); //Value = overtone order
    private AudioTimestamp lastOvertoneSplitTime;
    private bool splitWasRequested = false;
    /// <summary>
    /// Rebuilt from scratch by each addTone, so it describes only the harmonics of the newest
    /// frame; insertTone leaves it unchanged.
    /// </summary>
    private Dictionary<int, HarmonicParametersEntry> harmonicParameters = new Dictionary<int, HarmonicParametersEntry>();
    /// <summary>
    /// Counts frames whose intensity fell below that of the previous newest entry. It is never
    /// reset, and HasHadIntensityFalls turns true at 3.
    /// </summary>
    private int intensityFallCounter = 0;

    //private constructor used for splits resp. overtone extraction
    private PersistentTone()
    {
      // Ids come from a static counter shared by all tones. It starts at 0 and rises with every
      // constructed tone, including those made by split and splitOffOvertone.
      this.id = instanceCounter;
      instanceCounter++;
      this.history = new List<PersistentToneEntry>();
      this.persistentHarmonics = new List<PersistentHarmonic>();
    }

    //public constructor
    public PersistentTone(AudioTimestamp timestamp, Tone tone)
       : this()
    {
       this.addTone(timestamp, tone);
    }

    /// <summary>
    /// Kept in ascending start time: addTone appends and insertTone inserts by startMs.
    /// </summary>
    public List<PersistentToneEntry> history { get; private set; }

    /// <summary>
    /// Kept ascending by Order; tryGetPersistentHarmonic's early return and the insertion point
    /// chosen in addToPersistentHarmonics both depend on this.
    /// </summary>
    public List<PersistentHarmonic> persistentHarmonics { get; private set; }

    public uint ID
    {
      get { return this.id; }
    }

    public PersistentToneEntry Newest
    {
      get { return this.history[this.history.Count - 1]; }
    }

    public PersistentToneEntry Oldest
    {
      get { return this.history[0]; }
    }

    public List<int> OvertoneSplitRequests { get; set; }

    public bool HasBeenOvertoneSplitByRequest
    {
      get { return this.splitWasRequested; }
      set { this.splitWasRequested = value; }
    }

    public bool HasHadIntensityFalls
    {
      get
      {
        return this.intensityFallCounter >= 3;
      }
    }


    /// <summary>
    ///   Returns the tones average frequency
    /// </summary>
    public float Frequency
    {
      get
      {
        // Takes the middle entry of the frequency-sorted list, which is a median by raw frequency,
        // and returns its short-time average. With 4 entries index 2 is used, the upper of the two
        // middle ones.
        return this.frequencyOrderedHistory[this.frequencyOrderedHistory.Count / 2].ShortTimeAverageFrequency;
      }
    }

    public float FractionalKey
    {
      get
      {
        // Uses the newest short-time average, so it can differ from the median-based Frequency.
        return Pitch.calcFractionalKey(this.Newest.ShortTimeAverageFrequency);
      }
    }

    public float Width
    {
      get { return this.Newest.Tone.Width; }      
    }

    public PersistentTone SplitFromPreviousViaNoteOn
    {
      get { return this.splitFromPreviousViaNoteOn; }
    }

    public PersistentTone IntensityCalculationBaseTone
    {
      get { return intensityCalculationBaseTone; }
    }

    public double StartTimeMs
    {
      get { return this.startTimeMs; }
    }

    public double AlternativeStartTimeMs
    {
      get { return this.alternativeStartTimeMs; }
    }

    public double DurationMs
    {
      get { return this.durationMs; }
    }

    public double AlternativeDurationMs
    {
      get { return this.alternativeDurationMs; }
    }

    public double EndTimeMs
    {
      get { return this.endTimeMs; }
    }

    public int LostUpdateCompetitionCount { get; set; }

    /// <summary>
    /// With no gaps between frames the step sums equal alternativeDurationMs and the ratio is 1;
    /// e.g. 30 ms of steps over an alternative duration of 60 ms gives 0.5.
    /// </summary>
    public float EntriesToCompleteDurationRatio
    {
      get { return (float)(this.totalEntriesDurationMs / this.alternativeDurationMs); }
    }

    public float TotalAverageHarmonicMatchQuality
    {
      get { return this.totalAverageHarmonicMatchQuality; }
    }

    public float TotalAverageCombQuality
    {
      get { return this.totalAverageCombQuality; }
    }

    public float TotalAverageQuality
    {
      get { return this.totalAverageQuality; }
    }

    public double TotalHarmonicMatchQualitySum
    {
      get { return this.totalHarmonicMatchQualitySum; }
    }

    public double TotalCombQualitySum
    {
      get { return this.totalCombQualitySum; }
    }

    public double TotalQualitySum
    {
      get { return this.totalQualitySum; }
    }

    public float MaxIntensity
    {
      get { return this.maxIntensity; }
    }

    public float MaxShortTimeAverageQuality
    {
      get { return this.maxShortTimeAverageQuality; }
    }

    public float MaxShortTimeAverageCombQuality
    {
      get { return this.maxShortTimeAverageCombQuality; }
    }

    public float MaxShortTimeAverageHarmonicMatchQuality
    {
      get { return this.maxShortTimeAverageHarmonicMatchQuality; }
    }

    public AudioTimestamp LastOvertoneSplitTime
    {
      get { return this.lastOvertoneSplitTime; }
    }

    public Dictionary<int, HarmonicParametersEntry> HarmonicParameters
    {
       get { return this.harmonicParameters; }
    }



    public AudioTimestamp IntensityBasedUpdatesStartTimeStamp { get; set; }

    public bool HasBeenStrongEnoughOnce { get; set; }

    /// <summary>
    /// Takes one entry out of both lists and out of the running sums. Start, end, durations,
    /// maxima, Total* averages and persistentHarmonics keep their values.
    /// </summary>
    private PersistentToneEntry removeTone(int historyIndex)
    {
      var entry = this.history[historyIndex];

      if (entry == null) return null;

      this.history.RemoveAt(historyIndex);
      this.totalQualitySum -= entry.Tone.Quality;
      this.totalHarmonicMatchQualitySum -= entry.Tone.HarmonicMatchingQuality;
      this.totalCombQualitySum -= entry.Tone.CombQuality;
      this.totalEntriesDurationMs -= entry.Timestamp.incrementStepLengthMs;

      // List.Remove matches by reference here, because PersistentToneEntry does not override
      // Equals.
      this.frequencyOrderedHistory.Remove(entry);

      return entry;
    }

    /// <summary>
    /// Appends a frame that must be newer than every stored one: it goes to the end of history, and
    /// the backward averaging window stops at the first entry outside the window.
    /// </summary>
    public void addTone(AudioTimestamp timestamp, Tone winningTone)
    {
      // Only the first frame sets the start times and zeroes the sums; later addTone calls never
      // move the start.
      if (this.history.Count == 0)
      {
        this.startTimeMs = timestamp.startMs;
        this.alternativeStartTimeMs = (timestamp.endMs - timestamp.incrementStepLengthMs);
        this.totalEntriesDurationMs = 0;
        this.totalQualitySum = 0;
        this.totalHarmonicMatchQualitySum = 0;
        this.totalCombQualitySum = 0;
      }
      winningTone.registerToneInEveryHarmonicPeak();
      winningTone.Parent = this;
      // The intensity is computed before the frame joins the history. It is the raw intensity for
      // a plain tone, overtone-corrected when this tone has split-off overtones, and
      // base-subtracted when this tone is itself an overtone.
      var currFundamentalSTAWithoutStartValue = this.calculateIntensity(winningTone);
      var fundamentalFequencyShortTimeAverage = winningTone.Frequency;
      var harmonicQualityShortTimeAverage = winningTone.HarmonicMatchingQuality;
      var combQualityShortTimeAverage = winningTone.CombQuality;
      // The global quality is rescaled from the tone's raw intensity to the corrected one; e.g.
      // Quality 6 at raw intensity 10 with a corrected intensity of 5 contributes 3.
      var globalQualityShortTimeAverage = winningTone.Quality/ winningTone.Intensity * currFundamentalSTAWithoutStartValue;

      // Counting starts at 1 for the new frame itself. E.g. with entries every 10 ms from 0 to 90
      // and a new frame at 100, the window starts at 0, all ten entries qualify and the count is
      // 11.
      var averageCount = 1;
      var startBackwardsTimeMs = timestamp.startMs - this.AveragingDurationMs;
      // Walks back from the newest entry, including the oldest one, while entries lie inside the window.
      for (int index = this.history.Count - 1; index >= 0; index--)
      {
        if (this.history[index].Timestamp.startMs < startBackwardsTimeMs)
        {
          break;
        }
        var histTone = this.history[index].Tone;

        fundamentalFequencyShortTimeAverage += histTone.Frequency;
        harmonicQualityShortTimeAverage += histTone.HarmonicMatchingQuality;
        combQualityShortTimeAverage += histTone.CombQuality;
        globalQualityShortTimeAverage += histTone.Quality/ histTone.Intensity * this.history[index].Intensity;
        averageCount++;
      }

      var averageFundamentalSTAWithoutStartValue = fundamentalFequencyShortTimeAverage / averageCount;
      var averageHarmonicQualityShortTimeAverage = harmonicQualityShortTimeAverage / averageCount;
      var averageCombQualityShortTimeAverage = combQualityShortTimeAverage / averageCount;
      var averageGlobalQualityShortTimeAverage = globalQualityShortTimeAverage / averageCount;

      var persistentEntry = new PersistentToneEntry(timestamp, winningTone, this);
      persistentEntry.ShortTimeAverageFrequency = averageFundamentalSTAWithoutStartValue;
      persistentEntry.ShortTimeAverageHarmonicMatchQuality = averageHarmonicQualityShortTimeAverage;
      persistentEntry.ShortTimeAverageCombQuality = averageCombQualityShortTimeAverage;
      persistentEntry.ShortTimeAverageQuality = averageGlobalQualityShortTimeAverage;
      persistentEntry.Intensity = currFundamentalSTAWithoutStartValue;

      // Checked before the Add below so that Newest is still the previous frame.
      if (this.history.Count > 0)
      {
        if (this.Newest.Intensity > currFundamentalSTAWithoutStartValue)
        {
          this.intensityFallCounter++;
        }
      }

      this.history.Add(persistentEntry);
      this.addToPersistentHarmonics(timestamp, winningTone);
      // End time and durations follow the newest frame, while the start values stay those of the
      // first frame unless insertTone moves them.
      this.endTimeMs    = timestamp.endMs;
      this.durationMs   = this.endTimeMs - this.startTimeMs;
      this.alternativeDurationMs = (this.endTimeMs - this.alternativeStartTimeMs);
      this.totalEntriesDurationMs += timestamp.incrementStepLengthMs;

      // Runs after the Add so that the divisor history.Count includes this frame.
      this.updateToneCharacteristics(winningTone);
      
      this.maxIntensity = Math.Max(this.maxIntensity, currFundamentalSTAWithoutStartValue);
      this.maxShortTimeAverageQuality = Math.Max(this.maxShortTimeAverageQuality, averageGlobalQualityShortTimeAverage);
      this.maxShortTimeAverageCombQuality = Math.Max(this.maxShortTimeAverageCombQuality, averageCombQualityShortTimeAverage);
      this.maxShortTimeAverageHarmonicMatchQuality = Math.Max(this.maxShortTimeAverageHarmonicMatchQuality, averageHarmonicQualityShortTimeAverage);

      // Being extended resets the count of lost update competitions.
      this.LostUpdateCompetitionCount = 0;

      var newHarmonicParameters = new Dictionary<int, HarmonicParametersEntry>();

      // Each order may appear only once in winningTone.Harmonics, because a repeated order makes
      // Dictionary.Add throw ArgumentException.
      foreach (Harmonic harm in winningTone.Harmonics)
      {
        HarmonicParametersEntry paramEntry = new HarmonicParametersEntry();
        paramEntry.harmonic = harm;
        newHarmonicParameters.Add(harm.Order, paramEntry);

        bool harmFound = false;

        // Walks the consecutive pairs inside the short-time window, i.e. the last averageCount
        // entries including the new one. A fall resets the accumulated rise and each rise adds to
        // it. E.g. energies 2, 3, 1, 4 give +1, a reset to 0, then +3, so intensityRise is 3 and,
        // with a current energy of 4, relativeIntensityRise is 0.75.
        for (int histIndex = this.history.Count - averageCount + 1; histIndex < this.history.Count; histIndex++)
        {
           var lastHarm = this.history[histIndex - 1].Tone.getHarmonic(harm.Order);
           var currHarm = this.history[histIndex].Tone.getHarmonic(harm.Order);

           if ((lastHarm != null) && (currHarm != null))
           {
              harmFound = true;
              float intensityRiseToLast = currHarm.Peak.Energy - lastHarm.Peak.Energy;
              if (intensityRiseToLast < 0)
              {
                 paramEntry.intensityRise = 0f;
              }
              else
              {
                 paramEntry.intensityRise += intensityRiseToLast;
              }
           }
        }

        // When no pair contains this order, as on the first frame where the window holds one
        // entry, the whole energy counts as rise and relativeIntensityRise becomes 1.
        if (!harmFound)
        {
          paramEntry.intensityRise = harm.Peak.Energy;
        }

        paramEntry.relativeIntensityRise = paramEntry.intensityRise / harm.Peak.Energy;
      }      

      this.harmonicParameters = newHarmonicParameters;

      // Inserted into the frequency list last, after all averages have been set on the entry.
      this.insertSortedToFrequencyOrderedList(persistentEntry);
    }

    /// <summary>
    /// Adds the frame to the running sums and recomputes the three whole-tone averages over the
    /// current history count. Callers must add the entry to history first.
    /// </summary>
    private void updateToneCharacteristics(Tone winningTone)
    {
      this.totalHarmonicMatchQualitySum += winningTone.HarmonicMatchingQuality;
      this.totalCombQualitySum          += winningTone.CombQuality;
      this.totalQualitySum              += winningTone.Quality;

      this.totalAverageHarmonicMatchQuality = (float) (this.totalHarmonicMatchQualitySum / this.history.Count);
      this.totalAverageCombQuality          = (float) (this.totalCombQualitySum / this.history.Count);
      this.totalAverageQuality              = (float) (this.totalQualitySum / this.history.Count);
    }

    private float calculateIntensity(Tone currentTone)
    {
      float currFundamentalSTAWithoutStartValue;

      if (this.intensityCalculationBaseTone == null)
      {
        if (this.intensityDependentOvertones.Count == 0)
        {
          currFundamentalSTAWithoutStartValue = currentTone.Intensity;
        }
        else
        {
          currFundamentalSTAWithoutStartValue = this.calculateIntensityWithoutOvertones(currentTone);
        }
      }
      else
      {
        //calculating intensity based on intensity base tone

        //Overtone order for the extracted overtone
        int overtoneOrder = this.intensityCalculationBaseTone.intensityDependentOvertones[this];
        // Uses the base tone's newest entry, whereas insertTone uses the base entry with the same
        // timestamp.
        float baseToneIntensity = this.intensityCalculationBaseTone.Newest.Intensity;
        float overtoneRelativeContributionSum = 0;
        // Overtone harmonic n maps to base harmonic n × overtoneOrder. The part the base is
        // expected to put there (base intensity × that harmonic's averaged share) is subtracted
        // and clamped at 0; e.g. order 2, energy 5, base intensity 8 and share 0.25 leave 3.
        // Harmonics with no positive share count in full.
        foreach (Harmonic currHarmonic in currentTone.Harmonics)
        {
          PersistentHarmonic persHarmonic = this.intensityCalculationBaseTone.tryGetPersistentHarmonic(currHarmonic.Order * overtoneOrder);
          if (persHarmonic != null && persHarmonic.AveragedRelIntContribution > 0)
          {
            overtoneRelativeContributionSum += Math.Max(0f, currHarmonic.Peak.Energy - (baseToneIntensity * persHarmonic.AveragedRelIntContribution));
          }
          else
          {
            overtoneRelativeContributionSum += currHarmonic.Peak.Energy;
          }
        }

        currFundamentalSTAWithoutStartValue = overtoneRelativeContributionSum;
      }
      return currFundamentalSTAWithoutStartValue;
    }

    /// <summary>
    /// Inserts before the first entry with a strictly higher raw frequency, so an equal frequency
    /// lands after the existing equals. Each insertion is a linear scan.
    /// </summary>
    private void insertSortedToFrequencyOrderedList(PersistentToneEntry newEntry)
    {
      var added = false;
      for (int i = 0; i < this.frequencyOrderedHistory.Count; i++)
      {
        PersistentToneEntry currentEntry = this.frequencyOrderedHistory[i];
        if (newEntry.Tone.Frequency < currentEntry.Tone.Frequency)
        {
          this.frequencyOrderedHistory.Insert(i, newEntry);
          added = true;
          break;
        }
      }
      if (!added)
      {
        this.frequencyOrderedHistory.Add(newEntry);
      }
    }

    /// <summary>
    /// Adds a frame at its time position rather than at the end; merge uses it for frames earlier
    /// than this tone's start. It leaves endTimeMs, the short-time averages, harmonicParameters,
    /// the fall counter and the quality maxima untouched, and merge recomputes the averages
    /// afterwards.
    /// </summary>
    public void insertTone(AudioTimestamp timestamp, Tone winningTone)
    {
      winningTone.registerToneInEveryHarmonicPeak();
      winningTone.Parent = this;

      float intensityToAdd = winningTone.Intensity;

      if (this.intensityCalculationBaseTone == null)
      {
        if (this.intensityDependentOvertones.Count != 0)
        {
          intensityToAdd = this.calculateIntensityWithoutOvertones(winningTone);
        }
      }
      else
      {
        int overtoneOrder = this.intensityCalculationBaseTone.intensityDependentOvertones[this];

        // If the base tone has no entry at this exact timestamp, the raw tone intensity set above
        // is kept.
        PersistentToneEntry baseNewest = this.intensityCalculationBaseTone.getEntry(timestamp);
        if (baseNewest != null)
        {        
          float baseToneIntensity = baseNewest.Intensity;
          float overtoneRelativeContributionSum = 0;
          foreach (Harmonic currHarmonic in winningTone.Harmonics)
          {
            PersistentHarmonic persHarmonic = this.intensityCalculationBaseTone.tryGetPersistentHarmonic(currHarmonic.Order * overtoneOrder);
            if (persHarmonic != null && persHarmonic.AveragedRelIntContribution > 0)
            {
              overtoneRelativeContributionSum += Math.Max(0f, currHarmonic.Peak.Energy - (baseToneIntensity * persHarmonic.AveragedRelIntContribution));
            }
            else
            {
              overtoneRelativeContributionSum += currHarmonic.Peak.Energy;
            }
          }

          intensityToAdd = overtoneRelativeContributionSum;
        }
      }

      var newEntry = new PersistentToneEntry(timestamp, winningTone, this);
      newEntry.Intensity = intensityToAdd;
      
      this.insertSortedToHistory(newEntry);
      this.insertSortedToFrequencyOrderedList(newEntry);

      this.addToPersistentHarmonics(timestamp, winningTone);

      // Start values can only move earlier here. endTimeMs is unchanged, so both durations grow by
      // the same amount.
      this.startTimeMs                  = Math.Min(this.startTimeMs, timestamp.startMs);
      this.durationMs                    = this.endTimeMs - this.startTimeMs;
      this.alternativeStartTimeMs        = Math.Min(this.alternativeStartTimeMs, timestamp.endMs - timestamp.incrementStepLengthMs);
      this.alternativeDurationMs = (this.endTimeMs - this.alternativeStartTimeMs);
      this.totalEntriesDurationMs       += timestamp.incrementStepLengthMs;
      this.updateToneCharacteristics(winningTone);

      this.maxIntensity = Math.Max(this.maxIntensity, intensityToAdd);
    }

    /// <summary>
    /// Inserts before the first entry that starts strictly later, so a frame with the same start
    /// goes after the existing ones.
    /// </summary>
    private void insertSortedToHistory(PersistentToneEntry newEntry)
    {
      var added = false;
      for (int i = 0; i < this.history.Count; i++)
      {
        if (this.history[i].Timestamp.startMs > newEntry.Timestamp.startMs)
        {
          this.history.Insert(i, newEntry);
          added = true;
          break;
        }
      }
      if (!added)
      {
        this.history.Add(newEntry);
      }
    }

    /// <summary>
    /// Recomputes every entry's short-time averages over a window running forward from the entry's
    /// own start to AveragingDurationMs later, inclusive. The count is at least 1 because each
    /// entry includes itself. The global quality term here is HarmonicMatchingQuality × CombQuality
    /// × entry intensity, not the Quality/Intensity rescaling that addTone uses.
    /// </summary>
    private void recalculateAveragingParameters()
    {
      #region RecalculateAveragingParameters

      for (int currHistIndex = 0; currHistIndex < this.history.Count; currHistIndex++)
      {
        PersistentToneEntry currPersistEntry = this.history[currHistIndex];
        var averageCount              = 0;
        float frequencyShortTimeAverage      = 0;
        float harmonicMatchShortTimeAverage  = 0;
        float combQualityShortTimeAverage    = 0;
        float globalQualityShortTimeAverage  = 0;

        var startForwardsTimeMs = currPersistEntry.Timestamp.startMs + this.AveragingDurationMs;

        for (int histIndex = currHistIndex; histIndex < this.history.Count; histIndex++)
        {
          if (this.history[histIndex].Timestamp.startMs > startForwardsTimeMs)
          {
            break;
          }
          var histTone = this.history[histIndex].Tone;
          frequencyShortTimeAverage     += histTone.Frequency;
          harmonicMatchShortTimeAverage += histTone.HarmonicMatchingQuality;
          combQualityShortTimeAverage   += histTone.CombQuality;
          globalQualityShortTimeAverage += histTone.HarmonicMatchingQuality * histTone.CombQuality * this.history[histIndex].Intensity;
          averageCount++;
        }

        var averageFrequencyShortTimeAverage     = frequencyShortTimeAverage / averageCount;
        var averageHarmonicMatchShortTimeAverage = harmonicMatchShortTimeAverage / averageCount;
        var averageCombQualityShortTimeAverage   = combQualityShortTimeAverage / averageCount;
        var averageGlobalQualityShortTimeAverage = globalQualityShortTimeAverage / averageCount;

        currPersistEntry.ShortTimeAverageFrequency           = averageFrequencyShortTimeAverage;
        currPersistEntry.ShortTimeAverageHarmonicMatchQuality = averageHarmonicMatchShortTimeAverage;
        currPersistEntry.ShortTimeAverageCombQuality         = averageCombQualityShortTimeAverage;
        currPersistEntry.ShortTimeAverageQuality             = averageGlobalQualityShortTimeAverage;
      }

      #endregion
    }

    /// <summary>
    /// Estimates the tone's full intensity from only the harmonics that no split-off overtone
    /// shares: their energies are summed and divided by the sum of their averaged shares. E.g. with
    /// an overtone of order 2, harmonics 1 (energy 4, share 0.5) and 3 (energy 1, share 0.125) give
    /// 5 / 0.625 = 8, and harmonic 2 is left out. Harmonics without a PersistentHarmonic are
    /// ignored.
    /// </summary>
    private float calculateIntensityWithoutOvertones(Tone winningTone)
    {
      float overtoneCorrectedIntensity = 0;
      float baseIntensityCorrectionSum = 0;
      float intensityToCorrectSubSum = 0;
      int updateCount = 0;

      foreach (Harmonic harm in winningTone.Harmonics)
      {
        PersistentHarmonic persHarm = this.tryGetPersistentHarmonic(harm.Order);          
        if (persHarm == null)
        {
          continue;
        }
        bool isOvertoneHarmonic = false;
        foreach (KeyValuePair<PersistentTone, int> overtone in this.intensityDependentOvertones)
        {
          int overtoneOrder = overtone.Value;
          // A harmonic belongs to an overtone when its order is a multiple of that overtone's
          // order, e.g. 4 and 6 for order 2.
          if ((harm.Order % overtoneOrder) == 0)
          {
            isOvertoneHarmonic = true;
            break;
          }
        }

        if (isOvertoneHarmonic)
        {
          intensityToCorrectSubSum += persHarm.AveragedRelIntContribution;
        }
        else
        {
          baseIntensityCorrectionSum += persHarm.AveragedRelIntContribution;
          overtoneCorrectedIntensity += harm.Peak.Energy;
          updateCount++;
        }

      }
      // When the shares sum to about zero, for instance before any averaged share has been
      // computed, 0.66 times the raw intensity is returned instead of dividing.
      if (Math.Abs(baseIntensityCorrectionSum - 0.0f) > 0.0000001f)
      {
        return overtoneCorrectedIntensity / baseIntensityCorrectionSum;
      }
      else
      {
        return winningTone.Intensity * 0.66f;
      }      
    }

    /// <summary>
    /// Linear search that stops at the first larger order, relying on persistentHarmonics staying
    /// sorted. Returns null for an order that is not tracked.
    /// </summary>
    public PersistentHarmonic tryGetPersistentHarmonic(int order)
    {
      foreach (PersistentHarmonic currPersHarm in this.persistentHarmonics)
      {
        if (order == currPersHarm.Order)
        {
          return currPersHarm;
        }
        if (currPersHarm.Order > order)
        {
          return null; //cause it's a ordered list
        }
      }
      return null;
    }

    /// <summary>
    /// Feeds each harmonic of the frame into the track for its order, creating the track at its
    /// sorted position when it is missing. The share passed along is peak energy over the tone's
    /// raw intensity, not over the corrected intensity.
    /// </summary>
    private void addToPersistentHarmonics(AudioTimestamp timestamp, Tone winningTone)
    {
      float currentIntensity = winningTone.Intensity;
      foreach (Harmonic harm in winningTone.Harmonics)
      {
        int harmOrder = harm.Order;
        PersistentHarmonic persHarm = this.tryGetPersistentHarmonic(harmOrder);
        if (persHarm == null)
        {
          // The insert position is the first track with a larger order, or after the last one; an
          // empty list leaves 0. E.g. with orders 1, 2, 4 a new order 3 goes to index 2 and order
          // 5 to index 3.
          int newHarmonicIndex = 0;
          for (int persHarmIndex = 0; persHarmIndex < this.persistentHarmonics.Count; persHarmIndex++)
          {
            if (this.persistentHarmonics[persHarmIndex].Order > harmOrder)
            {
              newHarmonicIndex = persHarmIndex;
              break;
            }
            if (persHarmIndex == this.persistentHarmonics.Count - 1)
            {
              newHarmonicIndex = persHarmIndex + 1;
              break;
            }
          }
          persHarm = new PersistentHarmonic(timestamp, harm.Order, harm.Peak, harm.Peak.Energy / currentIntensity);
          this.persistentHarmonics.Insert(newHarmonicIndex, persHarm);
        }
        else
        {
          persHarm.addHarmonic(timestamp, harm.Peak, harm.Peak.Energy / currentIntensity);
        }
      }
    }



    /// <summary>
    /// Takes into this tone the frames of the given tones that start before this tone's start,
    /// rebuilding each time step as an overtone-shaped tone placed with insertTone. Frames at or
    /// after the start are only unregistered from their peaks.
    /// </summary>
    public void merge(List<PersistentTone> tonesToEat)
    {
      //detatch from all overtone intensityCalcBaseTone
      foreach (PersistentTone currTone in tonesToEat)
      {
        if (currTone.intensityCalculationBaseTone != null)
        {
          currTone.intensityCalculationBaseTone.intensityDependentOvertones.Remove(currTone);
          currTone.intensityCalculationBaseTone = null;
        }
      }

      // Overtone orders are measured against the newest short-time average frequency.
      float currentFrequency                         = this.Newest.ShortTimeAverageFrequency;
      Dictionary<ulong, List<PersistentToneEntry>> timeStampOrderedList = new Dictionary<ulong, List<PersistentToneEntry>>();
      List<ulong> keys                                             = new List<ulong>();

      foreach (PersistentTone currTone in tonesToEat)
      {
        foreach (PersistentToneEntry currEntry in currTone.history)
        {
          currEntry.Tone.unregisterToneInHarmonicPeaks();
          if (currEntry.Timestamp.startMs >= this.startTimeMs)
          {
            continue;
          }
          List<PersistentToneEntry> entryList;
          // Frames are grouped by startByte so that entries of different tones at the same time
          // step become one new tone. The keys are then sorted so the groups are inserted in time
          // order.
          if (!timeStampOrderedList.TryGetValue((ulong)currEntry.Timestamp.startByte, out entryList))
          {
            entryList = new List<PersistentToneEntry>();
            timeStampOrderedList.Add((ulong)currEntry.Timestamp.startByte, entryList);
            keys.Add((ulong)currEntry.Timestamp.startByte);
          }
          entryList.Add(currEntry);
        }
      }

      keys.Sort();

      var comparer = new PersistentToneEntryComparer();

      foreach (ulong key in keys)
      {
        List<PersistentToneEntry> currEntryList;
        timeStampOrderedList.TryGetValue(key, out currEntryList);

        if (currEntryList.Count > 1)
        {
          currEntryList.Sort(comparer);
        }

        int overtoneOrder = 1;
        var extractedOvertones = new List<KeyValuePair<int, PersistentToneEntry>>();

        foreach (PersistentToneEntry currEntry in currEntryList)
        {
          // The order is the rounded frequency ratio, e.g. 440 Hz against 220 Hz gives 2; the scan
          // stops at an entry of order 1.
          overtoneOrder = (int)Math.Round(currEntry.Tone.Frequency / currentFrequency);
          extractedOvertones.Add(new KeyValuePair<int, PersistentToneEntry>(overtoneOrder, currEntry));
          if (overtoneOrder == 1)
          {
            //the peak already exists inside this persistent tone - not very likely to happen though
            break;
          }
        }

        // Only the order of the last entry scanned decides. A group that stops at order 1, or ends
        // on an entry rounding to 0, adds nothing.
        if (overtoneOrder > 1)
        {
          Tone newTone = new Tone();
          foreach (KeyValuePair<int, PersistentToneEntry> extTone in extractedOvertones)
          {
            int basicOrder = extTone.Key;
            // Harmonic n of an entry at order k becomes harmonic n × k of the new tone; the first
            // entry to supply an order keeps it.
            foreach (Harmonic harmonic in extTone.Value.Tone.Harmonics)
            {
              if (newTone.getHarmonic(harmonic.Order * basicOrder) == null)
              {
                Harmonic overtoneHarmonic = new Harmonic(harmonic.Peak, harmonic.Order * basicOrder, 1);
                newTone.addHarmonic(overtoneHarmonic);
              }
            }
          }
          newTone.calculateFundamentalParametersFromHarmonics();
          // After the fundamental parameters are derived from the scaled harmonics, an order-1
          // harmonic with zero energy is added at the derived frequency and width. Weights and
          // quality are computed after that.
          newTone.addHarmonic(new Harmonic(new SpectralPeak(newTone.Frequency, 0, newTone.Width, 0, 0), 1, 1));
          newTone.calculateHarmonicWeights();
          newTone.calculateQualityParametersFromHarmonics();
          this.insertTone(currEntryList[0].Timestamp, newTone);
        }
      }

      // insertTone leaves the short-time averages unset, so all entries are recomputed once at the
      // end.
      this.recalculateAveragingParameters();
    }



    /// <summary>
    /// For an entry owned by another tone, divides its frequency by the rounded ratio to the given
    /// tone's Frequency, e.g. 660 Hz against 220 Hz gives 660 / 3 = 220. Entries owned by that tone
    /// keep their own frequency.
    /// </summary>
    private float calcFrequency(PersistentToneEntry entry, PersistentTone fundamental)
    {
      float freq;
      if (!entry.Owner.Equals(fundamental))
      {
        freq = (float)(entry.Tone.Frequency / Math.Round(entry.Tone.Frequency / fundamental.Frequency));
      }
      else
      {
        freq = entry.Tone.Frequency;
      }
      return freq;
    }

    /// <summary>
    /// Linear search for an entry whose start and end byte positions both match; returns null when
    /// none does.
    /// </summary>
    public PersistentToneEntry getEntry(AudioTimestamp timestamp)
    {
      foreach (PersistentToneEntry entry in this.history)
      {
        if (entry.Timestamp.startByte == timestamp.startByte && entry.Timestamp.endByte == timestamp.endByte)
        {
          return entry;
        }
      }
      return null;
    }

    /// <summary>
    /// Moves trailing frames into a new tone, always keeping at least the first frame; a tone with
    /// a single frame returns null.
    /// </summary>
    public PersistentTone split(double splitTimeMs)
    {
      int splitIndex = this.history.Count - 1;
      // Stops at the first index whose preceding entry starts before splitTimeMs. E.g. starts 0,
      // 10, 20, 30, 40 with splitTimeMs 25 stop at index 3 and move 30 and 40. A split time past
      // the last start moves only the last entry, and one before the second start moves all but
      // the first.
      for (; splitIndex > 1; splitIndex--)
      {
        PersistentToneEntry entry = this.history[splitIndex - 1];
        if (entry.Timestamp.startMs < splitTimeMs)
        {
          break;
        }
      }
      if (splitIndex == 0)
      {
        return null;
      }

      var graftedPersistent = new PersistentTone();
      graftedPersistent.splitFromPreviousViaNoteOn = this;

      // An overtone's link to its base moves to the new tone before the frames are re-added, so
      // the new tone's addTone finds its order in the base's dictionary. This tone becomes a plain
      // tone.
      if (this.intensityCalculationBaseTone != null)
      {
        var oldBaseTone = this.intensityCalculationBaseTone;
        this.intensityCalculationBaseTone = null;
        var depNum = oldBaseTone.intensityDependentOvertones[this];
        oldBaseTone.intensityDependentOvertones.Remove(this);
        oldBaseTone.intensityDependentOvertones.Add(graftedPersistent, depNum);
        graftedPersistent.intensityCalculationBaseTone = oldBaseTone;
      }

      while (splitIndex < this.history.Count)
      {
        // Entries are removed from the same index until the tail is gone. Each tone is
        // unregistered here and then re-registered, re-parented and re-averaged by the new tone's
        // addTone.
        PersistentToneEntry graftedEntry = this.removeTone(splitIndex);
        graftedEntry.Tone.unregisterToneInHarmonicPeaks();
        graftedPersistent.addTone(graftedEntry.Timestamp, graftedEntry.Tone);
      }

      if (graftedPersistent.history.Count > 0)
      {
        return graftedPersistent;
      }
      else
      {         
          return null;
      }
    }

    /// <summary>
    /// Creates a tone for the overtone of the given order from entry sinceHistoryIndex onward, and
    /// lowers this tone's intensity for those entries to match.
    /// </summary>
    public PersistentTone splitOffOvertone(int sinceHistoryIndex, int overtoneOrder, bool requestedSplit)
    {

      // Shares are frozen only from the frames before the first split; later splits reuse them.
      if (this.intensityDependentOvertones.Count == 0)
      {
        foreach (PersistentHarmonic currHarm in this.persistentHarmonics)
        {
          currHarm.calcAveragedRelContributionToIntensityBeforeFirstSplit(sinceHistoryIndex);
        }
      }

      this.lastOvertoneSplitTime = this.history[sinceHistoryIndex].Timestamp;

      var graftedOvertone = new PersistentTone();
      // The link is registered before any addTone on the new tone, because its calculateIntensity
      // looks up this order.
      this.intensityDependentOvertones.Add(graftedOvertone, overtoneOrder);
      graftedOvertone.intensityCalculationBaseTone = this;

      graftedOvertone.HasBeenOvertoneSplitByRequest = requestedSplit;

      for (int currHistIndex = sinceHistoryIndex; currHistIndex < this.history.Count; currHistIndex++)
      {
        var currHistEntry = history[currHistIndex];
        var currTone = currHistEntry.Tone;
        //calculate the intensity contribution for the overtone with the intensity contribution and harmonic weights
        var newTone = new Tone();

        // Recomputed after the new overtone is registered, so harmonics at multiples of its order
        // are now excluded.
        currHistEntry.Intensity = this.calculateIntensityWithoutOvertones(currHistEntry.Tone);
        if (requestedSplit)
        {
          // A requested split scales the intensity further by 1 − 1/order, e.g. halving it for
          // order 2 and keeping two thirds for order 3.
          currHistEntry.Intensity *= (1 - (1f / (float)overtoneOrder));
        }

        // Starts at index 1, so Harmonics[0] is never taken. Orders divisible by overtoneOrder are
        // renumbered, e.g. 2, 4, 6 become 1, 2, 3 for order 2.
        for (int harmNum = 1; harmNum < currTone.Harmonics.Count; harmNum++)
        {
          int harmonicOrder = currTone.Harmonics[harmNum].Order;
          if (harmonicOrder % overtoneOrder != 0)
          {
            continue;
          }

          //calculate the overtone intensity
          var harmonic = currTone.Harmonics[harmNum];
          var newHarmonic = new Harmonic(harmonic.Peak, harmonicOrder / overtoneOrder, 0);
          newTone.addHarmonic(newHarmonic);
        }
        if (newTone.Harmonics.Count > 0)
        {
          newTone.calculateAllCharacteristicsFromHarmonics();
          if (newTone.Harmonics.Count > 0)
          {
             graftedOvertone.addTone(currHistEntry.Timestamp, newTone);
          }
        }
      }

      // Returns null when no frame yielded any overtone harmonics.
      if (graftedOvertone.history.Count == 0)
      {
        return null;
      }
      else
      {
        return graftedOvertone;
      }
    }

    #region IComparer Members

    /// <summary>
    /// Orders tones by the start byte of their oldest entry, regardless of the instance it is
    /// called on; an empty tone throws.
    /// </summary>
    public int Compare(PersistentTone x, PersistentTone y)
    {
      if (x.Oldest.Timestamp.startByte > y.Oldest.Timestamp.startByte)
      {
        return 1;
      }

      if (x.Oldest.Timestamp.startByte < y.Oldest.Timestamp.startByte)
      {
        return -1;
      }

      return 0;
    }

    #endregion

    /// <summary>
    ///   This method should cause (indirectly) this persistent tone being removed from memory.
    /// </summary>
    public void Dispose()
    {
      // Removes the references to this tone held by its tones, its overtones and its base tone;
      // its own lists and fields are left as they are.
      foreach (PersistentToneEntry currEntry in this.history)
      {
        currEntry.Tone.Parent = null;
      }

      foreach (KeyValuePair<PersistentTone, int> pair in this.intensityDependentOvertones)
      {
        pair.Key.intensityCalculationBaseTone = null;
      }

      if (this.intensityCalculationBaseTone != null)
      {        
        this.intensityCalculationBaseTone.intensityDependentOvertones.Remove(this);
      }
    }

    /// <summary>
    /// The 00.00 format pads to two integer digits, e.g. 5.3 becomes 05.30. Frequency and
    /// FractionalKey throw on an empty tone.
    /// </summary>
    public override string ToString()
    {
      return
            "ID: " + this.id.ToString() +
            "; aStartTimeMs: " + string.Format("{0:00.00}", this.alternativeStartTimeMs) +
            "; endTimeMs: " + string.Format("{0:00.00}", this.endTimeMs) +
            "; FractionalKey: " + string.Format("{0:00.00}", this.FractionalKey) +
            "; Frequ: " + string.Format("{0:00.00}", this.Frequency) +
            "; TotalQualitySum: " + string.Format("{0:00.00}", this.TotalQualitySum);
    }
  }
}
