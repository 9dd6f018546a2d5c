/*
 * Core contract for a playback client. The current sheet, positions, audio input, busy flag and
 * main tuning can only be read here. Every change goes through a request method, and the results
 * come back through settable delegate properties. StateChanged, ModeChanged and most of the other
 * delegate types pass the client first, and many also pass both the current and the previous
 * value. This lets one handler serve several clients and compare the old value with the new one.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using System.Collections.Generic;

namespace SolnoLor.Common.Interfaces
{
    public interface ISolnoLorPlaybackClient : ICoreStateReporter, IPlaybackController, ISolnoLorClient_partRequestStates
    {
        LoopStateChangedDelegate LoopStateChanged { get; set; }

        Fraction StartPosition { get; }

        Fraction Position { get; }

        IMusicSheet CurrentMusicSheet { get; }

        string CurrentAudioInput { get; }

        List<string> AvailableAudioInputs { get; }

        bool IsBusy { get; }

        float MainTuning { get; }

        void requestAudioInput(string audioInput);

        void requestDynamicInstructionsImpact(float dynamicImpact);

        void requestTempoInstructionsImpact(float tempoImpact);

        void requestAllowKeyShiftedFollowing(bool allow);

        void requestLoopStartValue(float startValue);

        void requestLoopEndValue(float endValue);

        void requestLoopStepValue(float stepValue);

        /// <summary>
        /// The pause value is an int, while the loop start, end and step values are floats.
        /// </summary>
        void RequestPauseValue(int pauseValue);

        void requestLoop(bool loop);

        void requestPreCount(bool doPreCount);

        void requestLoopRepeatPreCount(bool doLoopRepeatPreCount);

        void requestSoloAttenuationValue(float soloAttenuationValue);

        void requestPitchMonitor(bool isActive);

        void requestRecordingState(bool record);

        void requestMainTuning(float tuningHz);


        /// <summary>
        /// These are delegate-typed properties, not events. Assigning with = replaces the existing
        /// handler, and any holder of the interface can invoke or clear it.
        /// </summary>
        StateChangedDelegate StateChanged { get; set; }

        ModeChangedDelegate ModeChanged { get; set; }

        MusicSheetChangedDelegate MusicSheetChanged { get; set; }

        BusyChangedDelegate BusyChanged { get; set; }

        MainParameterChangedDelegate MainParameterChanged { get; set; }

        InstrumentParameterChangedDelegate InstrumentParameterChanged { get; set; }

        MusicSheetParameterChangedDelegate MusicSheetParameterChanged { get; set; }

        /// <summary>
        /// This callback passes only the PsIpmResult, with no client argument.
        /// </summary>
        PitchMonitorResultDelegate PitchMonitorResultChanged { get; set; }

        PitchMonitorChangedDelegate PitchMonitorChanged { get; set; }

        NameChangedDelegate NameChanged { get; set; }

        UserInstrumentChangedDelegate InstrumentChanged { get; set; }

        CommandProcessingCompletedDelegate CommandProcessingCompleted { get; set; }
    }
}
