/*
 * Collects the tunable values of the audio analysis and score following as Parameter<T> fields,
 * each constructed with a default and a settings path. The constructor appends every field to
 * ParameterList, and that list rather than the fields is what other code walks: ParametersLoader
 * overwrites each entry from settings, copy pairs two instances entry by entry, and the
 * permutators sweep selected entries. Static members sit outside the list, so loading and copying
 * never change them.
 */
using SolnoLor.Common.Logging;
using System;
using System.Collections.Generic;

namespace SolnoLor.Common.Parametrization
{
    public class Parameters
    {
        // global general
        public Parameter<int> MaxPolyphonTones;
        /// <summary>
        /// Defaults 24 and 84 span 61 values when both ends are counted.
        /// </summary>
        public Parameter<int> LowestKey;
        public Parameter<int> HighestKey;
        /// <summary>
        /// The SampleWindowSize default of 4096 equals four ChunkSize defaults of 1024; if both
        /// count samples at the 22050 SamplingFrequency default, a window lasts about 186 ms (4096
        /// / 22050) and a chunk about 46 ms.
        /// </summary>
        public Parameter<uint> SampleWindowSize;
        public Parameter<uint> ChunkSize;
        public Parameter<uint> SamplingFrequency;

        // PeakFinder
        public Parameter<int> PeakFinder_LowFrequencyLimit;
        public Parameter<int> PeakFinder_HighFrequencyLimit;
        public Parameter<float> PeakFinder_Threshold;
        /// <summary>
        /// The default 31 is odd, giving a centre element with 15 on each side.
        /// </summary>
        public Parameter<int> PeakFinder_KernelSize;

        // ToneFinder
        public Parameter<float> ConfirmTonesFromPeaks_MinRelativeConfidence;
        public Parameter<float> ConfirmTonesFromPeaks_MaxRelativeQueriedPeaksAmount;
        public Parameter<float> ConfirmPTonesFromTones_RelMatchingThreshold;
        /// <summary>
        /// Its settings path sits directly under ToneFinder, not under ConfirmTonesFromPeaks like
        /// the three before it.
        /// </summary>
        public Parameter<float> ToneQualityThreshold;

        // History
        public Parameter<UInt64> History_PToneSurvivalTimeWithoutUpdate;
        /// <summary>
        /// Both History values are UInt64, and their settings paths end in Ms although the field
        /// names do not.
        /// </summary>
        public Parameter<UInt64> History_minToneLength;

        // Splitting
        public Parameter<int> Splitting_minWinningCount;
        /// <summary>
        /// Its default is 0.6f * 18, i.e. 10.8.
        /// </summary>
        public Parameter<float> Splitting_Factor;

        // NoteOnFinder
        public Parameter<double> NoteOnFinder_LookbackTimeMs;
        public Parameter<double> NoteOnFinder_IgnoreDurationMs;

        public Parameter<float> NoteOnFinder_SingleHarmonicRiseDetectionThreshold;
        /// <summary>
        /// Both intensity thresholds default to 0.5, twice the 0.25 default of the single-harmonic
        /// threshold.
        /// </summary>
        public Parameter<float> NoteOnFinder_IntensityRiseThreshold;
        public Parameter<float> NoteOnFinder_OvertoneIntensityRiseThreshold;

        // WeakTones
        public Parameter<float> WeakTones_MaxHolesToCompleteLengthRatio;
        /// <summary>
        /// The WeakTones defaults are 0.4 for the hole ratio and 0.85 and 0.45 for the two minimum
        /// qualities.
        /// </summary>
        public Parameter<float> WeakTones_MinHarmonicMatchQuality;
        public Parameter<float> WeakTones_MinCombQuality;

        // Eating
        public Parameter<double> Eating_ToneToEatMinDurationMs;
        /// <summary>
        /// Defaults of 100 and 600 leave a gap of 500 between the minimum and maximum duration.
        /// </summary>
        public Parameter<double> Eating_ToneToEatMaxDurationMs;

        public Parameter<double> Eating_MaxToneToEatBeforeEaterLifetimeMs;

        /// <summary>
        /// Unlike the other Eating durations, neither this name nor its path carries Ms; its
        /// default is 100.
        /// </summary>
        public Parameter<double> Eating_ConcurrentStartIntervalForEating;

        public Parameter<float> Eating_RelativeQualityThreshold;

        /// <summary>
        /// Its float default is 2, while the other relative Eating thresholds default to 0.1.
        /// </summary>
        public Parameter<float> Eating_MinRelToneQualityToNotEat;
        public Parameter<float> Eating_MinRelativeUnionLength;

        // ScoreFollower
        public Parameter<float> ScoreFollowing_ExpectedToPersistentTonesMatchRatio; //Verhältnis wieviele noten eines notenentries erkannt werden müssen
        /// <summary>
        /// Defaults are 3 and 20 for the counts and 0.3 for the ratio.
        /// </summary>
        public Parameter<int> ScoreFollowing_MinPositionConfirmCount; 
        public Parameter<int> ScoreFollowing_MaxPositionConfirmCount;
        public Parameter<float> ScoreFollowing_MinPositionConfirmCountRatio;

        /// <summary>
        /// Its settings path has an extra PlaybackSpeedCalculator segment, so a settings file must
        /// nest it one level deeper than its ScoreFollower siblings.
        /// </summary>
        public Parameter<int> ScoreFollowing_MaxNumberOfTonesForPositionUpdate;

        //Capability - tracking lost
        public Parameter<int> ScoreFollowing_NumConsecutivelyMissedEntriesForSearchModeSwitch;
        /// <summary>
        /// Search mode defaults: 3 missed entries, 5 entries to end either search mode, and a width
        /// of 10, or 5 measures.
        /// </summary>
        public Parameter<int> ScoreFollowing_NumEntriesToEndSearchMode;
        public Parameter<int> ScoreFollowing_NumEntriesToEndKeyShiftSearchMode; // ergänzt für den KeyShift
        public Parameter<int> ScoreFollowing_MaxSearchWidth;
        public Parameter<float> ScoreFollowing_MaxSearchWidthInMeasures;

        /// <summary>
        /// UInt64 with default 300; unlike the History paths, its path carries no unit.
        /// </summary>
        public Parameter<UInt64> ScoreFollowing_LookbackTime;

        /// <summary>
        /// The only bool entry: ParametersLoader logs when it is missing, and IncrementingParameter
        /// has no bool branch, so it can be loaded but not swept.
        /// </summary>
        public Parameter<bool> ScoreFollowing_AllowKeyShift;

        //Instructions and Impact
        public Parameter<float> ScoreFollowing_DynamicInstructionsImpact;
        /// <summary>
        /// Defaults are 0.6 and 1.0.
        /// </summary>
        public Parameter<float> ScoreFollowing_TempoInstructionsImpact;

        //list that controls all Parameter. Changes to any Parameter should also update this list(as in constructor).
        public List<IParameter> ParameterList { get; private set; }

        public static readonly string practiceBirdServerAddress = "https://app-server-dev.example/api";

        /// <summary>
        /// These are static readonly, so they are shared by all instances and fixed once the type
        /// is initialised; because they are not in ParameterList, settings and copy leave them
        /// alone.
        /// </summary>
        public static readonly double halftoneDownRatio = 0.944;
        public static readonly double halftoneUpRatio = 1.06;
        public static readonly double quartertoneDownRatio = 0.97;
        public static readonly double quartertoneUpRatio = 1.03;

        /// <summary>
        /// Builds the 47 entries, adding each one right after creating it, so list order is
        /// construction order. Every instance runs the same sequence, which gives any two
        /// Parameters lists equal length and matching positions; copy depends on that. A field that
        /// is constructed but not added would keep its default, since loading and copying go
        /// through the list only.
        /// </summary>
        public Parameters()
        {
            ParameterList = new List<IParameter>();

            MaxPolyphonTones = new Parameter<int>(8, "AudioAnalysis/General/MaxPolyphonTones");
            ParameterList.Add(MaxPolyphonTones);
            LowestKey = new Parameter<int>(24, "AudioAnalysis/General/LowestKey");
            ParameterList.Add(LowestKey);
            HighestKey = new Parameter<int>(84, "AudioAnalysis/General/HighestKey");
            ParameterList.Add(HighestKey);
            SampleWindowSize = new Parameter<uint>(4096u, "AudioAnalysis/General/SampleWindowSize");
            ParameterList.Add(SampleWindowSize);
            ChunkSize = new Parameter<uint>(1024, "AudioAnalysis/General/ChunkSize");
            ParameterList.Add(ChunkSize);
            SamplingFrequency = new Parameter<uint>(22050, "AudioAnalysis/General/SamplingFrequency");
            ParameterList.Add(SamplingFrequency);

            PeakFinder_LowFrequencyLimit = new Parameter<int>(70, "AudioAnalysis/PeakFinder/LowFrequencyLimit");
            ParameterList.Add(PeakFinder_LowFrequencyLimit);
            PeakFinder_HighFrequencyLimit = new Parameter<int>(5000, "AudioAnalysis/PeakFinder/HighFrequencyLimit");
            ParameterList.Add(PeakFinder_HighFrequencyLimit);
            // Int literals such as 400 here and 5000 for ToneQualityThreshold convert implicitly
            // to float defaults.
            PeakFinder_Threshold = new Parameter<float>(400, "AudioAnalysis/PeakFinder/Threshold");
            ParameterList.Add(PeakFinder_Threshold);
            PeakFinder_KernelSize = new Parameter<int>(31, "AudioAnalysis/PeakFinder/KernelSize");
            ParameterList.Add(PeakFinder_KernelSize);

            ConfirmTonesFromPeaks_MinRelativeConfidence = new Parameter<float>(0.5f, "AudioAnalysis/ToneFinder/ConfirmTonesFromPeaks/MinRelativeConfidence");
            ParameterList.Add(ConfirmTonesFromPeaks_MinRelativeConfidence);
            ConfirmTonesFromPeaks_MaxRelativeQueriedPeaksAmount = new Parameter<float>(0.4f, "AudioAnalysis/ToneFinder/ConfirmTonesFromPeaks/MaxRelativeQueriedPeaksAmount");
            ParameterList.Add(ConfirmTonesFromPeaks_MaxRelativeQueriedPeaksAmount);
            ConfirmPTonesFromTones_RelMatchingThreshold = new Parameter<float>(0.5f, "AudioAnalysis/ToneFinder/ConfirmTonesFromPeaks/RelMatchingThreshold");
            ParameterList.Add(ConfirmPTonesFromTones_RelMatchingThreshold);
            ToneQualityThreshold = new Parameter<float>(5000, "AudioAnalysis/ToneFinder/ToneQualityThreshold");
            ParameterList.Add(ToneQualityThreshold);

            // UInt64.Parse("180") yields the same 180 as a literal would; likewise 60 below and
            // 300 for ScoreFollowing_LookbackTime.
            History_PToneSurvivalTimeWithoutUpdate = new Parameter<UInt64>(UInt64.Parse("180"), "AudioAnalysis/HistoryMaker/History/PToneSurvivalTimeWithoutUpdateMs");
            ParameterList.Add(History_PToneSurvivalTimeWithoutUpdate);
            History_minToneLength = new Parameter<UInt64>(UInt64.Parse("60"), "AudioAnalysis/HistoryMaker/History/minToneLengthMs");
            ParameterList.Add(History_minToneLength);

            Splitting_minWinningCount = new Parameter<int>(3, "AudioAnalysis/HistoryMaker/Splitting/minWinningCount");
            ParameterList.Add(Splitting_minWinningCount);
            Splitting_Factor = new Parameter<float>(0.6f * 18, "AudioAnalysis/HistoryMaker/Splitting/Factor");
            ParameterList.Add(Splitting_Factor);

            // The sums evaluate to 325 here and 175 for IgnoreDurationMs, stored as double.
            NoteOnFinder_LookbackTimeMs = new Parameter<double>(250 + 75, "AudioAnalysis/HistoryMaker/NoteOnFinder/LookbackTimeMs");
            ParameterList.Add(NoteOnFinder_LookbackTimeMs);
            NoteOnFinder_IgnoreDurationMs = new Parameter<double>(125 + 50, "AudioAnalysis/HistoryMaker/NoteOnFinder/IgnoreDurationMs");
            ParameterList.Add(NoteOnFinder_IgnoreDurationMs);

            NoteOnFinder_SingleHarmonicRiseDetectionThreshold = new Parameter<float>(0.25f, "AudioAnalysis/HistoryMaker/NoteOnFinder/SingleHarmonicRiseDetectionThreshold");
            ParameterList.Add(NoteOnFinder_SingleHarmonicRiseDetectionThreshold);
            NoteOnFinder_IntensityRiseThreshold = new Parameter<float>(0.5f, "AudioAnalysis/HistoryMaker/NoteOnFinder/IntensityRiseThreshold");
            ParameterList.Add(NoteOnFinder_IntensityRiseThreshold);
            NoteOnFinder_OvertoneIntensityRiseThreshold = new Parameter<float>(0.5f, "AudioAnalysis/HistoryMaker/NoteOnFinder/OvertoneIntensityRiseThreshold");
            ParameterList.Add(NoteOnFinder_OvertoneIntensityRiseThreshold);

            WeakTones_MaxHolesToCompleteLengthRatio = new Parameter<float>(0.4f, "AudioAnalysis/HistoryMaker/WeakTones/MaxHolesToCompleteLengthRatio");
            ParameterList.Add(WeakTones_MaxHolesToCompleteLengthRatio);
            WeakTones_MinHarmonicMatchQuality = new Parameter<float>(0.85f, "AudioAnalysis/HistoryMaker/WeakTones/MinHarmonicMatchQuality");
            ParameterList.Add(WeakTones_MinHarmonicMatchQuality);
            WeakTones_MinCombQuality = new Parameter<float>(0.45f, "AudioAnalysis/HistoryMaker/WeakTones/MinCombQuality");
            ParameterList.Add(WeakTones_MinCombQuality);

            Eating_ToneToEatMinDurationMs = new Parameter<double>(100, "AudioAnalysis/HistoryMaker/Eating/ToneToEatMinDurationMs");
            ParameterList.Add(Eating_ToneToEatMinDurationMs);
            Eating_ToneToEatMaxDurationMs = new Parameter<double>(600, "AudioAnalysis/HistoryMaker/Eating/ToneToEatMaxDurationMs");
            ParameterList.Add(Eating_ToneToEatMaxDurationMs);
            Eating_MaxToneToEatBeforeEaterLifetimeMs = new Parameter<double>(800, "AudioAnalysis/HistoryMaker/Eating/MaxToneToEatBeforeEaterLifetimeMs");
            ParameterList.Add(Eating_MaxToneToEatBeforeEaterLifetimeMs);
            Eating_ConcurrentStartIntervalForEating = new Parameter<double>(100, "AudioAnalysis/HistoryMaker/Eating/ConcurrentStartIntervalForEating");
            ParameterList.Add(Eating_ConcurrentStartIntervalForEating);
            Eating_RelativeQualityThreshold = new Parameter<float>(0.1f, "AudioAnalysis/HistoryMaker/Eating/RelativeQualityThreshold");
            ParameterList.Add(Eating_RelativeQualityThreshold);
            Eating_MinRelToneQualityToNotEat = new Parameter<float>(2, "AudioAnalysis/HistoryMaker/Eating/MinRelToneQualityToNotEat");
            ParameterList.Add(Eating_MinRelToneQualityToNotEat);
            Eating_MinRelativeUnionLength = new Parameter<float>(0.1f, "AudioAnalysis/HistoryMaker/Eating/MinRelativeUnionLength");
            ParameterList.Add(Eating_MinRelativeUnionLength);

            ScoreFollowing_ExpectedToPersistentTonesMatchRatio = new Parameter<float>(0.3f, "AudioAnalysis/ScoreFollower/ExpectedToPersistentTonesMatchRatio");
            ParameterList.Add(ScoreFollowing_ExpectedToPersistentTonesMatchRatio);
            ScoreFollowing_MinPositionConfirmCount = new Parameter<int>(3, "AudioAnalysis/ScoreFollower/MinPositionConfirmCount");
            ParameterList.Add(ScoreFollowing_MinPositionConfirmCount);
            ScoreFollowing_MaxPositionConfirmCount = new Parameter<int>(20, "AudioAnalysis/ScoreFollower/MaxPositionConfirmCount");
            ParameterList.Add(ScoreFollowing_MaxPositionConfirmCount);
            ScoreFollowing_MinPositionConfirmCountRatio = new Parameter<float>(0.3f, "AudioAnalysis/ScoreFollower/MinPositionConfirmCountRatio");
            ParameterList.Add(ScoreFollowing_MinPositionConfirmCountRatio);
            ScoreFollowing_MaxNumberOfTonesForPositionUpdate = new Parameter<int>(5, "AudioAnalysis/ScoreFollower/PlaybackSpeedCalculator/MaxNumberOfTonesForPositionUpdate");
            ParameterList.Add(ScoreFollowing_MaxNumberOfTonesForPositionUpdate);
            ScoreFollowing_NumConsecutivelyMissedEntriesForSearchModeSwitch = new Parameter<int>(3, "AudioAnalysis/ScoreFollower/NumConsecutivelyMissedEntriesForSearchModeSwitch");
            ParameterList.Add(ScoreFollowing_NumConsecutivelyMissedEntriesForSearchModeSwitch);
            ScoreFollowing_NumEntriesToEndSearchMode = new Parameter<int>(5, "AudioAnalysis/ScoreFollower/NumEntriesToEndSearchMode");
            ParameterList.Add(ScoreFollowing_NumEntriesToEndSearchMode);
            ScoreFollowing_NumEntriesToEndKeyShiftSearchMode = new Parameter<int>(5, "AudioAnalysis/ScoreFollower/NumEntriesToEndKeyShiftSearchMode");
            ParameterList.Add(ScoreFollowing_NumEntriesToEndKeyShiftSearchMode);
            ScoreFollowing_MaxSearchWidth = new Parameter<int>(10, "AudioAnalysis/ScoreFollower/MaxSearchWidth");
            ParameterList.Add(ScoreFollowing_MaxSearchWidth);
            ScoreFollowing_MaxSearchWidthInMeasures = new Parameter<float>(5f, "AudioAnalysis/ScoreFollower/MaxSearchWidthInMeasures");
            ParameterList.Add(ScoreFollowing_MaxSearchWidthInMeasures);
            ScoreFollowing_LookbackTime = new Parameter<UInt64>(UInt64.Parse("300"), "AudioAnalysis/ScoreFollower/LookbackTime");
            ParameterList.Add(ScoreFollowing_LookbackTime);

            // The default is true, so this stays on unless a loaded value is false.
            ScoreFollowing_AllowKeyShift = new Parameter<bool>(true, "AudioAnalysis/ScoreFollower/AllowKeyShift");
            ParameterList.Add(ScoreFollowing_AllowKeyShift);

            ScoreFollowing_DynamicInstructionsImpact = new Parameter<float>(0.6f, "AudioAnalysis/ScoreFollower/DynamicInstructionsImpact");
            ParameterList.Add(ScoreFollowing_DynamicInstructionsImpact);
            ScoreFollowing_TempoInstructionsImpact = new Parameter<float>(1.0f, "AudioAnalysis/ScoreFollower/TempoInstructionsImpact");
            ParameterList.Add(ScoreFollowing_TempoInstructionsImpact);

        }

        /// <summary>
        /// Walks the source's entries by index and has each entry of this instance take its
        /// counterpart's value through copyValue; for example, index 0 is MaxPolyphonTones in both.
        /// Entries are updated in place rather than replaced, so the fields still point at the same
        /// objects afterwards.
        /// </summary>
        public void copy(Parameters copyFrom)
        {
            for (int i = 0; i < copyFrom.ParameterList.Count; i++)
            {
                ParameterList[i].copyValue(copyFrom.ParameterList[i]);
            }
        }

    }
}
