/*
 * Adds tempo looping to score playback. Each time the end is reached, a tempo multiplier moves one
 * step from a start value toward an end value and playback restarts, with an optional pause in
 * between. The multiplier is applied through setTempo, and listeners are told the base BPM, the
 * multiplier and the pause length. When loop mode is off, the multiplier stays at 1.0. The pause
 * length and the pre-count choice are saved in Xamarin.Essentials Preferences.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Delegates;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Exceptions;
using SolnoLor.Common.Interfaces;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.MusicParts;
using SolnoLor.MusicalScore.VoiceData;
using Xamarin.Essentials;
using System;
using System.Threading;
using System.Linq;


namespace MainCore
{
    public class LoopingPlaybackManager : SolnoLor.MainCore.PlaybackManager
    {
        private int currentPauseCount = 0;

        /// <summary>
        /// The saved settings are read only on a recognized device platform. Elsewhere the defaults
        /// of 0 seconds and pre-count on are kept.
        /// </summary>
        public LoopingPlaybackManager(ISolnoLorInterface solnoLorInterface,
                                      ITimingSource timingSource,
                                      IAudioMetronomePlayer audioMetronomePlayer,
                                      IAudioPlayer audioPlayer,
                                      IMessageViewer messageViewer)
        : base(solnoLorInterface, timingSource, audioMetronomePlayer, audioPlayer, messageViewer)
        {
            if (DeviceInfo.Platform != DevicePlatform.Unknown)
            {
                LoopPauseValue = Preferences.Get("PlaybackManager.PauseAtLoopRepeat", 0);
                DoPreCountAtLoopRepeat = Preferences.Get("PlaybackManager.DoPreCountAtLoopRepeat", true);
            }
        }

        /// <summary>
        /// Called with the user-scaled reference BPM (without the loop multiplier), the current
        /// multiplier and the pause seconds. The pause seconds are 0 except during a loop pause.
        /// </summary>
        public LoopValueChangedDelegate LoopParameterChanged { get; set; }
        private bool loopEnabled = false;
        private int loopPauseValue = 0;
        private bool doPreCountAtLoopRepeat = true;
        /// <summary>
        /// Pause length in whole seconds before each loop repeat; 0 means no pause. It is written
        /// to Preferences only when the value actually changes.
        /// </summary>
        public int LoopPauseValue { get { return loopPauseValue; } set { if (loopPauseValue != value) { loopPauseValue = value; if (DeviceInfo.Platform != DevicePlatform.Unknown) Preferences.Set("PlaybackManager.PauseAtLoopRepeat", loopPauseValue); } } }
        public bool DoPreCountAtLoopRepeat { get { return doPreCountAtLoopRepeat; } set { if (doPreCountAtLoopRepeat != value) { doPreCountAtLoopRepeat = value; if (DeviceInfo.Platform != DevicePlatform.Unknown) { Preferences.Set("PlaybackManager.DoPreCountAtLoopRepeat", doPreCountAtLoopRepeat); } } } }

        private float loopStartValue = 1.0f;
        private float loopEndValue = 1.0f;
        private float loopStepValue = 0.0f;
        private float loopCurrentValue = 1.0f;

        /// <summary>
        /// Multiplier applied to the tempo. Changes smaller than 0.0001 are ignored, so float noise
        /// does not re-set the tempo or notify listeners.
        /// </summary>
        public float LoopCurrentValue
        {
            get { return loopCurrentValue; }
            set
            {
                if (Math.Abs(loopCurrentValue - value) > 0.0001)
                {
                    loopCurrentValue = value;
                    setTempo();
                    notifyLoopParamChanged();
                }
            }
        }

        /// <summary>
        /// If the new start differs from the current multiplier, resetLoopValue runs. With looping
        /// on, the multiplier jumps to the new start; with looping off, it returns to 1.0.
        /// </summary>
        public float LoopStartValue
        {
            get { return loopStartValue; }
            set
            {
                if (Math.Abs(loopStartValue - value) > 0.0001)
                {
                    loopStartValue = value;
                    if (Math.Abs(loopStartValue - LoopCurrentValue) > 0.0001)
                    {
                        resetLoopValue();
                    }
                    notifyLoopParamChanged();
                }
            }
        }

        public float LoopEndValue
        {
            get { return loopEndValue; }
            set
            {
                if (Math.Abs(loopEndValue - value) > 0.0001)
                {
                    loopEndValue = value;
                    notifyLoopParamChanged();
                }
            }
        }

        public float LoopStepValue
        {
            get { return loopStepValue; }
            set
            {
                if (Math.Abs(loopStepValue - value) > 0.0001)
                {
                    loopStepValue = value;
                    notifyLoopParamChanged();
                }
            }
        }

        private void notifyLoopParamChanged()
        {
            if (timingSource.Settings != null)
            {
                LoopParameterChanged?.Invoke(tempoUserFactor * getCurrentReferenceBPM(), LoopCurrentValue, 0);
            }
        }

        private void notifyLoopParamChanged(int pauseCount)
        {
            if (timingSource.Settings != null)
            {
                LoopParameterChanged?.Invoke(tempoUserFactor * getCurrentReferenceBPM(), LoopCurrentValue, pauseCount);
            }
        }

        /// <summary>
        /// Every assignment resets the multiplier, even when the value is unchanged.
        /// </summary>
        public bool LoopEnabled
        {
            set
            {
                loopEnabled = value;
                resetLoopValue();
            }
            get { return loopEnabled; }
        }

        private void resetLoopValue()
        {
            if (loopEnabled)
            {
                LoopCurrentValue = LoopStartValue;
            }
            else
            {
                LoopCurrentValue = 1.0f;
            }
        }

        /// <summary>
        /// A reset caused by reaching the loop end keeps the multiplier that was just advanced and
        /// uses DoPreCountAtLoopRepeat. Any other reset returns the multiplier to its start.
        /// Clearing the flag means the next manual reset starts over.
        /// </summary>
        protected override void doReset(bool shallPrecount)
        {
            if (loopTriggeredReset)
            {
                loopTriggeredReset = false;
                shallPrecount = DoPreCountAtLoopRepeat;
            }
            else
            {
                resetLoopValue();
            }
            base.doReset(shallPrecount);
        }


        protected override void setTempo()
        {
            // For example, a multiplier of 0.9, a user factor of 1.0 and 120 reference BPM give
            // 108 BPM.
            currentBPM = (LoopCurrentValue * tempoUserFactor * getCurrentReferenceBPM());
            timingSource.setBpm(currentBPM);
        }


        /// <summary>
        /// Must be called while holding playbackThreadSyncObject, because Monitor.Exit throws if
        /// this thread does not own the lock.
        /// </summary>
        protected override void handleEndReached()
        {
            if (loopEnabled)
            {
                if (LoopPauseValue > 0)
                {
                    notifyLoopParamChanged(LoopPauseValue);
                    // The lock is released during the pause so other code locking the same object
                    // is not blocked. WaitOne returns early if interruptWaiting is signalled.
                    Monitor.Exit(playbackThreadSyncObject);
                    stopAllCurrentlyPlayingNotes();
                    interruptWaiting.WaitOne(LoopPauseValue * 1000);
                    Monitor.Enter(playbackThreadSyncObject);
                    notifyLoopParamChanged(0);
                }
                // The direction comes from comparing end and start, and the step is clamped at the
                // end. For example, start 0.8, end 1.0 and step 0.1 give 0.9, then 1.0, and it
                // stays at 1.0. Start 1.2 and end 1.0 count down the same way.
                if (LoopEndValue >= LoopStartValue)
                {
                    if (LoopCurrentValue < LoopEndValue)
                    {
                        LoopCurrentValue = Math.Min(LoopCurrentValue + LoopStepValue, LoopEndValue);
                    }
                }
                else
                {
                    if (LoopCurrentValue > LoopEndValue)
                    {
                        LoopCurrentValue = Math.Max(LoopCurrentValue - LoopStepValue, LoopEndValue);
                    }
                }
                resetRequested = true;
                loopTriggeredReset = true;
            }
            else
            {
                base.handleEndReached();
            }
        }

        protected override void musicSheetParameterChanged(ISolnoLorPlaybackClient client,
                                                           MusicSheetParameters parameter, object currentValue, object previousValue)
        {
            base.musicSheetParameterChanged(client, parameter, currentValue, previousValue);
            switch (parameter)
            {
                // A new start tempo changes the reference BPM, so listeners receive a new base
                // value.
                case MusicSheetParameters.StartTempoInBPM:
                    notifyLoopParamChanged();
                    break;
                default:
                    break;
            }
        }
    }
}
