/*
 * Runs the audio-analysis core for one music sheet and relays its results to listeners on a single
 * background task. Setup needs initializeMainParameters before initialize, because initialize
 * builds a fresh SolnoLorCore from the stored factory, parameters and peak finder. It then wires
 * that core's pitch-monitoring and score-following events, and disposes and replaces the previous
 * core; musicSheetChanged repeats this for each new sheet. Stage results are queued in
 * delegateDataList as DelegateData entries. The task started in the constructor takes them one at
 * a time and invokes the matching public delegate, so listeners are called on that task in queue
 * order.
 */
namespace SolnoLor.AudioAnalysis.Algorithms.Pipeline
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Threading.Tasks;
    using Common.DataObjects;
    using Common.Delegates;
    using Common.Enums;
    using Common.Interfaces;
    using Common.Logging;
    using Common.Parametrization;
    using Common.PracticeSessions;
    using Common.Threading;
    using InstantPitchMonitoring;
    using MusicalScore;
    using MusicalScore.Interfaces;
    using PeakFinding;
    using ScoreFollowing;

    public abstract class AbstractProcessingPipeline : IProcessingPipeline, IIpmReporter
    {
        /// <summary>
        /// Tags each queued DelegateData with the delegate the background task must invoke; each
        /// value except DataArrayCalculated maps to the FinishedDelegate property of the same name,
        /// and DataArrayCalculated maps to dataArrayCalculated.
        /// </summary>
        public enum DelegateEnum
        {
            AudioChunkReceivedFinished,
            FftCalculationUnitFinished,
            PeakFindingUnitFinished,
            ToneFindingUnitFinished,
            HistoryUpdatingUnitFinished,
            HistoryMakerFinished,
            ScoreFollowingUpdateUnitFinished,
            DataArrayCalculated
        }

        /// <summary>
        /// One queued notification; which fields carry data depends on DelegateEnum, and each
        /// constructor sets the tag together with the fields that case reads.
        /// </summary>
        public class DelegateData
        {
            public DataObjects.ToneFindingPipelineData PipelineData;
            public List<DataObjects.SpectralPeak> Peaks;
            public DataObjects.TimeStepEntry TonesEntry;
            public float[] Data;
            public int DataId;
            public DelegateEnum DelegateEnum;
            public object FinishedDelegateData;

            /// <summary>
            /// HistoryMakerFinished entry; the music-presence flag is added later by the dispatch
            /// loop, so it is read from the core at dispatch time, not when the entry is created.
            /// </summary>
            public DelegateData(DataObjects.ToneFindingPipelineData pipelineData, DataObjects.TimeStepEntry tonesEntry)
            {
                this.DelegateEnum = DelegateEnum.HistoryMakerFinished;

                this.PipelineData = pipelineData;
                this.TonesEntry = tonesEntry;
            }

            /// <summary>
            /// DataArrayCalculated entry; Data and DataId are passed unchanged to
            /// dataArrayCalculated.
            /// </summary>
            public DelegateData(float[] data, int dataId)
            {
                this.DelegateEnum = DelegateEnum.DataArrayCalculated;

                this.Data = data;
                this.DataId = dataId;
            }

            /// <summary>
            /// Used for the remaining stages; FinishedDelegateData is handed as it is to the
            /// matching FinishedDelegate.
            /// </summary>
            public DelegateData(DelegateEnum delegateEnum, object finishedDelegateData)
            {
                this.DelegateEnum = delegateEnum;
                this.FinishedDelegateData = finishedDelegateData;
            }
        }
        /// <summary>
        /// Replaced as a whole by initialize and disposed by abort and Dispose; it stays null until
        /// initialize first runs, and endReached and algoParameterChanged dereference it without a
        /// null check.
        /// </summary>
        protected SolnoLorCore core;
        private MusicSheet sheet;
        private Parameters parameters;
        private ISolnoLorFactory factory;

        protected ITimingSource timingSource;

        // attribute needed to adapt algorithms to HR feature
        private AbstractSpectralPeakFinder peakFinder;

        /// <summary>
        /// Keeps delegateThread looping; once it is false the loop exits after its current take
        /// returns, which can wait for the 500 passed to take.
        /// </summary>
        protected bool processing = true;

        /// <summary>
        /// Queue between the stages that produce results and the dispatch task; take returns null
        /// when nothing arrived in time, and the loop then simply tries again.
        /// </summary>
        protected BlockingList<DelegateData> delegateDataList = new BlockingList<DelegateData>();

        /// <summary>
        /// Read only by algoParameterChanged to decide whether the last spectrum is recalculated.
        /// </summary>
        private AudioInputState state = AudioInputState.Recording;

        /// <summary>
        /// The dispatch task starts here, before any parameters or core exist; a
        /// HistoryMakerFinished entry dispatched with a handler set before initialize would hit the
        /// null core and only be logged as a warning.
        /// </summary>
        protected AbstractProcessingPipeline()
        {
            var t = new Task(this.delegateThread);
            t.Start();
        }

        public bool PitchMonitorEnabled { get; set; }

        public bool FollowingEnabled { get; set; }

        public AbstractSpectralPeakFinder PeakFinder
        {
            get
            {
                return this.peakFinder;
            }
        }

        public SolnoLorCore SolnoLorCore
        {
            get
            {
                return this.core;
            }
        }

        public ITimingSource TimingSource
        {
            get
            {
                return this.timingSource;
            }
        }

        // delegate async cals
        public FinishedDelegate AudioChunkReceivedFinished { get; set; }

        public FinishedDelegate FftCalculationUnitFinished { get; set; }

        public FinishedDelegate PeakFindingUnitFinished { get; set; }

        public FinishedDelegate ToneFindingUnitFinished { get; set; }

        public FinishedDelegate HistoryUpdatingUnitFinished { get; set; }

        public FinishedDelegate HistoryMakerFinished { get; set; }

        public FinishedDelegate ScoreFollowingUpdateUnitFinished { get; set; }

        public DataArrayCalculatedDelegate dataArrayCalculated { get; set; }

        public FinishedDelegate IpmCalculationFinished { get; set; }

        public PsCursorPositionChanged CursorPositionChanged { get; set; }

        /// <summary>
        /// The new core is built and initialized before the old one is touched, so events are wired
        /// to the new instance before the previous core is unsubscribed and disposed. Score
        /// following also needs the sheet: without one no follower is created here, and the handler
        /// is attached only if the new core reports a follower.
        /// </summary>
        public virtual void initialize()
        {
            var ps = new SolnoLorCore(this.factory, this.parameters, this.peakFinder);
            ps.initialize();

            if (this.PitchMonitorEnabled)
            {
                if (this.sheet != null)
                {
                    ps.createIpmManager(this.sheet);
                    ps.IpmCalculator.IpmCalculationIterationFinished += this.ipmCalculationIterationFinished;
                }
            }

            if (this.FollowingEnabled)
            {
                if (this.sheet != null)
                {
                    ps.createScoreFollower(this.sheet);
                }

                if (ps.ScoreFollower != null)
                {
                    ps.ScoreFollower.TimingSource = this.timingSource;
                    ps.ScoreFollower.ScorePositionChanged += this.ScorePositionChanged;
                }

                if (this.sheet != null)
                {
                    // With a sheet, listeners get an initial reset at the start of the enrolled
                    // selection: PredictedPosition and SearchWindowStart both take that timestamp
                    // in EnrolledSelection mode, sent through the same path as follower updates.
                    var scorePosData = new PsCursorPosChangedData();
                    scorePosData.ResetOccurred = true;
                    scorePosData.PredictedPosition = this.sheet.getEnrolledSelectionStartTimeStampWorkaround();
                    scorePosData.SearchWindowStart = scorePosData.PredictedPosition;
                    scorePosData.CurrentFollowingMode = FollowingMode.EnrolledSelection;
                    this.ScorePositionChanged(scorePosData);
                }
            }

            // Handlers are removed from the old core before disposing it, so its events no longer
            // reach this pipeline through them.
            if (this.core != null)
            {
                if (this.core.ScoreFollower != null)
                {
                    this.core.ScoreFollower.ScorePositionChanged -= this.ScorePositionChanged;
                }

                if (this.core.IpmCalculator != null)
                {
                    this.core.IpmCalculator.IpmCalculationIterationFinished -= this.ipmCalculationIterationFinished;
                }

                this.core.Dispose();
            }

            this.core = ps;
            // no pitch monitoring: set all notes to expected
            if (this.sheet != null)
            {
                if (!this.PitchMonitorEnabled)
                {
                    this.sheet.resetAllNoteStates();
                }
            }
        }

        public abstract void recalculateLastSpectrum();

        /// <summary>
        /// The dispatch loop is stopped and the subclass aborted only while processing is still
        /// set, so a second call skips that step; a failure while disposing the core is logged as
        /// an error instead of leaving Dispose.
        /// </summary>
        public virtual void Dispose()
        {
            if (this.processing)
            {
                this.processing = false;
                this.abort_();
            }

            if (this.core != null)
            {
                try
                {
                    this.core.Dispose();
                }
                catch (Exception e)
                {
                    var m = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.ERROR, m.DeclaringType.Name + ": " + m.Name, e);
                }
            }
        }

        /// <summary>
        /// Must run before initialize, which passes these values into the new core; each call
        /// creates a fresh HillRunningPeakFinder from the parameters.
        /// </summary>
        public void initializeMainParameters(ISolnoLorFactory factory, Parameters parameters, ITimingSource timingSource)
        {
            this.factory = factory;
            this.parameters = parameters;
            this.timingSource = timingSource;
            this.peakFinder = new HillRunningPeakFinder(this.parameters);
        }

        /// <summary>
        /// The cast requires the concrete MusicSheet type and throws InvalidCastException for any
        /// other implementation; each sheet change rebuilds the core through initialize.
        /// </summary>
        public void musicSheetChanged(ISolnoLorPlaybackClient sender, IMusicSheet musicSheet)
        {
            this.sheet = (MusicSheet)musicSheet;
            this.initialize();
        }

        /// <summary>
        /// Forwards the end of playback to pitch monitoring only; without an IPM calculator nothing
        /// happens.
        /// </summary>
        public void endReached(object o)
        {
            if (this.core.IpmCalculator != null)
            {
                this.core.IpmCalculator.EndReached();
            }
        }

        /// <summary>
        /// Pushes the current frequency limits, cast to uint, and the kernel size and threshold to
        /// the live core's peak finder.
        /// </summary>
        public void algoParameterChanged()
        {
            if (this.core.PeakFinder != null)
            {
                this.core.PeakFinder.setFrequencyRange((uint)this.parameters.PeakFinder_LowFrequencyLimit.Value, (uint)this.parameters.PeakFinder_HighFrequencyLimit.Value);
                this.core.PeakFinder.setParameters(this.parameters.PeakFinder_KernelSize.Value, this.parameters.PeakFinder_Threshold.Value);
            }

            if (this.core.ToneFinder != null)
            {
            }

            // Only while paused is the subclass asked to recompute the last spectrum; in other
            // states no recalculation is requested here.
            if (this.state == AudioInputState.Paused)
            {
                this.recalculateLastSpectrum();
            }
        }

        /// <summary>
        /// Stores the new input state; it is read only by algoParameterChanged.
        /// </summary>
        public void stateChangedOccurred(AudioInputState newState)
        {
            this.state = newState;
        }

        /// <summary>
        /// Unlike Dispose, this leaves processing set, so the dispatch task keeps running; only the
        /// score-following handler is removed before the core is disposed.
        /// </summary>
        public void abort()
        {
            this.abort_();
            if (this.core != null)
            {
                if (this.core.ScoreFollower != null)
                {
                    this.core.ScoreFollower.ScorePositionChanged -= this.ScorePositionChanged;
                }

                this.core.Dispose();
            }
        }

        protected abstract void abort_();

        public abstract void audioSourceDataReceived(short[] audioData);

        /// <summary>
        /// Runs on the task started by the constructor: it waits for the next queued entry and
        /// invokes the matching delegate if one is assigned. An exception from a handler is logged
        /// as a warning and the loop goes on, so one failing listener does not stop dispatch.
        /// </summary>
        private void delegateThread()
        {
            while (this.processing)
            {
                try
                {
                    var monitor = this.delegateDataList.take(500);

                    if (monitor == null)
                    {
                        continue;
                    }

                    switch (monitor.DelegateEnum)
                    {
                        case DelegateEnum.AudioChunkReceivedFinished:
                            if (this.AudioChunkReceivedFinished != null)
                                this.AudioChunkReceivedFinished(monitor.FinishedDelegateData);
                            break;

                        case DelegateEnum.DataArrayCalculated:
                            if (this.dataArrayCalculated != null)
                            {
                                this.dataArrayCalculated(monitor.Data, monitor.DataId);
                            }
                            break;

                        case DelegateEnum.FftCalculationUnitFinished:
                            if (this.FftCalculationUnitFinished != null)
                            {
                                this.FftCalculationUnitFinished(monitor.FinishedDelegateData);
                            }
                            break;

                        case DelegateEnum.PeakFindingUnitFinished:
                            if (this.PeakFindingUnitFinished != null)
                            {
                                this.PeakFindingUnitFinished(monitor.FinishedDelegateData);
                            }
                            break;

                        case DelegateEnum.ToneFindingUnitFinished:
                            if (this.ToneFindingUnitFinished != null)
                            {
                                this.ToneFindingUnitFinished(monitor.FinishedDelegateData);
                            }
                            break;

                        case DelegateEnum.HistoryUpdatingUnitFinished:
                            if (this.HistoryUpdatingUnitFinished != null)
                            {
                                this.HistoryUpdatingUnitFinished(monitor.FinishedDelegateData);
                            }
                            break;

                        case DelegateEnum.HistoryMakerFinished:
                            if (this.HistoryMakerFinished != null)
                            {
                                // Listeners receive a three-element list in this order: pipeline
                                // data, tones entry, then the music-presence flag read from the
                                // current core.
                                var resultData = new List<object>();
                                resultData.Add(monitor.PipelineData);
                                resultData.Add(monitor.TonesEntry);
                                resultData.Add(this.core.MusicActivityDetector.MusicIsPresent);
                                this.HistoryMakerFinished(resultData);
                            }
                            break;

                        case DelegateEnum.ScoreFollowingUpdateUnitFinished:
                            if (this.ScoreFollowingUpdateUnitFinished != null)
                            {
                                this.ScoreFollowingUpdateUnitFinished(monitor.FinishedDelegateData);
                            }
                            break;
                    }
                }
                catch (Exception e)
                {
                    var m = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.WARNING, m.DeclaringType.Name + ": " + m.Name, e);
                }
            }
        }

        /// <summary>
        /// Adapts the follower's event to CursorPositionChanged, passing the predicted position as
        /// a separate argument alongside the full data.
        /// </summary>
        private void ScorePositionChanged(PsCursorPosChangedData scorePositionChangedData)
        {
            if (this.CursorPositionChanged != null)
            {
                this.CursorPositionChanged(scorePositionChangedData.PredictedPosition, scorePositionChangedData);
            }
        }

        /// <summary>
        /// Only the newly evaluated notes reach IpmCalculationFinished; the sheet position argument
        /// is dropped.
        /// </summary>
        private void ipmCalculationIterationFinished(List<IIpmTone> newlyEvaluatedNotes, Fraction currentSheetPosition)
        {
            if (this.IpmCalculationFinished != null)
            {
                this.IpmCalculationFinished(newlyEvaluatedNotes);
            }
        }

        /// <summary>
        /// Does nothing until a core with an IPM calculator exists; otherwise the entry is passed
        /// by reference to SetFeedbackValues.
        /// </summary>
        public void setIpmResult(ref PsIpmResult entry)
        {
            if (this.SolnoLorCore == null || this.SolnoLorCore.IpmCalculator == null)
                return;
            this.SolnoLorCore.IpmCalculator.SetFeedbackValues(ref entry);
        }
    }
}
