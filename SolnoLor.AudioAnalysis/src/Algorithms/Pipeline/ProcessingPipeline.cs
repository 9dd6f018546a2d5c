/*
 * Runs each audio chunk through five stages: FFT, peak finding, tone finding, history updating and
 * score following. Each stage runs on its own task and the stages are linked by BlockingCell
 * buffers. Each stage pushes its output to the next buffer and posts a DelegateData notice to
 * delegateDataList. The history stage also refreshes the valid-tone snapshot that the tone-finding
 * stage reads on later frames. abort_ aborts all five buffers and waits until every worker has
 * caught OperationCanceledException and reported in. It then clears notices and buffers and
 * releases the workers.
 */
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Threading;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace SolnoLor.AudioAnalysis.Algorithms.Pipeline
{
  public class ProcessingPipeline : AbstractProcessingPipeline, IDisposable
  {
    // Buffers
    private BlockingCell<short[]> audioDataInputBuffer = new BlockingCell<short[]>();
    /// <summary>
    /// Hand-off from the FFT stage to peak finding. recalculateLastSpectrum also pushes here.
    /// </summary>
    private BlockingCell<ToneFindingPipelineData> peakFinderInputBuffer = new BlockingCell<ToneFindingPipelineData>();
    private BlockingCell<ToneFindingPipelineData> toneFinderInputBuffer = new BlockingCell<ToneFindingPipelineData>();
    private BlockingCell<ToneFindingPipelineData> historyMakerInputBuffer = new BlockingCell<ToneFindingPipelineData>();
    /// <summary>
    /// Carries the validated time step and its pipeline data from history updating to score
    /// following.
    /// </summary>
    private BlockingCell<KeyValuePair<TimeStepEntry, ToneFindingPipelineData>> scoreFollowerInputBuffer = new BlockingCell<KeyValuePair<TimeStepEntry, ToneFindingPipelineData>>();
    /// <summary>
    /// Gate that the FFT stage checks before each chunk. It starts set, so processing begins at
    /// once.
    /// </summary>
    private EventWaitHandle shallProcess = new EventWaitHandle(true, EventResetMode.ManualReset);
    /// <summary>
    /// Written by the history stage and read by the tone-finding stage on another task. Each frame
    /// replaces it with a new list instead of editing it.
    /// </summary>
    private List<ReducedPersistentToneEntry> copyOfCurrentlyValidTonesList = new List<ReducedPersistentToneEntry>();
    private int abortCount = 0;
    /// <summary>
    /// Counts the five started tasks. abort_ waits until abortCount reaches it.
    /// </summary>
    private int threadCount = 0;
    private readonly object abortCountLockObject = new object();
    private EventWaitHandle allThreadsAborted = new EventWaitHandle(false, EventResetMode.ManualReset);
    private EventWaitHandle reActivateThreads = new EventWaitHandle(false, EventResetMode.ManualReset);
    /// <summary>
    /// Latest FFT output, replayed by recalculateLastSpectrum.
    /// </summary>
    private ToneFindingPipelineData lastFftOutputData;
    // methods
    public ProcessingPipeline() {
      // Each stage runs as a task. threadCount is raised once per start, so abort_ knows how many
      // reports to wait for.
      Task fftUnit = new Task(this.fftCalculationUnit);
      fftUnit.Start();
      threadCount++;
      Task peakFinding = new Task(this.peakFindingUnit);
      peakFinding.Start();
      threadCount++;
      Task toneFinding = new Task(this.toneFindingUnit);
      toneFinding.Start();
      threadCount++;
      Task historyUpdating = new Task(this.historyUpdatingUnit);
      historyUpdating.Start();
      threadCount++;
      Task scoreFollowingUpdate = new Task(this.scoreFollowingUpdateUnit);
      scoreFollowingUpdate.Start();
      threadCount++;
    }
    public override void audioSourceDataReceived(short[] audioData) {
      // Chunks carry no timestamp here. The FFT stage builds its frame with null timestamp fields.
      this.audioDataInputBuffer.push(audioData);
      this.delegateDataList.add(new DelegateData(DelegateEnum.AudioChunkReceivedFinished, audioData));
    }
    protected override void abort_() {
      // The count and events are reset before the buffers are aborted, so a set event left over
      // from an earlier abort cannot release abort_ or the workers early.
      abortCount = 0;
      this.allThreadsAborted.Reset();
      this.reActivateThreads.Reset();
      this.audioDataInputBuffer.abort();
      this.peakFinderInputBuffer.abort();
      this.toneFinderInputBuffer.abort();
      this.historyMakerInputBuffer.abort();
      this.scoreFollowerInputBuffer.abort();
      // Workers report only from their OperationCanceledException handlers, so this returns once
      // all five have been cancelled out of take.
      this.allThreadsAborted.WaitOne();
      // Pending notices and queued frames are dropped before the workers are released.
      this.delegateDataList.clear();
      this.audioDataInputBuffer.reset();
      this.peakFinderInputBuffer.reset();
      this.toneFinderInputBuffer.reset();
      this.historyMakerInputBuffer.reset();
      this.scoreFollowerInputBuffer.reset();
      this.reActivateThreads.Set();
    }
    public override void recalculateLastSpectrum() {
      // Replays the last FFT frame from peak finding onward.
      if (lastFftOutputData != null)
        this.peakFinderInputBuffer.push(lastFftOutputData);
    }
    /// <summary>
    /// The worker that brings abortCount up to threadCount sets allThreadsAborted.
    /// </summary>
    private void updateAbortCount() {
      lock (abortCountLockObject) {
        abortCount++;
        if (abortCount >= threadCount) this.allThreadsAborted.Set();
      }
    }
    private void fftCalculationUnit() { // beginn of the pipeline           
      while (processing) {
        // Waits while shallProcess is reset. Only this stage is gated, so the later stages still
        // drain frames that are already queued.
        this.shallProcess.WaitOne();
        try {
          var audioData = this.audioDataInputBuffer.take();
          float[] complex;
          float[] transformedPhase;
          float[] transformedMagnitude;
          core.calculateFFT(audioData, out transformedMagnitude, out transformedPhase, out complex); //background operation
          // The time axis spans the window in milliseconds, for example 1000/44100*2047 ≈ 46.4 ms
          // for a 2048-sample window at 44100 Hz.
          var audioAmpData = new EvenlySpacedDataObject(complex, 0, (1000.0f / (float)core.Parameters.SamplingFrequency.Value) * (float)(core.Parameters.SampleWindowSize.Value - 1u));
          // The frequency axis runs from 0 to half the sampling rate.
          var frequencyData = new EvenlySpacedDataObject(transformedMagnitude, 0, ((float)core.Parameters.SamplingFrequency.Value) / 2.0f);
          var transformedPhaseData = new EvenlySpacedDataObject(transformedPhase, 0, frequencyData.getMaxUnitValue());
          var signal = new SignalData(audioAmpData, frequencyData, transformedPhaseData);
          // Cloned, so later frames written into the peak finder's buffer do not change this
          // frame's test data.
          signal.TestData1 = new EvenlySpacedDataObject((float[])core.PeakFinder.averageDerivativeBuffer.Clone(), 0, frequencyData.getMaxUnitValue());
          // The timestamp and delay-revised time stay null in this pipeline.
          var pp = new ToneFindingPipelineData(null, null, signal);
          this.peakFinderInputBuffer.push(pp);
          this.delegateDataList.add(new DelegateData(DelegateEnum.FftCalculationUnitFinished, pp));
          lastFftOutputData = pp;
        } catch (System.OperationCanceledException e) {
          //when audio source stopped        
          this.updateAbortCount();
          // After reporting in, the worker waits here until abort_ has reset the buffers, then
          // goes on with its loop.
          this.reActivateThreads.WaitOne();
        } catch (Exception e) {
          // Other failures are logged and the loop moves on to the next chunk.
          MethodBase methodInfo = MethodBase.GetCurrentMethod();
          Logger.DefaultLogger.logError(LogLevel.ERROR, methodInfo.DeclaringType.Name + ": " + methodInfo.Name, e);
        }
      }
    } //fftCalculationUnit
    private void peakFindingUnit() { //operates on audio datat
      while (processing) {
        try {
          var audioWithSpectrum = this.peakFinderInputBuffer.take();
          // Attaches the core's current intensity lookup before peak finding.
          audioWithSpectrum.IntensityFFT = core.IntensityLookupFourierTransform;
          core.PeakFinder.findFFTPeaks(ref audioWithSpectrum);
          this.toneFinderInputBuffer.push(audioWithSpectrum);
          this.delegateDataList.add(new DelegateData(DelegateEnum.PeakFindingUnitFinished, audioWithSpectrum));
        } catch (System.OperationCanceledException e) {
          //when audio source stopped
          this.updateAbortCount();
          this.reActivateThreads.WaitOne();
        } catch (Exception e) {
          MethodBase methodInfo = MethodBase.GetCurrentMethod();
          Logger.DefaultLogger.logError(LogLevel.ERROR, methodInfo.DeclaringType.Name + ": " + methodInfo.Name, e);
        }
      }
    }
    private void toneFindingUnit() {
      while (processing) {
        try {
          var audioData = this.toneFinderInputBuffer.take();
          // Reads the snapshot most recently published by the history stage. It can lag behind
          // frames that are still in the pipeline.
          core.ToneFinder.findTones(ref audioData, copyOfCurrentlyValidTonesList);
          this.historyMakerInputBuffer.push(audioData);
          this.delegateDataList.add(new DelegateData(DelegateEnum.ToneFindingUnitFinished, audioData));
        } catch (System.OperationCanceledException e) {
          this.updateAbortCount();
          this.reActivateThreads.WaitOne();
        } catch (Exception e) {
          MethodBase methodInfo = MethodBase.GetCurrentMethod();
          Logger.DefaultLogger.logError(LogLevel.ERROR, methodInfo.DeclaringType.Name + ": " + methodInfo.Name, e);
        }
      }
    }
    private void historyUpdatingUnit() {
      while (processing) {
        try {
          //Phase3: Manage History List
          var audioDataWTones = historyMakerInputBuffer.take();
          core.HistoryMaker.updateHistory(ref audioDataWTones, 0);

          // Follow
          AudioTimestamp validatedTimestamp;
          List<PersistentTone> validatedToneList;
          ToneFindingPipelineData validatedPipelineData;
          // A new list is built and then assigned in one step, so the tone-finding task never sees
          // a half-filled list.
          var tempTonesList = new List<ReducedPersistentToneEntry>();
          foreach (PersistentTone t in core.HistoryMaker.getCurrentlyValidTones()) tempTonesList.Add(new ReducedPersistentToneEntry(t.Newest, t));
          copyOfCurrentlyValidTonesList = tempTonesList;

          core.HistoryMaker.getValidatedTones(out validatedTimestamp, out validatedToneList, out validatedPipelineData);
          // Queued for every frame, whatever getValidatedTones returned.
          this.scoreFollowerInputBuffer.push(new KeyValuePair<TimeStepEntry, ToneFindingPipelineData>(new TimeStepEntry(validatedTimestamp, validatedToneList), validatedPipelineData));
          //Finished
          this.delegateDataList.add(new DelegateData(DelegateEnum.HistoryUpdatingUnitFinished, core.HistoryMaker));
          // The second notice pairs this frame with the newest history entry.
          this.delegateDataList.add(new DelegateData(audioDataWTones, core.HistoryMaker.History.Last));
        } catch (System.OperationCanceledException e) {
          //when audio source stopped
          this.updateAbortCount();
          this.reActivateThreads.WaitOne();
        } catch (Exception e) {
          MethodBase methodInfo = MethodBase.GetCurrentMethod();
          Logger.DefaultLogger.logError(LogLevel.ERROR, methodInfo.DeclaringType.Name + ": " + methodInfo.Name, e);
        }
      }
    }
    private void scoreFollowingUpdateUnit() {
      while (processing) {
        try {
          KeyValuePair<TimeStepEntry, ToneFindingPipelineData> followerinput = this.scoreFollowerInputBuffer.take();
          // When no score follower is set, frames are taken and dropped and no notice is posted
          // for them.
          if (core.ScoreFollower != null) {
            core.ScoreFollower.findScorePosition(followerinput.Key, followerinput.Value);
            this.delegateDataList.add(new DelegateData(DelegateEnum.ScoreFollowingUpdateUnitFinished, followerinput.Key));
          }
        } catch (System.OperationCanceledException e) {
          //when audio source stopped
          this.updateAbortCount();
          this.reActivateThreads.WaitOne();
        } catch (Exception e) {
          MethodBase methodInfo = MethodBase.GetCurrentMethod();
          Logger.DefaultLogger.logError(LogLevel.ERROR, methodInfo.DeclaringType.Name + ": " + methodInfo.Name, e);
        }
      }
    }
  }
}
