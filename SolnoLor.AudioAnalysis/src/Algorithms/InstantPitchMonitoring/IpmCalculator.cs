/*
 * Scores played tones against the expected ones, frame by frame. Each calculate call finds the
 * storage for the frame's sheet timestamp, re-arms tones the playhead has moved back into, adds up
 * signal and background energies, and appends a timestep sample to every currently expected tone.
 * Storages that the playhead has moved past since the previous call are then validated. Validation
 * runs an onset search through IpmRhythmValidator and derives pitch and timing scores and the
 * found times, and listeners receive each non-empty batch. EndReached validates whatever is left,
 * ignoring tone end times, and clears the enrolled position so a later calculate call begins a new
 * pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolnoLor.AudioAnalysis.Algorithms.ToneFinding;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.Collections;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Interfaces;

namespace SolnoLor.AudioAnalysis.Algorithms.InstantPitchMonitoring;

public class IpmCalculator : AbstractIpmCalculator
{
    private IpmRhythmValidator rhythmValidator;

    private List<IpmTone> lastExpectedQtones = new List<IpmTone>();

    private int minReachedPos = int.MaxValue;

    private int maxReachedPos = 0;

    private int maxValidatedPos = -1;

    /// <summary>
    /// Position from the previous calculate call; -1 means nothing is enrolled yet, or EndReached
    /// has already run.
    /// </summary>
    private int prevEnrolledPos = -1;

    private float minSpectralToneEnergyThresh = 7f;

    private float maxSpectralToneEnergyThresh = 30f;

    private PlaybackSettings playbackSettings = null;

    public IpmCalculator(List<IpmTonesTimestepStorage> expectedTones, Fraction extendToneLengthBy, Fraction startTime, Fraction endTime = null)
        : base(expectedTones, extendToneLengthBy, startTime, endTime)
    {
        rhythmValidator = new IpmRhythmValidator(extendToneLengthBy);
    }

    /// <summary>
    /// The playback settings are stored because validateTones uses them to convert found times into
    /// milliseconds.
    /// </summary>
    public override void calculate(ToneFindingPipelineData data, PlaybackSettings playbackSettings)
    {
        this.playbackSettings = playbackSettings;
        Fraction currentTimestamp = data.SheetTimestamp;
        int curPosition = GetCurrentPositionInExpectedTones(currentTimestamp, out var exceededLastPosition);
        minReachedPos = Math.Min(minReachedPos, curPosition);
        maxReachedPos = Math.Max(maxReachedPos, curPosition);
        if (curPosition < expectedTones.Count)
        {
            IpmTonesTimestepStorage curStorage = expectedTones[curPosition];
            curStorage.setCurrentlyExpectedTones(currentTimestamp);
            if (curStorage.IpmTones != null && curStorage.CurrentlyExpectedQTones.Count > 0)
            {
                resetAlreadyEvaluatedTones(currentTimestamp, curStorage);
                float spectralEnergy = calcSpectralEnergies(curStorage, data);
                // Length of one analysis step, expressed as a sheet-time duration, stored with
                // each timestep sample.
                Fraction timestepLength = playbackSettings.getDurationAsNoteDuration(data.Timestamp.incrementStepLengthMs, 1024);
                addToneEntries(curStorage, currentTimestamp, timestepLength, spectralEnergy);
            }
        }
        // Validates every storage from the previous position up to, but not including, the current
        // one. If the playhead moved backwards, curPosition is lower and the loop does nothing.
        if (prevEnrolledPos >= 0)
        {
            for (int i = prevEnrolledPos; i < curPosition; i++)
            {
                validateTonesAndNotifyListeners(expectedTones[i], data.SheetTimestamp);
            }
        }
        prevEnrolledPos = curPosition;
        if (maxValidatedPos < curPosition - 1)
        {
            maxValidatedPos = curPosition - 1;
        }
    }

    /// <summary>
    /// Clears validation for tones whose window, shifted earlier by extendToneLengthBy, contains
    /// the current time. For example, with Start 2, End 3 and an extension of 1/4, the window is
    /// [7/4, 11/4), so re-entering it after a jump back allows the tone to be scored again.
    /// </summary>
    private void resetAlreadyEvaluatedTones(Fraction actualTimestamp, IpmTonesTimestepStorage curStorage)
    {
        foreach (IpmTone entry in curStorage.IpmTones)
        {
            if (entry.HasBeenAlreadyBeenValidated && actualTimestamp >= Fraction.minus(entry.Start, extendToneLengthBy) && actualTimestamp < Fraction.minus(entry.End, extendToneLengthBy))
            {
                entry.reset();
            }
        }
    }

    /// <summary>
    /// With nothing enrolled there is nothing to flush; otherwise every storage from the last
    /// position through the furthest reached one, capped at the last index, is validated with
    /// endReached set.
    /// </summary>
    public override void EndReached()
    {
        if (prevEnrolledPos < 0)
        {
            return;
        }
        int max = Math.Min(expectedTones.Count - 1, maxReachedPos);
        for (int i = prevEnrolledPos; i <= max; i++)
        {
            validateTonesAndNotifyListeners(expectedTones[i], new Fraction(0, 1, 0, true), true);
        }
        // Resetting to -1 stops the next calculate call from validating storages against a stale
        // position.
        prevEnrolledPos = -1;
    }

    /// <summary>
    /// Listeners are called only when at least one tone was newly validated, because validateTones
    /// returns null otherwise.
    /// </summary>
    private List<IIpmTone> validateTonesAndNotifyListeners(IpmTonesTimestepStorage pastStorage, Fraction actualTimestamp, bool endReached = false)
    {
        List<IIpmTone> validatedTones = validateTones(pastStorage, actualTimestamp, endReached);
        if (IpmCalculationIterationFinished != null && validatedTones != null)
        {
            IpmCalculationIterationFinished(validatedTones, actualTimestamp);
        }
        return validatedTones;
    }

    /// <summary>
    /// Marks each eligible tone as validated at most once and scores it; returns null when no tone
    /// qualified.
    /// </summary>
    private List<IIpmTone> validateTones(IpmTonesTimestepStorage pastStorage, Fraction actualTimestamp, bool endReached = false)
    {
        if (pastStorage.IpmTones == null)
        {
            return null;
        }
        List<IIpmTone> result = null;
        foreach (IpmTone entry in pastStorage.IpmTones)
        {
            if (entry.BasicExpectedTone.StartTimestamp < startTime || (endTime != null && entry.BasicExpectedTone.StartTimestamp >= endTime))
            {
                continue;
            }
            // Tones that have not ended yet are deferred, unless the end of the pass forces them
            // through.
            if (actualTimestamp < entry.End && !endReached)
            {
                continue;
            }
            if (entry.HasBeenAlreadyBeenValidated)
            {
                continue;
            }
            entry.HasBeenAlreadyBeenValidated = true;
            // A tone that never received a sample gets zero pitch and timing scores.
            if (entry.TimestepValues.Count == 0)
            {
                entry.PitchScore = 0f;
                entry.TimingScore = 0f;
            }
            else
            {
                IpmRhythmValidator.OnsetSearchResult searchResult = rhythmValidator.validateIpmTone(entry);
                // With no onset found, the scores and found values are left unchanged.
                if (searchResult.HasOnset)
                {
                    float pitchDeviation = calcPitchDeviation(entry, searchResult);
                    entry.PitchScore = calcPitchScore(pitchDeviation);
                    entry.FoundPitchKey = (float)entry.ParentNote.HalfTone + pitchDeviation;
                    entry.TimingScore = searchResult.OnsetScore;
                    // Found start and end times are the expected start shifted by the timing
                    // error, and for the end also the note length, converted to milliseconds and
                    // then divided by 1000 to give seconds.
                    entry.FoundStartTime = (float)playbackSettings.getDurationInMilliseconds((double)(entry.Start.RealValue + searchResult.TimingError)) / 1000f;
                    entry.FoundEndTime = (float)playbackSettings.getDurationInMilliseconds((double)(entry.Start.RealValue + searchResult.TimingError + entry.ParentNote.Length.RealValue)) / 1000f;
                }
            }
            if (result == null)
            {
                result = new List<IIpmTone>();
            }
            result.Add(entry);
        }
        return result;
    }

    private void addToneEntries(IpmTonesTimestepStorage curStorage, Fraction currentTimestamp, Fraction timestepLength, float backGrEnergy)
    {
        foreach (IpmTone qtone in curStorage.CurrentlyExpectedQTones)
        {
            IpmTone.TimestepResult entry = new IpmTone.TimestepResult(currentTimestamp, timestepLength, qtone.CurrentSpectralSignal, qtone.CurrentPitchOffset);
            // Inserts the sample into the tone's TimestepValues so the list stays ordered.
            CollectionUtils.addSorted(qtone.TimestepValues, entry, entry, true);
        }
    }

    /// <summary>
    /// Adds the summed spectral signal of the current tones and the background energy to the
    /// running totals, and returns the background energy.
    /// </summary>
    private float calcSpectralEnergies(IpmTonesTimestepStorage curTones, ToneFindingPipelineData data)
    {
        float backGrEnergy = AbstractToneFinder.CalculateToneAndBgEnergy(data, curTones.CurrentlyExpectedQTones);
        float signalEnergy = curTones.CurrentlyExpectedQTones.Sum((IpmTone tone) => tone.CurrentSpectralSignal);
        SummedSignalEnergy += signalEnergy;
        SummedBgEnergy += backGrEnergy;
        return backGrEnergy;
    }

    /// <summary>
    /// Averages the pitch offset of samples from the onset up to the next possible onset, or up to
    /// onset plus the note's playback length when there is none. Samples are skipped when their
    /// spectral signal is not above half the onset's signal. For example, if the onset signal is
    /// 10, only samples above 5 count.
    /// </summary>
    private float calcPitchDeviation(IpmTone qtone, IpmRhythmValidator.OnsetSearchResult res)
    {
        List<IpmTone.TimestepResult> vs = qtone.TimestepValues;
        IpmTone.TimestepResult onsetResult = vs[res.OnsetIndex];
        float endTime = onsetResult.Timestamp.RealValue + qtone.ParentNote.PlaybackLength.RealValue;
        if (res.HasNextPossibleOnset)
        {
            endTime = vs[res.NextPossibleOnsetIndex].Timestamp.RealValue;
        }
        float summedPitchDeviation = 0f;
        int pitchCount = 0;
        float minSpectralSignal = onsetResult.SpectralSignal;
        for (int i = res.OnsetIndex; i < vs.Count; i++)
        {
            IpmTone.TimestepResult cur = vs[i];
            if (!(cur.Timestamp.RealValue > endTime))
            {
                if (cur.SpectralSignal > minSpectralSignal * 0.5f)
                {
                    summedPitchDeviation += cur.PitchOffset;
                    pitchCount++;
                }
                continue;
            }
            // Samples are in time order, so the first one past endTime ends the scan.
            break;
        }
        if (pitchCount == 0)
        {
            return 0f;
        }
        return summedPitchDeviation / (float)pitchCount;
    }

    /// <summary>
    /// Maps deviation linearly to a score: 0 gives 1, 0.35 gives 0.5, and 0.7 or more in either
    /// direction gives 0.
    /// </summary>
    private float calcPitchScore(float pitchDeviation)
    {
        return 1f - Math.Min(1f, Math.Abs(pitchDeviation) / 0.7f);
    }
}
