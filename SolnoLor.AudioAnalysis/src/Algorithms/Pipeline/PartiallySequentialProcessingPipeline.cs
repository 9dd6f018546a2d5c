/*
 * Runs audio chunks through three stages linked by BlockingCell buffers: a dedicated FFT thread, a
 * peak-finding task, and a last task that finds tones, updates the history, follows the score and
 * feeds the pitch monitor. audioSourceDataReceived stamps each chunk with a running sample range
 * and the timing source's delay-revised time, then queues it for the FFT stage. Each frame moves
 * from the FFT stage to peak finding and then to the last stage. After its work, each stage posts
 * a DelegateData notice to delegateDataList. abort_ aborts all three buffers and waits until every
 * live worker has reported in through its finally block. It then clears pending notices and
 * buffers and releases the workers to resume.
 */
using AudioAnalysis.Algorithms;
using AudioProcessing;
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
  public class PartiallySequentialProcessingPipeline: AbstractProcessingPipeline
  {
    // Buffers
    private BlockingCell<Tuple<short[], AudioTimestamp, Fraction>> audioDataInputBuffer = new BlockingCell<Tuple<short[], AudioTimestamp, Fraction>>();
    /// <summary>
    /// Hand-off from the FFT stage to peak finding. recalculateLastSpectrum also pushes here.
    /// </summary>
    private BlockingCell<ToneFindingPipelineData> peakFinderInputBuffer = new BlockingCell<ToneFindingPipelineData>();
    /// <summary>
    /// Hand-off from peak finding to the stage that finds tones, updates the history and follows
    /// the score.
    /// </summary>
    private BlockingCell<ToneFindingPipelineData> toneHistoryScoreInputBuffer = new BlockingCell<ToneFindingPipelineData>();
    private LowpassFilter lp;
    private HighpassFilter hp;
    private MonophoneAkfPitchDetector pitchDetector;
    /// <summary>
    /// Snapshot of the history's currently valid tones. It is rebuilt as a new list after each
    /// frame and passed to findTones on the next frame.
    /// </summary>
    private List<ReducedPersistentToneEntry> copyOfCurrentlyValidTonesList = new List<ReducedPersistentToneEntry>();
    /// <summary>
    /// Number of workers that have reported in during the current abort. It is guarded by
    /// abortCountLockObject together with threadCount.
    /// </summary>
    private int abortCount = 0;
    /// <summary>
    /// Number of live workers. The constructor raises it once per started worker, and each worker
    /// lowers it when it leaves its loop, so abort_ never waits on a worker that has already
    /// exited.
    /// </summary>
    private int threadCount = 0;
    private readonly object abortCountLockObject = new object();
    /// <summary>
    /// Set once abortCount reaches threadCount. abort_ blocks on it.
    /// </summary>
    private EventWaitHandle allThreadsAborted = new EventWaitHandle(false, EventResetMode.ManualReset);
    /// <summary>
    /// Workers park on this after reporting in. They are released together once abort_ has finished
    /// resetting.
    /// </summary>
    private EventWaitHandle reActivateThreads = new EventWaitHandle(false, EventResetMode.ManualReset);
    /// <summary>
    /// Running sample position used to build consecutive timestamps. For example, two 1024-sample
    /// chunks get the ranges 0–1024 and 1024–2048.
    /// </summary>
    private uint sampleCount = 0;
    /// <summary>
    /// Tells the workers' finally blocks to report in and wait. It is true only while abort_ is
    /// running.
    /// </summary>
    private bool aborting = false;
    /// <summary>
    /// Most recent FFT output, kept so recalculateLastSpectrum can rerun peak finding and the later
    /// stages without a new FFT.
    /// </summary>
    private ToneFindingPipelineData lastFftOutputData;
    // methods
    public PartiallySequentialProcessingPipeline() {
      // The FFT stage gets its own background thread, so it does not keep the process alive. The
      // other two stages run as tasks.
      Thread fftUnit = new Thread(new ThreadStart(this.fftCalculationUnit));
      fftUnit.IsBackground = true;
      fftUnit.Name = "PartiallySequentialProcessingPipeline_FFT";
      fftUnit.Start();
      threadCount++;
      Task peakFinding = new Task(this.peakFindingUnit);
      peakFinding.Start();
      threadCount++;
      Task toneHistoryScore = new Task(this.toneHistoryScoreFindingUnits);
      toneHistoryScore.Start();
      threadCount++;
    }
    public override void audioSourceDataReceived(short[] audioData) {
      // Read before the timestamp is built, so the chunk carries the delay-revised time that was
      // current when it arrived.
      Fraction newestInputAudioDelayRevisedTimestamp = timingSource.getCurrentAudioDelayRevisedTimestamp();
      // The range starts at the running sample position and ends one chunk length later.
      AudioTimestamp timestamp = new AudioTimestamp(sampleCount, sampleCount + (uint)audioData.Length, (uint)audioData.Length, core.Parameters.SamplingFrequency.Value, (ushort)2);
      sampleCount += (uint)audioData.Length;
      var inputTuple = new Tuple<short[], AudioTimestamp, Fraction>(audioData, timestamp, newestInputAudioDelayRevisedTimestamp); // important to create a new data object since a reference is passed which could be overwritten!
      this.audioDataInputBuffer.push(inputTuple);
      // The notice carries the same tuple that was queued for the FFT stage.
      this.delegateDataList.add(new DelegateData(DelegateEnum.AudioChunkReceivedFinished, inputTuple));
    }
    protected override void abort_() {
      // The count and both events are reset before any buffer is aborted, so a set event left over
      // from an earlier abort cannot release abort_ or a worker early.
      abortCount = 0;
      this.allThreadsAborted.Reset();
      this.reActivateThreads.Reset();
      // Set after the count and events are reset and before the buffers are aborted, so each
      // worker's finally block sees it and reports in.
      aborting = true;
      this.audioDataInputBuffer.abort();
      this.peakFinderInputBuffer.abort();
      this.toneHistoryScoreInputBuffer.abort();
      // Returns once every live worker has either reported through updateAbortCount or exited its
      // loop.
      this.allThreadsAborted.WaitOne();
      // Notices and buffered frames from before the abort are dropped before the workers resume.
      this.delegateDataList.clear();
      this.audioDataInputBuffer.reset();
      this.peakFinderInputBuffer.reset();
      this.toneHistoryScoreInputBuffer.reset();
      // Cleared before the workers are released, so their next finally blocks do not report in a
      // second time.
      this.aborting = false;
      this.reActivateThreads.Set();
    }
    public override void recalculateLastSpectrum() {
      if (lastFftOutputData != null) {
        // Queues the same object again, so peak finding runs on it anew and the later stages see
        // it a second time.
        this.peakFinderInputBuffer.push(lastFftOutputData);
      }
    }
    /// <summary>
    /// Each worker calls this from its finally block while aborting. The last one to report sets
    /// allThreadsAborted.
    /// </summary>
    private void updateAbortCount() {
      lock (abortCountLockObject) {
        abortCount++;
        if (abortCount >= threadCount) this.allThreadsAborted.Set();
      }
    }
    private void fftCalculationUnit() { // beginn of the pipeline           
      // Each pass turns one queued chunk into a ToneFindingPipelineData for peak finding.
      while (processing) {
        try {
          var inputTuple = this.audioDataInputBuffer.take();
          if (core == null) return;
          float[] complex;
          float[] transformedPhase;
          float[] transformedMagnitude;
          core.calculateFFT(inputTuple.Item1, out transformedMagnitude, out transformedPhase, out complex); //background operation
          var floatAudioData = Array.ConvertAll(inputTuple.Item1, x => (float)x);
          // The time axis spans the window in milliseconds. For example, at 44100 Hz with a
          // 2048-sample window it is 1000/44100*2047 ≈ 46.4 ms.
          var audioAmpData = new EvenlySpacedDataObject(floatAudioData, 0, (1000.0f / (float)core.Parameters.SamplingFrequency.Value) * (float)(core.Parameters.SampleWindowSize.Value - 1u));
          // Magnitude bins span from 0 up to half the sampling rate, for example 22050 Hz at 44100
          // Hz.
          var frequencyData = new EvenlySpacedDataObject(transformedMagnitude, 0, ((float)core.Parameters.SamplingFrequency.Value) / 2.0f);
          // Phase shares the magnitude's frequency range.
          var transformedPhaseData = new EvenlySpacedDataObject(transformedPhase, 0, frequencyData.getMaxUnitValue());
          var signal = new SignalData(audioAmpData, frequencyData, transformedPhaseData);
          var pp = new ToneFindingPipelineData(inputTuple.Item2, inputTuple.Item3, signal);
          this.peakFinderInputBuffer.push(pp);
          this.delegateDataList.add(new DelegateData(DelegateEnum.FftCalculationUnitFinished, pp));
          // Stored after the push, so recalculateLastSpectrum replays the latest frame.
          lastFftOutputData = pp;
        } catch (System.OperationCanceledException e) {
          // Cancellation is logged at ERROR level and other failures at WARN. In both cases the
          // loop goes on with the next chunk.
          MethodBase methodInfo = MethodBase.GetCurrentMethod();
          Logger.DefaultLogger.logError(LogLevel.ERROR, methodInfo.DeclaringType.Name + ": " + methodInfo.Name, e);
        } catch (Exception e) {
          MethodBase methodInfo = MethodBase.GetCurrentMethod();
          Logger.DefaultLogger.logError(LogLevel.WARN, methodInfo.DeclaringType.Name + ": " + methodInfo.Name, e);
        } finally {
          // Runs after every pass, including after an exception. While aborting, the worker
          // reports in and then waits until abort_ has reset the buffers.
          if (aborting) {
            this.updateAbortCount();
            this.reActivateThreads.WaitOne();
          }
        }
      }
      // On leaving the loop, the worker drops out of threadCount. If an abort is waiting and all
      // remaining workers have reported, it completes that abort.
      lock (abortCountLockObject) { threadCount--; if (aborting && abortCount >= threadCount) this.allThreadsAborted.Set(); }
    } //fftCalculationUnit
    private void peakFindingUnit() { //operates on audio datat
      while (processing) {
        try {
          var audioWithSpectrum = this.peakFinderInputBuffer.take();
          // Attaches the core's current intensity lookup before peak finding.
          audioWithSpectrum.IntensityFFT = core.IntensityLookupFourierTransform;
          core.PeakFinder.findFFTPeaks(ref audioWithSpectrum);
          // Cloned, so the peak finder's next frame does not overwrite the noise levels stored
          // with this frame.
          audioWithSpectrum.SignalData.TestData1 = new EvenlySpacedDataObject((float[])core.PeakFinder.noiseLevelBuffer.Clone(), 0, audioWithSpectrum.SignalData.Amplitude.getMaxUnitValue()); // Only for visualization purposes!
          this.toneHistoryScoreInputBuffer.push(audioWithSpectrum);
          this.delegateDataList.add(new DelegateData(DelegateEnum.PeakFindingUnitFinished, audioWithSpectrum));
        } catch (System.OperationCanceledException e) {
          MethodBase methodInfo = MethodBase.GetCurrentMethod();
          Logger.DefaultLogger.logError(LogLevel.ERROR, methodInfo.DeclaringType.Name + ": " + methodInfo.Name, e);
        } catch (Exception e) {
          MethodBase methodInfo = MethodBase.GetCurrentMethod();
          Logger.DefaultLogger.logError(LogLevel.WARN, methodInfo.DeclaringType.Name + ": " + methodInfo.Name, e);
        } finally {
          if (aborting) {
            this.updateAbortCount();
            this.reActivateThreads.WaitOne();
          }
        }
      }
      // Same exit bookkeeping as in the FFT stage.
      lock (abortCountLockObject) { threadCount--; if (aborting && abortCount >= threadCount) this.allThreadsAborted.Set(); }
    }
    private void toneHistoryScoreFindingUnits() {
      while (processing) {
        try {
          var audioData = this.toneHistoryScoreInputBuffer.take();
          // Uses the valid-tone snapshot that was built at the end of the previous frame.
          core.ToneFinder.findTones(ref audioData, copyOfCurrentlyValidTonesList);
          // Queued before the history update, so listeners get the found tones before the history
          // changes.
          this.delegateDataList.add(new DelegateData(DelegateEnum.ToneFindingUnitFinished, audioData));
          core.HistoryMaker.updateHistory(ref audioData, 0);
          this.core.MusicActivityDetector.update(audioData);
          // A fresh list is built and then swapped in, so the list passed to findTones is never
          // changed while it is in use.
          var tempTonesList = new List<ReducedPersistentToneEntry>();
          foreach (PersistentTone t in core.HistoryMaker.getCurrentlyValidTones()) tempTonesList.Add(new ReducedPersistentToneEntry(t.Newest, t));
          copyOfCurrentlyValidTonesList = tempTonesList;

          // Follow
          AudioTimestamp validatedTimestamp;
          List<PersistentTone> validatedToneList;
          ToneFindingPipelineData validatedPipelineData; //these values are only transitionally neccessary
          // The validated results may be null. The follower is called only when both the timestamp
          // and the pipeline data are present.
          core.HistoryMaker.getValidatedTones(out validatedTimestamp, out validatedToneList, out validatedPipelineData);

          this.delegateDataList.add(new DelegateData(DelegateEnum.HistoryUpdatingUnitFinished, core.HistoryMaker));
          this.delegateDataList.add(new DelegateData(audioData, core.HistoryMaker.History.Last));
          if (this.FollowingEnabled) {
            if (core.ScoreFollower != null && validatedTimestamp != null && validatedPipelineData != null)
              core.ScoreFollower.findScorePosition(new TimeStepEntry(validatedTimestamp, validatedToneList), validatedPipelineData);
            // This notice is queued whenever following is enabled, even when the follower call
            // above was skipped.
            this.delegateDataList.add(new DelegateData(DelegateEnum.ScoreFollowingUpdateUnitFinished, validatedPipelineData));
          }
          if (this.PitchMonitorEnabled) {
            if (core.IpmCalculator != null && audioData.Timestamp != null)
              this.core.IpmCalculator.calculate(audioData, timingSource.Settings);
          }
        } catch (System.OperationCanceledException e) {
          MethodBase methodInfo = MethodBase.GetCurrentMethod();
          Logger.DefaultLogger.logError(LogLevel.ERROR, methodInfo.DeclaringType.Name + ": " + methodInfo.Name, e);
        } catch (Exception e) {
          MethodBase methodInfo = MethodBase.GetCurrentMethod();
          Logger.DefaultLogger.logError(LogLevel.WARN, methodInfo.DeclaringType.Name + ": " + methodInfo.Name, e);
        } finally {
          if (aborting) {
            this.updateAbortCount();
            this.reActivateThreads.WaitOne();
          }
        }
      }
      // Same exit bookkeeping as the other stages.
      lock (abortCountLockObject) { threadCount--; if (aborting && abortCount >= threadCount) this.allThreadsAborted.Set(); }
    }
  }
}
