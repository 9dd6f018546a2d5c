/*
 * Contract for the audio processing pipeline, which is disposable and reports through
 * IIpmReporter. Raw audio enters as 16-bit signed samples through audioSourceDataReceived. Each
 * named stage (audio chunk receipt, FFT, peak finding, tone finding, history updating, history
 * making, score following update, pitch monitor calculation) exposes its own settable
 * FinishedDelegate. The factory, parameters and timing source are passed through
 * initializeMainParameters, and initialize is a separate call. The pipeline also takes audio input
 * state changes, sheet changes and the end signal.
 */
using SolnoLor.Common.Delegates;

namespace SolnoLor.Common.Interfaces
{
    public interface IProcessingPipeline : IIpmReporter, System.IDisposable
    {
        PsCursorPositionChanged CursorPositionChanged { get; set; }

        bool PitchMonitorEnabled { get; set; }

        bool FollowingEnabled { get; set; }


        /// <summary>
        /// These callbacks are properties, not events. Assigning one with = replaces any handler
        /// already set, while += combines handlers through get and set.
        /// </summary>
        FinishedDelegate AudioChunkReceivedFinished { get; set; }

        FinishedDelegate FftCalculationUnitFinished { get; set; }

        FinishedDelegate PeakFindingUnitFinished { get; set; }

        FinishedDelegate ToneFindingUnitFinished { get; set; }

        FinishedDelegate HistoryUpdatingUnitFinished { get; set; }

        FinishedDelegate HistoryMakerFinished { get; set; }

        FinishedDelegate ScoreFollowingUpdateUnitFinished { get; set; }

        FinishedDelegate IpmCalculationFinished { get; set; }


        void initializeMainParameters(ISolnoLorFactory factory, Parametrization.Parameters parameters, ITimingSource timingSource);

        void initialize();

        void recalculateLastSpectrum();

        void abort();

        void audioSourceDataReceived(short[] audioData);

        void stateChangedOccurred(AudioInputState newState);

        void musicSheetChanged(ISolnoLorPlaybackClient sender, IMusicSheet musicSheet);

        void endReached(object o);
    }
}
