/*
 * Drives MIDI note playback and the metronome for a loaded sheet from one background task. The
 * constructor starts loop, which blocks on playHandle; play, Dispose and some reset calls open it,
 * while pause and a non-running core close it. In notes-and-metronome mode each pass calls
 * handlePlaybackEvent, which advances the MusicPartManagerIterator once its unrolled timestamp is
 * reached, applies tempo, fermata and dynamics, clicks due beats and stops notes that have ended.
 * Notes started in processFiredEntity are filed by end timestamp in notesToStop, and the loop
 * sleeps on interruptWaiting until the soonest pending note end, iterator step or beat. Shared
 * state is guarded by playbackThreadSyncObject.
 */
using MusicalScore.Enums;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Delegates;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Parametrization;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.MusicalScore.MusicParts;
using SolnoLor.MusicalScore.MusicSource;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using SolnoLor.MusicalScore.VoiceData.HelperObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace SolnoLor.MainCore
{
    /// <summary>
    /// Acts as the iterator's listener, so iterator steps start notes through moveToNextFired and
    /// jumps silence playback through jumpToTimestampFired.
    /// </summary>
    public class PlaybackManager : IMusicPartManagerIteratorListener
    {
        /// <summary>
        /// the timing source
        /// </summary>
        protected ITimingSource timingSource;
        /// <summary>
        /// if true, the iterator will be reset at the next possible occasion
        /// </summary>
        protected bool resetRequested;
        /// <summary>
        /// if true, the playback state was reset because the loop has revoked -> reset of cursor shall not occur then
        /// </summary>
        protected bool loopTriggeredReset;
        /// <summary>
        /// tempo relative to original start tempo of the sheet
        /// </summary>
        protected float tempoUserFactor;
        /// <summary>
        /// the current BPM parameter (impacted by user tempo)
        /// </summary>
        protected float currentBPM;
        /// <summary>
        /// the MIDI channel for the percussion instruments
        /// </summary>
        protected const int percussionChannel = 9;
        /// <summary>
        /// the ScoreController
        /// </summary>
        protected ISolnoLorInterface solnoLorInterface;
        /// <summary>
        /// Receives the warning raised in initialize when MIDI channels run out, and the error
        /// messages raised by loop; every use checks it for null first.
        /// </summary>
        protected IMessageViewer messageViewer;
        /// <summary>
        /// the metronome sound player
        /// </summary>
        protected IAudioMetronomePlayer audioMetronomePlayer;
        /// <summary>
        /// the playback notes player
        /// </summary>
        protected IAudioPlayer audioPlayer;
        /// <summary>
        /// the music part manager that manages the music parts of the current sheet
        /// </summary>
        protected MusicPartManager musicPartManager;
        /// <summary>
        /// the determined iterator
        /// </summary>
        protected MusicPartManagerIterator iterator;
        /// <summary>
        /// the playback thread
        /// </summary>
        protected Task thread;
        /// <summary>
        /// the next timestamp for the score cursor based on the iterator
        /// </summary>
        protected Fraction nextIteratorTimestamp;
        /// <summary>
        /// the next timestamp for playing a metronome sound
        /// </summary>
        protected Fraction playNextMetronomeAt;
        /// <summary>
        /// the fake metronome instrument
        /// </summary>
        private MetronomeInstrument metronome;
        /// <summary>
        /// impact factor for metronome tempo changes due to tempo expressions
        /// </summary>
        protected float tempoImpactFactor;
        /// <summary>
        /// the zero-instruction tempo of the sheet
        /// </summary>
        protected float sheetStartBPM;
        /// <summary>
        /// this is set upon playback event changing tempo -> load that as new tempo. otherwise, the user
        /// might perform several tempo changes in between, and the metronome would be set to the tempo
        /// before the first of them
        /// </summary>
        protected float currentReferenceBPM;
        /// <summary>
        /// the standard playback volume
        /// </summary>
        protected const float defaultVolume = 0.8f;
        /// <summary>
        /// impact factor of dynamic changes on playback volume
        /// </summary>
        protected float dynamicImpactFactor;
        /// <summary>
        /// the current repetition
        /// </summary>
        protected Repetition currentRepetition;
        /// <summary>
        /// the current measure
        /// </summary>
        protected SourceMeasure currentMeasure = null;
        /// <summary>
        /// Index of the measure the iterator was on before its last step; it is published with
        /// cursor updates and used by doReset to find the length of the starting measure for the
        /// precount.
        /// </summary>
        protected int currentMeasureIndex;
        /// <summary>
        /// the current timestamp from the time source object
        /// </summary>
        protected Fraction currentTimestamp = null;
        /// <summary>
        /// the closest timestamp to be used with the time source object
        /// </summary>
        protected Fraction closestNextTimestamp = null;
        /// <summary>
        /// the base timestamp where the metronome beats align
        /// </summary>
        protected Fraction currentMetronomeBaseTimestamp = null;
        /// <summary>
        /// the duration of a beat in the current time signature
        /// </summary>
        protected Fraction currentBeatDuration = null;
        /// <summary>
        /// Numerator of the rhythm at the playback position: beatCounter modulo this value picks
        /// the first-beat click, e.g. 3 gives first-beat clicks on beats 0, 3 and 6.
        /// </summary>
        protected int startRhythmBeats;
        /// <summary>
        /// Denominator of the rhythm, which sets the spacing of later clicks from the metronome
        /// base, e.g. 8 gives a click every 1/8.
        /// </summary>
        protected int startRhythmDenominator;
        /// <summary>
        /// true while the precount before the first iterator step is running
        /// </summary>
        protected bool isPreCounting;
        /// <summary>
        /// the position in the beat that the metronome is currently on
        /// </summary>
        protected int beatCounter = 0;
        /// <summary>
        /// the current timestamp of the iterator
        /// </summary>
        protected Fraction currentIteratorSourceTimeStamp = null;
        /// <summary>
        /// flag that playback is running. Once the playback should be killed, this is set to false in order to recover from
        /// the waiting for thread signalling.
        /// </summary>
        protected bool isRunning = false;
        /// <summary>
        /// flag that playback initialization has been done (has s settable instruments)
        /// </summary>
        protected bool isInitialized = false;
        /// <summary>
        /// Manual-reset gate for loop: while it is set the loop keeps cycling, and once it is reset
        /// the thread blocks at its next wait. It starts unset, so the task created in the
        /// constructor waits until it is opened.
        /// </summary>
        protected EventWaitHandle playHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Auto-reset signal that ends the loop's timed wait early, so a pause or reset takes
        /// effect without waiting for the next scheduled timestamp. play and doReset clear it so a
        /// stale signal does not cut the next wait short.
        /// </summary>
        protected EventWaitHandle interruptWaiting = new EventWaitHandle(false, EventResetMode.AutoReset);
        /// <summary>
        /// Set only when a click was actually started, so stopMetronomeSound sends stop messages
        /// only after a real click.
        /// </summary>
        protected bool metronomeSoundPlayed = false;
        /// <summary>
        /// One instance is refilled on every cursor update rather than allocating a new object per
        /// event.
        /// </summary>
        protected CursorPosChangedData scorePositionChangedData = new CursorPosChangedData();
        /// <summary>
        /// Set by setSound when the pool of free channels is empty; initialize resets it and shows
        /// a warning when it ends up set.
        /// </summary>
        protected bool tooManyInstruments = false;
        protected PlaybackMode mode = PlaybackMode.NotesAndMetronome;
        /// <summary>
        /// Used only in metronome-only mode, where the click interval is 60000 divided by this
        /// value in milliseconds, e.g. 100 BPM gives 600 ms.
        /// </summary>
        protected float metronomeOnlyBPM = 100f;
        /// <summary>
        /// the channel number that will be used be a particular instrument
        /// </summary>
        protected Dictionary<Staff, int> instrumentToMidiChannelDict = new Dictionary<Staff, int>();
        /// <summary>
        /// the channel numbers that represent a free channel to be used by instruments
        /// </summary>
        protected List<int> freeMidiChannels = new List<int>();
        /// <summary>
        /// Started notes grouped by the unrolled timestamp at which they end; stopFinishedNotes
        /// stops and removes each group whose key has been reached, and the earliest key is one
        /// candidate for the next wake-up.
        /// </summary>
        private Dictionary<Fraction, List<ChannelNote>> notesToStop = new Dictionary<Fraction, List<ChannelNote>>();
        /// <summary>
        /// Keys of the regular and the first-beat click on the percussion channel; the constructor
        /// swaps the pair on Android major versions below 5.
        /// </summary>
        private ChannelNote metronomeNote = new ChannelNote(77, percussionChannel);
        private ChannelNote metronomeNoteFirstBeat = new ChannelNote(76, percussionChannel);
        /// <summary>
        /// Single lock for all playback state, taken by the loop, the public controls and the
        /// delayed stop task of playVoiceEntry. Monitor locks are reentrant, so locked code can
        /// call stopAllCurrentlyPlayingNotes, reset or pause, which lock again, without blocking
        /// itself.
        /// </summary>
        protected object playbackThreadSyncObject = new object();
        protected readonly bool highlightPlayedNotes = false;
        /// <summary>
        /// dict with active fermatas
        /// </summary>
        protected Dictionary<Instrument, List<bool>> activeFermatas = new Dictionary<Instrument, List<bool>>();
        /// <summary>
        /// true if fermata detected in current timestamp
        /// </summary>
        protected bool fermataActive;
        /// <summary>
        /// Backing field of DoPreCount, true unless the stored preference says otherwise.
        /// </summary>
        protected bool doPreCount = true;
        /// <summary>
        /// When false, processFiredEntity starts no notes and sends no cursor update; the metronome
        /// and the cursor updates from handlePlaybackEvent go on.
        /// </summary>
        public bool DoPlayback { get; set; } = true;
        /// <summary>
        /// Clock time that keeps running after the iterator's end before EndReached is raised; the
        /// default is zero.
        /// </summary>
        public Fraction PostRollDuration { get; set; } = new Fraction(0, 1, 0, true);
        /// <summary>
        /// While true, voices and a metronome that are not soloed are scaled by
        /// SoloAttenuationValue, which defaults to 0 and so mutes them; checkForSoloDeactivated can
        /// only clear this flag.
        /// </summary>
        public bool SoloActive { get; set; } = false;
        public float SoloAttenuationValue { get; set; } = 0;
        /// <summary>
        /// constructor
        /// </summary>
        public PlaybackManager(ISolnoLorInterface solnoLorInterface, ITimingSource timingSource, IAudioMetronomePlayer audioMetronomePlayer, IAudioPlayer audioPlayer, IMessageViewer messageViewer)
        {
            this.solnoLorInterface = solnoLorInterface;
            // The metronome is a settable instrument with id -1, the same id setSound treats as
            // the metronome.
            var label = GalmeTix.Resources.strings.PlaybackManager_LabelMetronome;
            metronome = new MetronomeInstrument(-1, label, false, false, 1.0f, MidiInstrument.Piano_Click);
            this.timingSource = timingSource;
            this.audioMetronomePlayer = audioMetronomePlayer;
            this.audioPlayer = audioPlayer;
            this.messageViewer = messageViewer;
            // The precount preference is read only on a recognized platform; otherwise the default
            // true stays.
            if (DeviceInfo.Platform != DevicePlatform.Unknown)
            {
                DoPreCount = Preferences.Get("PlaybackManager.DoPreCount", true);
            }
            // On Android major versions below 5 the regular and first-beat click keys trade
            // places.
            if (DeviceInfo.Platform == DevicePlatform.Android && DeviceInfo.Version.Major < 5)
            {
                metronomeNote = new ChannelNote(76, percussionChannel);
                metronomeNoteFirstBeat = new ChannelNote(77, percussionChannel);
            }
            // Global parameter changes update the dynamic and tempo impact factors through
            // mainParameterChanged.
            solnoLorInterface.MainParameterChanged += mainParameterChanged;
            metronome.SetInstrumentController(solnoLorInterface);
            // The playback task starts here and blocks on playHandle until the gate is first
            // opened.
            thread = new Task(loop);
            thread.Start();

        }
        /// <summary>
        /// PauseOccurred, EndReached and the CursorPositionChanged calls made from
        /// handlePlaybackEvent run while playbackThreadSyncObject is held.
        /// </summary>
        public CursorPositionChanged CursorPositionChanged { get; set; }
        public FinishedDelegate PauseOccurred { get; set; }
        public FinishedDelegate EndReached { get; set; }
        public FinishedDelegate ResetOccurred { get; set; }
        public FinishedDelegate NotesPlaybackEventOccurred { get; set; }
        /// <summary>
        /// gets or sets a flag if during playback a precount (aligning prerolled iteration with beats) shall happen 
        /// </summary>
        public bool DoPreCount
        {
            get
            {
                return doPreCount;
            }
            set
            {
                if (doPreCount != value)
                {
                    doPreCount = value;
                }
            }
        }
        /// <summary>
        /// how many beats precounting shall consume at maximum -> do not precount larger rhythm measures
        /// </summary>
        public int PreCountBeats { get; set; }
        /// <summary>
        /// if set, the playback will start a prerolled iteration with the prerollDuration value as a pre-start interval
        /// </summary>
        public Fraction PrerollDuration { get; set; }
        /// <summary>
        /// Exposes the metronome so its audibility, solo and volume can be set; playMetronomeSound
        /// reads Audible, Solo and Volume on every click.
        /// </summary>
        public ISettableInstrument Metronome
        {
            get
            {
                return metronome;
            }
        }
        /// <summary>
        /// get or set the current playback mode (sheet playback or metronome only)
        /// </summary>
        public PlaybackMode Mode
        {
            get
            {
                return mode;
            }
            set
            {
                mode = value;
            }
        }
        public float MetronomeOnlyBPM
        {
            get
            {
                return metronomeOnlyBPM;
            }
            set
            {
                metronomeOnlyBPM = value;
            }
        }
        /// <summary>
        /// Returns the reference tempo before the user and impact factors are applied; initialize,
        /// processTempoInstructions and fermatas update it.
        /// </summary>
        public float OriginalBpm
        {
            get
            {
                return currentReferenceBPM;
            }
        }
        /// <summary>
        /// play an individual voice entry (for click-playback)
        /// </summary>
        /// <param name="voiceEntry">a VoiceEntry object</param>
        public void playVoiceEntry(object voiceEntry)
        {
            // Anything that is not a VoiceEntry is ignored. Needs initialize to have run with a
            // sheet, since the staff channel map and the iterator are read here.
            if (voiceEntry is VoiceEntry)
            {
                lock (playbackThreadSyncObject)
                {
                    VoiceEntry ventry = voiceEntry as VoiceEntry;
                    // All sounding notes and clicks are cut first, so the clicked entry is heard
                    // on its own.
                    stopAllCurrentlyPlayingNotes();
                    if (highlightPlayedNotes)
                    {
                        List<Note> result = new List<Note>();
                        foreach (Note n in ventry.Notes)
                        {
                            n.State = NoteState.PLAYED;
                            result.Add(n);
                        }
                        if (NotesPlaybackEventOccurred != null)
                        {
                            NotesPlaybackEventOccurred(result);
                        }
                    }
                    // The channel comes from the first note's staff; the dictionary lookup throws
                    // KeyNotFoundException if initialize did not register that staff.
                    int channel = instrumentToMidiChannelDict[ventry.Notes[0].ParentStaff];
                    Instrument instrument = ventry.ParentVoice.Parent;
                    bool isPercussionChannel = ((int) (instrument.MidiInstrumentId)) == (int)MidiInstrument.Percussion;
                    // A fixed volume, independent of dynamics, solo state and instrument volumes.
                    float volume = 0.8f;
                    List<ChannelNote> notesToPlay = new List<ChannelNote>();
                    foreach (Note playbackNote in ventry.Notes.Where(n => n.Pitch != null))
                    {
                        int noteKey;
                        if (isPercussionChannel)
                        {
                            noteKey = noteToMidiDrumKey(playbackNote);
                        }
                        else
                        {
                            noteKey = noteToMidiKey(playbackNote);
                        }
                        // A sub-instrument with a non-negative FixedKey replaces the key computed
                        // from the pitch.
                        if (playbackNote.PlaybackInstrumentId != null)
                        {
                            SubInstrument subInst = instrument.getSubInstrument(playbackNote.PlaybackInstrumentId);
                            if (subInst != null)
                            {
                                if (subInst.FixedKey >= 0)
                                {
                                    noteKey = subInst.FixedKey;
                                }
                            }
                        }
                        Fraction playbackEndTimestamp = Fraction.plus(iterator.CurrentUnrolledTimestamp, playbackNote.PlaybackLength);
                        Fraction playbackDuration = Fraction.createFromFraction(playbackNote.PlaybackLength);
                        // A failing player call is logged and the note is still listed for
                        // stopping, so the remaining notes of the entry still play.
                        try
                        {
                            if (audioPlayer != null)
                            {
                                audioPlayer.playSound(channel, noteKey, volume, timingSource.getDurationInMs(playbackDuration));
                            }
                        }
                        catch (Exception e)
                        {
                            MethodBase callingMethodInfo = MethodBase.GetCurrentMethod();
                            Logger.DefaultLogger.logError(LogLevel.ERROR, callingMethodInfo.DeclaringType.Name + ": " + callingMethodInfo.Name, e);
                        }
                        notesToPlay.Add(new ChannelNote(playbackNote, noteKey, channel));
                    }
                    // The stop messages are sent on a separate task after about 200 ms, whatever
                    // the note length; the lock is taken only after the wait, so the caller and
                    // the loop are not held up meanwhile.
                    Task playStopVoiceEntryNoteTask = new Task(() =>
                    {
                        using (EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset))
                        {
                            waitHandle.WaitOne(200);
                        }
                        lock (playbackThreadSyncObject)
                        {
                            if (audioPlayer != null)
                            {
                                foreach (ChannelNote channelNote in notesToPlay)
                                {
                                    audioPlayer.stopSound(channelNote.channel, channelNote.key);
                                }
                            }
                        }
                    });
                    playStopVoiceEntryNoteTask.Start();
                }
            }
        }
        /// <summary>
        /// initialize the playback
        /// </summary>
        public virtual void initialize(object musicPartMng)
        {
            // Captured before the lock so the listener registration further down can compare the
            // old and the new part manager.
            MusicPartManager previousManager = musicPartManager;
            lock (playbackThreadSyncObject)
            {
                // On re-initialization sounding notes are stopped and the audio output closed
                // before it is reopened for the new sheet.
                if (isInitialized)
                {
                    stopAllCurrentlyPlayingNotes();
                    if (audioPlayer != null)
                    {
                        audioPlayer.close();
                    }
                    iterator = null;
                }
                // isInitialized stays false for the whole rebuild and ends true even when
                // musicPartMng is not a MusicPartManager.
                isInitialized = false;
                musicPartManager = musicPartMng as MusicPartManager;
                if (musicPartManager != null)
                {
                    iterator = musicPartManager.getIterator();
                    MusicSheet musicSheet = musicPartManager.MusicSheet;
                    musicSheet.MusicSheetParameterChanged += musicSheetParameterChanged;
                    if (audioPlayer != null)
                    {
                        // The player is opened with each distinct MIDI instrument of the sheet and
                        // 16 channels, and the percussion channel's sound is set.
                        List<MidiInstrument> instruments = musicSheet.Instruments.Select(item => item.MidiInstrumentId).Distinct().ToList();
                        audioPlayer.open(instruments, 16);
                        audioPlayer.setSound(percussionChannel, MidiInstrument.Acoustic_Grand_Piano);
                    }
                    // Reference and sheet start tempo both come from the sheet's start tempo
                    // expression; tempoUserFactor is the user start tempo relative to it, e.g. 90
                    // over 120 gives 0.75, and setTempo pushes the result to the timing source at
                    // once.
                    currentReferenceBPM = sheetStartBPM = musicSheet.getExpressionsStartTempoInBPM();
                    tempoUserFactor = (musicSheet.UserStartTempoInBPM / sheetStartBPM);
                    setTempo();
                    float initialTempoBPM = musicSheet.getExpressionsStartTempoInBPM();
                    int instrumentCounter = 0;
                    tooManyInstruments = false;
                    instrumentToMidiChannelDict.Clear();
                    // Channel 9 is left out of the pool because it is kept for percussion, which
                    // leaves 15 melodic channels. The pool is cleared first, so a
                    // re-initialize starts from a fresh set of channels.
                    freeMidiChannels.Clear();
                    for (int i = 0; i < percussionChannel; ++i)
                    {
                        freeMidiChannels.Add(i);
                    }
                    for (int i = 10; i < 16; ++i)
                    {
                        freeMidiChannels.Add(i);
                    }
                    // Each staff gets the placeholder -1 before setSound runs, because setSound
                    // looks up every staff of the instrument and reads -1 as no channel yet;
                    // instruments are passed by index in sheet order.
                    foreach (Instrument instrument in musicSheet.Instruments)
                    {
                        foreach (Staff staff in instrument.Staves)
                        {
                            instrumentToMidiChannelDict.Add(staff, -1);
                        }
                        setSound(instrumentCounter, instrument.MidiInstrumentId);
                        instrumentCounter += 1;
                    }
                    //reset fermatas from previous playbacks
                    activeFermatas.Clear();
                    // handleFermata indexes this dictionary by each instrument that has voice
                    // entries, so every instrument of the sheet gets an empty list.
                    foreach (Instrument instrument in musicSheet.Instruments)
                    {
                        activeFermatas.Add(instrument, new List<bool>());
                    }
                    // The channel warning is shown only when there is an audio player.
                    if (audioPlayer != null && tooManyInstruments)
                    {
                        string message = GalmeTix.Resources.strings.PlaybackManager_MidiNumberError;
                        if (messageViewer != null)
                        {
                            if (messageViewer.MessageOccurred != null)
                            {
                                messageViewer.MessageOccurred(MessageBoxType.Warning, message,
                                    MessageBoxTopic.Default,
                                    null);
                            }
                        }
                    }
                    // Clears SoloActive when nothing in the new sheet, nor the metronome, is
                    // soloed.
                    checkForSoloDeactivated();
                }
                isInitialized = true;
            }
            // Registered once per part manager, and before the reset, so the iterator the reset
            // creates already fires this listener, and fires it once.
            if (musicPartManager != previousManager)
            {
                musicPartManager?.registerIteratorListener(this);
            }
            // The reset runs after the lock is released and takes its own lock; it marks
            // resetRequested, so the next pass builds a fresh iterator and sets the clock.
            reset();
        }
        /// <summary>
        /// set the playback up to play
        /// </summary>
        public virtual void play()
        {
            // Under the lock, as pause and reset: the loop, which parks itself when it sees the
            // core stopped, cannot park after this wakes it.
            lock (playbackThreadSyncObject)
            {
                if (iterator != null)
                {
                    // A finished iterator is reset first, so play restarts from the sheet start
                    // instead of reaching the end again at once.
                    if (iterator.EndReached)
                    {
                        reset();
                    }
                }
                // interruptWaiting is cleared so a signal left from an earlier pause does not end
                // the first wait early.
                interruptWaiting.Reset();
                playHandle.Set();
            }
        }
        /// <summary>
        /// pause the playback at its current position
        /// </summary>
        public virtual void pause()
        {
            lock (playbackThreadSyncObject)
            {
                // Closing the gate makes the loop block at its next wait, and setting
                // interruptWaiting wakes it from a timed wait so it gets there promptly.
                playHandle.Reset();
                interruptWaiting.Set();
                stopAllCurrentlyPlayingNotes();
                if (audioPlayer != null)
                {
                    audioPlayer.playbackHasStopped();
                }
                // A failing PauseOccurred call is logged as a warning, so pause still finishes.
                try
                {
                    PauseOccurred(null);
                }
                catch (Exception e)
                {
                    MethodBase callingMethodInfo = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.WARN, callingMethodInfo.DeclaringType.Name + ": " + callingMethodInfo.Name, e);
                }
            }
        }
        /// <summary>
        /// reset the playback to the sheet start
        /// </summary>
        public virtual void reset()
        {
            lock (playbackThreadSyncObject)
            {
                // The flag is set in every case and is consumed by the next handlePlaybackEvent or
                // metronome-only pass, which performs doReset.
                resetRequested = true;
                // The loop is woken only when notes are played in MIDI mode with a part manager
                // loaded; otherwise the request waits for the next pass.
                if (!(Mode != PlaybackMode.MetronomeOnly && solnoLorInterface.Mode == PsMode.Midi) || musicPartManager == null)
                {
                    return;
                }
                // On a stopped core the gate opens for one pass: handlePlaybackEvent does the
                // reset and the cursor update, sees the core not running and closes the gate
                // again.
                if (solnoLorInterface.RunningState == PsState.Stopped)
                {
                    playHandle.Set();
                }
                // Wakes a loop that sleeps until its next timestamp, so the reset is not delayed
                // by up to one wait interval.
                interruptWaiting.Set();
            }
        }
        public void Dispose()
        {
            lock (playbackThreadSyncObject)
            {
                // Callbacks are cleared first so no event reaches the owner after disposal;
                // clearing isRunning and opening the gate lets the loop wake, fail its check and
                // end the task.
                CursorPositionChanged = null;
                PauseOccurred = null;
                ResetOccurred = null;
                isRunning = false;
                playHandle.Set();
                if (isInitialized)
                {
                    stopAllCurrentlyPlayingNotes();
                    if (audioPlayer != null)
                    {
                        audioPlayer.close();
                    }
                }
                // Without a part manager handlePlaybackEvent returns right after any pending
                // reset.
                musicPartManager = null;
            }
        }

        /// <summary>
        /// sets the instrument's base sound -> 0 to 127 with 128 being NONE (i.e. instrument not audible)
        /// </summary>
        /// <param name="instrumentId">a valid instrument number or -1 for the metronome</param>
        /// <param name="newSoundId">the new sound</param>
        /// <returns></returns>
        public bool setSound(int instrumentId, MidiInstrument newSoundId)
        {
            // Sound ids outside 0 to 128 are rejected before any state changes.
            if ((int) (newSoundId) <= -1 || (int) (newSoundId) > 128)
            {
                return false;
            }
            lock (playbackThreadSyncObject)
            {
                try
                {
                    bool isPercussion = (int) (newSoundId) == (int)MidiInstrument.Percussion;
                    // Id -1 is the metronome: only channel 0's sound is set, and a percussion
                    // sound is ignored.
                    if (instrumentId == -1)
                    {
                        if (audioPlayer != null && !isPercussion)
                        {
                            audioPlayer.setSound(0, newSoundId);
                        }
                    }
                    else
                    {
                        bool hasTooManyInstruments = false;
                        MusicSheet musicSheet = musicPartManager.MusicSheet;
                        Instrument instrument;
                        // Id -2 is looked up by instrument Id; any other id is an index into the
                        // sheet's instrument list, and an index out of range ends in the catch
                        // below with false.
                        if (instrumentId == -2)
                        {
                            instrument = musicSheet.Instruments.First(x => x.Id == instrumentId);
                        }
                        else
                        {
                            instrument = musicSheet.Instruments[instrumentId];
                        }
                        foreach (Staff staff in instrument.Staves)
                        {
                            // Every staff of the instrument must already be in the channel map;
                            // initialize adds each one with -1.
                            int channelId = instrumentToMidiChannelDict[staff];
                            bool noChannelAssigned = (channelId < 0);
                            bool fixedPercussionChannel = (channelId == percussionChannel);
                            // A percussion staff moves to the fixed percussion channel. A channel
                            // it held before goes back into the sorted free pool, so channels are
                            // always handed out lowest first. A channel is returned whenever one
                            // was assigned, because the check is temp >= 0.
                            if (isPercussion)
                            {
                                int temp = channelId;
                                channelId = percussionChannel;
                                if (temp >= 0)
                                {
                                    if (!fixedPercussionChannel)
                                    {
                                        freeMidiChannels.Add(temp);
                                        freeMidiChannels.Sort();
                                    }
                                }
                            }
                            else
                            {
                                // A melodic staff keeps a channel it already holds; one without a
                                // channel, or one leaving the percussion channel, takes the lowest
                                // free channel.
                                if (noChannelAssigned || fixedPercussionChannel)
                                {
                                    if (freeMidiChannels.Count > 0)
                                    {
                                        channelId = freeMidiChannels[0];
                                        freeMidiChannels.RemoveAt(0);
                                    }
                                    else
                                    {
                                        // With the pool empty the staff shares channel 15 and the
                                        // method reports false; e.g. with 16 melodic staves the
                                        // sixteenth joins the staff already on channel 15.
                                        tooManyInstruments = true;
                                        channelId = 15;
                                        instrumentToMidiChannelDict[staff] = channelId;
                                        hasTooManyInstruments = true;
                                    }
                                }
                            }
                            instrumentToMidiChannelDict[staff] = channelId;
                            // Percussion staves get no pan or sound change here. Pan comes from
                            // the instrument's first sub-instrument.
                            if (audioPlayer != null && !isPercussion)
                            {
                                audioPlayer.setPanorama(channelId, instrument.SubInstruments[0].Pan);
                                // Without the playback instruments component every melodic channel
                                // uses piano.
                                if (AvailableComponents.PLAYBACK_INSTRUMENTS_AVAILABLE)
                                {
                                    audioPlayer.setSound(channelId, newSoundId);
                                }
                                else
                                {
                                    audioPlayer.setSound(channelId, MidiInstrument.Acoustic_Grand_Piano);
                                }
                            }
                        }
                        if (hasTooManyInstruments)
                        {
                            return false;
                        }
                    }
                    return true;
                }
                catch (Exception e)
                {
                    // Any failure, such as a staff missing from the map, is logged and reported as
                    // false; channel changes made before it stay in place.
                    MethodBase callingMethodInfo = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.ERROR, callingMethodInfo.DeclaringType.Name + ": " + callingMethodInfo.Name, e);
                    return false;
                }
            }
        }

        public void mainParameterChanged(ISolnoLorPlaybackClient client, ProgramParameters settingType, object currentValue, object previousValue)
        {
            // Dynamic impact is only stored and takes effect at the next volume calculation, while
            // tempo impact reaches the clock at once through setTempo.
            switch (settingType)
            {
                case ProgramParameters.DynamicInstructionsImpact:
                    this.dynamicImpactFactor = Convert.ToSingle(currentValue);
                    break;
                case ProgramParameters.TempoInstructionsImpact:
                    this.tempoImpactFactor = Convert.ToSingle(currentValue);
                    setTempo();
                    break;
            }
        }
        protected virtual void musicSheetParameterChanged(ISolnoLorPlaybackClient client, MusicSheetParameters parameter,
            object currentValue, object previousValue)
        {
            // A new user start tempo changes only tempoUserFactor, e.g. 144 over a sheet start of
            // 120 gives 1.2; the reference tempo from tempo instructions is kept, and setTempo
            // applies the product.
            switch (parameter)
            {
                case MusicSheetParameters.StartTempoInBPM:
                    tempoUserFactor = Convert.ToSingle(currentValue) / sheetStartBPM;
                    setTempo();
                    break;
            }
        }

        /// <summary>
        /// the thing to be used in the main loop
        /// </summary>
        public virtual void handlePlaybackEvent()
        {
            lock (playbackThreadSyncObject)
            {

                // The reset flag is consumed here; a reset also forces a cursor update at the end
                // of this pass, with resetOccurred set, even on a stopped core.
                bool resetOccurred = resetRequested;
                resetRequested = false;
                bool isFirstMeasure = resetOccurred;
                bool measureBeat = resetOccurred;
                bool endReached = false;
                if (resetOccurred)
                {
                    // Whether this reset precounts follows DoPreCount.
                    doReset(DoPreCount);
                }
                if (musicPartManager == null)
                {
                    return;
                }
                // The clock time is read once and used for every comparison in this pass.
                // endReached is taken before the iterator moves, so the end is handled on the pass
                // after the last step.
                currentTimestamp = timingSource.getCurrentTimestamp();
                endReached = iterator.EndReached;
                // Notes whose end timestamp has passed are stopped before the iterator can start
                // new ones.
                stopFinishedNotes();
                // Tempo and fermata changes are applied only once the iterator's position is
                // reached, so they take effect together with the notes of that position.
                if (currentTimestamp >= iterator.CurrentUnrolledTimestamp)
                {
                    processTempoInstructions();
                }
                if (solnoLorInterface.RunningState == PsState.Running)
                {
                    // Once the end is reached, the next wake-up is the end plus PostRollDuration.
                    if (endReached)
                    {
                        //ending iteration
                        nextIteratorTimestamp = Fraction.plus(iterator.CurrentUnrolledTimestamp, PostRollDuration);
                    }
                    else
                    {
                        if (currentTimestamp >= iterator.CurrentUnrolledTimestamp)
                        {
                            // Reaching the first iterator position ends the precount.
                            isPreCounting = false;
                            // On entering a new measure the metronome grid is realigned: the base
                            // is the clock time minus the position inside the measure, and
                            // beatCounter counts whole beats up to that position, rounding up.
                            // With beats of 1/4, a position of 1/2 adds 1/4 twice, so beatCounter
                            // is 2 and the next click is at base plus 2/4; a position of 3/8 also
                            // gives 2.
                            if (currentMeasure != iterator.CurrentMeasure)
                            {
                                currentMeasure = iterator.CurrentMeasure;
                                startRhythmBeats = iterator.currentPlaybackSettings().Rhythm.Numerator;
                                startRhythmDenominator = iterator.currentPlaybackSettings().Rhythm.Denominator;
                                Fraction inMeasurePosition = iterator.CurrentRelativeInMeasureTimestamp;
                                currentMetronomeBaseTimestamp = Fraction.minus(currentTimestamp, inMeasurePosition);
                                currentBeatDuration = new Fraction(1, currentMeasure.Duration.Denominator, 0, true);
                                Fraction renormedMeasurePosition = new Fraction(0, 1, 0, true);
                                beatCounter = 0;
                                while (renormedMeasurePosition < inMeasurePosition)
                                {
                                    renormedMeasurePosition.add(currentBeatDuration);
                                    beatCounter++;
                                }
                                playNextMetronomeAt = Fraction.plus(currentMetronomeBaseTimestamp,
                                    new Fraction(beatCounter, currentMeasure.Duration.Denominator, 0, true));
                            }
                            // Each dynamic change at this position sets its staff's channel
                            // volume. A continuous dynamic uses its value interpolated at the
                            // current source timestamp, and a negative value leaves the 0.8
                            // default; an instantaneous one uses its volume. Both go through
                            // calculateFinalVolume.
                            List<DynamicsContainer> dynChangingExpressions =
                                iterator.getCurrentDynamicChangingExpressions();
                            foreach (DynamicsContainer dynamicsContainer in dynChangingExpressions)
                            {
                                int channel = instrumentToMidiChannelDict[
                                    musicPartManager.MusicSheet.getStaffFromIndex(dynamicsContainer.StaffNumber)];
                                float volume = 0.8f;
                                if (dynamicsContainer.parMultiExpression().StartingContinuousDynamic != null)
                                {
                                    float scaling = dynamicsContainer.parMultiExpression().StartingContinuousDynamic
                                        .getInterpolatedDynamic(iterator.CurrentSourceTimestamp);
                                    if (scaling >= 0.0f)
                                    {
                                        volume = calculateFinalVolume(scaling);
                                    }
                                }
                                else
                                {
                                    volume = calculateFinalVolume(dynamicsContainer.parMultiExpression(
                                        ).InstantaniousDynamic.Volume);
                                }
                                try
                                {
                                    if (audioPlayer != null)
                                    {
                                        audioPlayer.setVolume(channel, volume);
                                    }
                                }
                                catch (Exception e)
                                {
                                    MethodBase callingMethodInfo = MethodBase.GetCurrentMethod();
                                    Logger.DefaultLogger.logError(LogLevel.ERROR,
                                        callingMethodInfo.DeclaringType.Name + ": " + callingMethodInfo.Name, e);
                                }
                            }
                            dynChangingExpressions.Clear();

                            // The position before the step is saved for the cursor update, and
                            // after the step the new unrolled timestamp becomes the next iterator
                            // wake-up.
                            currentIteratorSourceTimeStamp = iterator.CurrentSourceTimestamp;
                            currentMeasureIndex = iterator.CurrentMeasureIndex;
                            currentRepetition = iterator.CurrentRepetition;
                            iterator.moveToNext(true);
                            nextIteratorTimestamp = iterator.CurrentUnrolledTimestamp;
                        }
                    }
                    // The previous click is stopped on every running pass, before a new one is
                    // considered.
                    stopMetronomeSound();
                    // EndReached is raised only once the clock passes the end plus the post-roll;
                    // handleEndReached then pauses by default.
                    if (endReached && currentTimestamp >= Fraction.plus(iterator.CurrentUnrolledTimestamp, PostRollDuration))
                    {
                        if (EndReached != null)
                        {
                            EndReached(null);
                        }
                        handleEndReached();
                    }
                    else
                    {
                        // A due beat plays the first-beat sample when beatCounter is a multiple of
                        // startRhythmBeats, e.g. beats 0, 3 and 6 in 3/4, and marks this pass for
                        // a cursor update.
                        if (currentTimestamp >= playNextMetronomeAt)
                        {
                            measureBeat = true;
                            bool playFirstBeatSound = beatCounter % startRhythmBeats == 0;
                            playMetronomeSound(playFirstBeatSound);
                            beatCounter++;
                        }
                        // The next beat is computed from the base each time instead of by adding
                        // to the last one, so rounding cannot build up; e.g. base 2, beatCounter 5
                        // and denominator 4 give a click at 2 plus 5/4.
                        if (currentMetronomeBaseTimestamp != null)
                        {
                            playNextMetronomeAt = Fraction.plus(currentMetronomeBaseTimestamp, new Fraction(beatCounter, startRhythmDenominator, 0, true));
                        }
                        // Picks the wake-up time for the loop's next wait from the pending note
                        // ends, the iterator step and the beat.
                        calculateClosestNextTimestamp(null);
                    }
                }
                else
                {
                    // When the core is not running the gate closes, so the loop blocks after this
                    // pass.
                    playHandle.Reset();
                }
                // The cursor is published on a beat, after a reset, or at the end unless
                // loopTriggeredReset is set.
                if (measureBeat || (endReached && !loopTriggeredReset))
                {
                    updateScoreCursorPosition(resetOccurred);
                }
            }
        }
        /// <summary>
        /// calculate the combination of the standard playback dynamics (rendered as 0.8 volume by SolnoLor) and the 
        /// temporarily changing dynamics from e.g. crescendo marks
        /// </summary>
        public float calculateFinalVolume(float volume)
        {
            // Scales the distance from the 0.8 default by dynamicImpactFactor: volume 1.0 with a
            // factor of 0.5 gives 0.2 × 0.5 + 0.8 = 0.9, and a factor of 0 gives 0.8 for any
            // input.
            return ((volume - 0.8f) * dynamicImpactFactor) + 0.8f;
        }

        private void loop()
        {
            try
            {
                isRunning = true;
                bool resetPending = false;
                // WaitOne on the manual-reset gate returns at once while it is set, so the loop
                // cycles until the gate closes and then blocks.
                while (playHandle.WaitOne())
                {
                    try
                    {
                        // The loop only works while running and initialized. Metronome-only mode
                        // needs no loaded sheet. If this check fails, the thread leaves the loop
                        // and ends for good. It is read under the lock, which initialize holds
                        // while it clears isInitialized for a new sheet.
                        bool works;
                        lock (playbackThreadSyncObject)
                        {
                            works = isRunning && (isInitialized || mode == PlaybackMode.MetronomeOnly);
                        }
                        if (works)
                        {
                            switch (mode)
                            {
                                // One event is handled, then the thread sleeps until the closest
                                // pending timestamp or until interruptWaiting is signalled. The
                                // wait is clamped at 0 because a passed timestamp gives a negative
                                // time, and WaitOne reads -1 as infinite and rejects other
                                // negative values.
                                case PlaybackMode.NotesAndMetronome:
                                    handlePlaybackEvent();
                                    // With no pending timestamp there is no wait, and the next
                                    // pass follows straight away.
                                    if (closestNextTimestamp != null)
                                    {
                                        int waitIntervalInMs = timingSource.getWaitingTimeForTimestampInMs(closestNextTimestamp);
                                        interruptWaiting.WaitOne(Math.Max(0, waitIntervalInMs));
                                    }
                                    break;
                                case PlaybackMode.MetronomeOnly:
                                    // Metronome-only mode consumes the reset flag itself and
                                    // resets without a precount; it needs no loaded sheet.
                                    lock (playbackThreadSyncObject)
                                    {
                                        resetPending = resetRequested;
                                        resetRequested = false;
                                        if (resetPending)
                                        {
                                            doReset(false);
                                        }
                                    }
                                    // Each click uses the regular sample, spaced 60000 divided by
                                    // MetronomeOnlyBPM milliseconds apart. The click is stopped
                                    // only when the wait runs out; an interrupt skips the stop and
                                    // goes straight to the next pass.
                                    playMetronomeSound(false);
                                    int beatIntervalInMs = (int)Math.Round(60000.0 / MetronomeOnlyBPM);
                                    bool wasInterrupted = interruptWaiting.WaitOne(Math.Max(0, beatIntervalInMs));
                                    if (!wasInterrupted)
                                    {
                                        stopMetronomeSound();
                                    }
                                    break;
                            }
                            // continue returns to the gate, while break ends the thread.
                            continue;
                        }
                        break;
                    }
                    catch (Exception e)
                    {
                        // A failure in one pass pauses and resets playback, logs it and shows an
                        // error; the loop then returns to the gate that pause has closed.
                        pause();
                        reset();
                        string message = GalmeTix.Resources.strings.PlaybackManager_MidiPlaybackError;
                        MethodBase callingMethodInfo = MethodBase.GetCurrentMethod();
                        Logger.DefaultLogger.logError(LogLevel.ERROR, callingMethodInfo.DeclaringType.Name + ": " + callingMethodInfo.Name,
                            message, e);
                        if (messageViewer != null)
                        {
                            if (messageViewer.MessageOccurred != null)
                            {
                                messageViewer.MessageOccurred(MessageBoxType.Error, message,
                                    MessageBoxTopic.Default,
                                    null);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Reached when something outside the per-pass handler fails; after it the thread
                // ends with isRunning false.
                string message = GalmeTix.Resources.strings.PlaybackManager_MidiPlaybackLoopError;
                MethodBase callingMethodInfo = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.ERROR,
                    callingMethodInfo.DeclaringType.Name + ": " + callingMethodInfo.Name,
                    message, e);
                if (messageViewer != null)
                {
                    if (messageViewer.MessageOccurred != null)
                    {
                        messageViewer.MessageOccurred(MessageBoxType.Error, message,
                            MessageBoxTopic.Default,
                            null);
                    }
                }
            }
            isRunning = false;
        }
        protected void stopAllCurrentlyPlayingNotes()
        {
            // Both click keys and every pending note are stopped, their notes go back to NORMAL
            // state, and notesToStop is emptied, so nothing stays scheduled to stop. Errors are
            // logged, not thrown.
            try
            {
                lock (playbackThreadSyncObject)
                {
                    if (audioPlayer != null)
                    {
                        audioPlayer.stopSound(metronomeNoteFirstBeat.channel, metronomeNoteFirstBeat.key);
                        audioPlayer.stopSound(metronomeNote.channel, metronomeNote.key);
                        foreach (KeyValuePair<Fraction, List<ChannelNote>> pair in notesToStop)
                        {
                            foreach (ChannelNote note in pair.Value)
                            {
                                audioPlayer.stopSound(note.channel, note.key);
                            }
                        }
                    }
                    List<Note> equivNotes = new List<Note>();
                    foreach (KeyValuePair<Fraction, List<ChannelNote>> pair in notesToStop)
                    {
                        foreach (ChannelNote note in pair.Value)
                        {
                            note.note.State = NoteState.NORMAL;
                            equivNotes.Add(note.note);
                        }
                    }
                    if (highlightPlayedNotes)
                    {
                        if (NotesPlaybackEventOccurred != null)
                        {
                            NotesPlaybackEventOccurred(equivNotes);
                        }
                    }
                    notesToStop.Clear();
                }
            }
            catch (Exception e)
            {
                MethodBase callingMethodInfo = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.ERROR, callingMethodInfo.DeclaringType.Name + ": " + callingMethodInfo.Name, e);
            }
        }
        protected virtual void doReset(bool shallPrecount)
        {
            // Runs under the lock from handlePlaybackEvent or the metronome-only branch.
            // Scheduling state is cleared first, so without a part manager or iterator nothing
            // stays pending.
            interruptWaiting.Reset();
            nextIteratorTimestamp = null;
            playNextMetronomeAt = null;
            closestNextTimestamp = null;
            currentMeasure = null;
            beatCounter = 0;
            fermataActive = false;
            stopAllCurrentlyPlayingNotes();
            if (musicPartManager != null)
            {
                // A new iterator from the part manager replaces the old one and starts from its
                // initial position.
                iterator = musicPartManager.getIterator();
            }
            if (iterator == null)
            {
                return;
            }

            // The start position is recorded so the first cursor update reports it.
            currentIteratorSourceTimeStamp = iterator.CurrentSourceTimestamp;
            nextIteratorTimestamp = iterator.CurrentUnrolledTimestamp;
            currentMeasure = iterator.CurrentMeasure;
            currentMeasureIndex = iterator.CurrentMeasureIndex;
            currentRepetition = iterator.CurrentRepetition;
            //first measure can have other start rhythm than rest
            startRhythmBeats = iterator.currentPlaybackSettings().Rhythm.Numerator;
            startRhythmDenominator = iterator.currentPlaybackSettings().Rhythm.Denominator;
            Fraction precountDuration = new Fraction(0, 1, 0, true);
            // The precount is one bar of the starting rhythm, fitted to what is left of the
            // starting measure. In 4/4 from the top of a bar the rest is 1 and the difference 0,
            // so one bar is counted. With 3/4 left the difference 1/4 is a cut of 0.25, below
            // half, so 5/4 is counted. With a 1/4 pickup the difference 3/4 is a cut of 0.75, so
            // only 3/4 is counted and the bar closes on the pickup.
            if (shallPrecount)
            {
                isPreCounting = true;
                Fraction startRhythm = new Fraction(startRhythmBeats, startRhythmDenominator, 0, true);
                Fraction remainingMeasureDuration
                    = Fraction.plus(musicPartManager.MusicSheet.SourceMeasures[currentMeasureIndex].AbsoluteTimestamp,
                                musicPartManager.MusicSheet.SourceMeasures[currentMeasureIndex].Duration)
                        .sub(currentIteratorSourceTimeStamp);
                // precountDuration and startRhythm are the same object from here on, so the add
                // below changes both; otherOption and relativeCut are already computed by then.
                precountDuration = startRhythm;
                if (startRhythm >= remainingMeasureDuration)
                {
                    Fraction otherOption = Fraction.minus(startRhythm, remainingMeasureDuration);
                    float relativeCut = otherOption.RealValue / startRhythm.RealValue;
                    if (relativeCut < 0.5f)
                    {
                        precountDuration.add(otherOption);
                    }
                    else
                    {
                        precountDuration = otherOption;
                    }
                }
            }
            // The metronome base and first beat lie precountDuration before the first note; the
            // clock starts earlier still by PrerollDuration when that is positive.
            currentMetronomeBaseTimestamp = playNextMetronomeAt = Fraction.minus(iterator.CurrentUnrolledTimestamp, precountDuration);
            Fraction preTime = currentMetronomeBaseTimestamp;
            if (PrerollDuration != null &&
                PrerollDuration.RealValue > 0)
            {
                preTime = Fraction.minus(preTime, PrerollDuration);
            }
            // The clock starts before the first note, at the tempo held in the current playback
            // settings, which setTempo keeps scaled by the user and impact factors.
            timingSource.setTimeAndBpm(preTime, iterator.currentPlaybackSettings().BeatsPerMinute);
            calculateClosestNextTimestamp();
        }

        /// <summary>
        /// create a list of all future actions (each timestamp by that time) that are to come and pick the soonest of them
        /// </summary>
        /// <param name="timestamps">the list of timestamps (default is null which leads to a new empty list)</param>
        protected virtual void calculateClosestNextTimestamp(List<Fraction> timestamps = null)
        {
            // Takes the smallest of the earliest note end, the next iterator step and the next
            // beat, each only when set; with none of them closestNextTimestamp is null and the
            // loop does not sleep.
            if (timestamps == null)
            {
                timestamps = new List<Fraction>();
            }
            if (notesToStop.Count > 0)
            {
                timestamps.Add(notesToStop.Keys.Min());
            }
            if (nextIteratorTimestamp != null)
            {
                timestamps.Add(nextIteratorTimestamp);
            }
            if (playNextMetronomeAt != null)
            {
                timestamps.Add(playNextMetronomeAt);
            }
            if (timestamps.Count > 0)
            {
                closestNextTimestamp = timestamps.Min();
            }
            else
            {
                closestNextTimestamp = null;
            }
        }
        protected virtual void handleEndReached()
        {
            // The default end handling pauses, which closes the gate, stops notes and raises
            // PauseOccurred.
            pause();
        }
        protected virtual void updateScoreCursorPosition(bool resetOccurred)
        {
            // Nothing is published without a handler or while the core is in manual mode.
            if (CursorPositionChanged != null && solnoLorInterface.Mode != PsMode.Manual)
            {
                Fraction timestampToPublish = currentTimestamp;
                // During the precount the clock is still before the first note, so the first
                // note's timestamp is published instead.
                if (isPreCounting)
                {
                    timestampToPublish = iterator.CurrentUnrolledTimestamp;
                }
                scorePositionChangedData.CurrentMeasureIndex = currentMeasureIndex;
                scorePositionChangedData.CurrentRepetition = currentRepetition;
                scorePositionChangedData.PredictedPosition = timestampToPublish;
                // The BPM sent is the sheet's playback setting, not the scaled currentBPM.
                scorePositionChangedData.CurrentBpm
                    = musicPartManager.MusicSheet.SheetPlaybackSetting.BeatsPerMinute;
                scorePositionChangedData.ResetOccurred = resetOccurred;
                CursorPositionChanged(currentIteratorSourceTimeStamp, scorePositionChangedData);
            }
        }
        private void stopMetronomeSound()
        {
            // Both click keys are stopped because the flag does not record which sample played.
            if (metronomeSoundPlayed)
            {
                if (audioPlayer != null)
                {
                    audioPlayer.stopSound(metronomeNoteFirstBeat.channel, metronomeNoteFirstBeat.key);
                    audioPlayer.stopSound(metronomeNote.channel, metronomeNote.key);
                }
                metronomeSoundPlayed = false;
            }
        }
        private void playMetronomeSound(bool playFirstBeatSample)
        {
            // Clicks sound when the metronome is audible or soloed, and in any case during the
            // precount, which also skips solo attenuation. With SoloActive and an attenuation of
            // 0.25, a metronome at volume 0.8 that is not soloed clicks at 0.2; at the default 0
            // it is silent and metronomeSoundPlayed stays false.
            if ((metronome.Audible || metronome.Solo) || isPreCounting)
            {
                float myVolume = metronome.Volume;
                if (!isPreCounting && (SoloActive && !metronome.Solo))
                {
                    myVolume = myVolume * SoloAttenuationValue;
                }
                if (myVolume > 0)
                {
                    if (playFirstBeatSample)
                    {
                        try
                        {
                            if (audioPlayer != null)
                            {
                                // Each click goes both to the MIDI player as a 1000 ms note and to
                                // the sample player.
                                audioPlayer.playSound(metronomeNoteFirstBeat.channel, metronomeNoteFirstBeat.key, myVolume,
                                    1000);
                            }
                            if (audioMetronomePlayer != null)
                            {
                                audioMetronomePlayer.playFirstBeatSample(myVolume);
                            }
                        }
                        catch (Exception e)
                        {
                            MethodBase callingMethodInfo = MethodBase.GetCurrentMethod();
                            Logger.DefaultLogger.logError(LogLevel.ERROR,
                                callingMethodInfo.DeclaringType.Name + ": " + callingMethodInfo.Name, e);
                        }
                    }
                    else
                    {
                        try
                        {
                            if (audioPlayer != null)
                            {
                                audioPlayer.playSound(metronomeNote.channel, metronomeNote.key, myVolume, 1000);
                            }
                            if (audioMetronomePlayer != null)
                            {
                                audioMetronomePlayer.playBeatSample(myVolume);
                            }
                        }
                        catch (Exception e)
                        {
                            MethodBase callingMethodInfo = MethodBase.GetCurrentMethod();
                            Logger.DefaultLogger.logError(LogLevel.WARN,
                                callingMethodInfo.DeclaringType.Name + ": " + callingMethodInfo.Name, e);
                        }
                    }
                    metronomeSoundPlayed = true;
                }
            }
        }
        private void stopFinishedNotes()
        {
            // Notes ending at or before the current clock time are stopped, or all of them when
            // there is no clock time yet. The due keys are copied to a list first, because entries
            // are removed during the walk.
            List<Fraction> timestampsFinished;
            if (currentTimestamp != null)
            {
                timestampsFinished = notesToStop.Keys.Where(ts => ts <= currentTimestamp).ToList();
            }
            else
            {
                timestampsFinished = notesToStop.Keys.ToList();
            }
            foreach (Fraction finishedTime in timestampsFinished)
            {
                List<ChannelNote> notes = notesToStop[finishedTime];
                if (audioPlayer != null)
                {
                    foreach (ChannelNote channelNote in notes)
                    {
                        audioPlayer.stopSound(channelNote.channel, channelNote.key);
                    }
                }
                List<Note> equivNotes = new List<Note>();
                foreach (ChannelNote note in notes)
                {
                    note.note.State = NoteState.NORMAL;
                    equivNotes.Add(note.note);
                }
                if (highlightPlayedNotes)
                {
                    if (NotesPlaybackEventOccurred != null)
                    {
                        NotesPlaybackEventOccurred(equivNotes);
                    }
                }
                notesToStop.Remove(finishedTime);
            }
        }
        private void processTempoInstructions()
        {
            // The tempo is changed only when the iterator's BPM differs from the reference by more
            // than 0.001, so float noise does not reset the clock each pass; fermatas are checked
            // afterwards.
            if (Math.Abs(currentReferenceBPM - iterator.CurrentBpm) > 0.001f)
            {
                changeTempo(iterator.CurrentBpm);
            }
            handleFermata();
        }
        private void handleFermata()
        {
            try
            {
                // Playback slows only when every instrument has a fermata here. Lists of
                // instruments with entries at this position are rebuilt with one flag per voice
                // entry, instruments without entries keep their previous lists, and an empty list
                // counts as no fermata.
                bool fermataFound = false;
                if (!iterator.EndReached)
                {
                    if (currentTimestamp >= iterator.CurrentUnrolledTimestamp)
                    {
                        //prepare list
                        foreach (VoiceEntry entry in iterator.CurrentVoiceEntries)
                        {
                            // A voice entry whose instrument is not in activeFermatas throws here
                            // and lands in the catch below.
                            activeFermatas[entry.ParentVoice.Parent].Clear();
                        }

                        //assign all fermata values in dict
                        foreach (VoiceEntry entry in iterator.CurrentVoiceEntries)
                        {
                            bool fermata = (entry.Fermata != null);//may also be Expressions.AbstractFermata
                            activeFermatas[entry.ParentVoice.Parent].Add(fermata);
                        }

                        //true if all instruments have fermata in this timestamp
                        fermataFound = true;
                        foreach (KeyValuePair<Instrument, List<bool>> instrument in activeFermatas)
                        {
                            bool fermataCounter = false;
                            foreach (bool fermata in instrument.Value)
                            {
                                fermataCounter |= fermata;
                            }
                            fermataFound &= fermataCounter;
                        }
                    }
                }
                // While a fermata is active the tempo is a third of the iterator's BPM, e.g. 90
                // becomes 30, and the BPM is restored when it ends; fermataActive stops the
                // division from being applied twice.
                if (fermataFound)
                {
                    if (!fermataActive)
                    {
                        fermataActive = true;
                        changeTempo(iterator.CurrentBpm / 3.0f);
                    }
                }
                else
                {
                    if (fermataActive)
                    {
                        fermataActive = false;
                        changeTempo(iterator.CurrentBpm);
                    }
                }
            }
            catch (Exception e)
            {
                MethodBase callingMethodInfo = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.ERROR, callingMethodInfo.DeclaringType.Name + ": " + callingMethodInfo.Name, e);
            }
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="newTempoInBPM"></param>
        private void changeTempo(float newTempoInBPM)
        {
            // Each call is logged at WARN level; a tempo of zero or below is ignored, and a valid
            // one becomes the reference that setTempo scales.
            Logger.DefaultLogger.log(LogLevel.WARN, "PlaybackManager.changeTempo", string.Format("current tempo in BPM: {0}", newTempoInBPM));
            if (newTempoInBPM > 0)
            {
                currentReferenceBPM = newTempoInBPM;
                setTempo();
            }
        }
        protected virtual void setTempo()
        {
            // Pushes the scaled tempo to the clock: sheet start 120, reference 60, impact 0.5 and
            // user factor 1.2 give (60 − 120) × 0.5 + 120 = 90, then 90 × 1.2 = 108 BPM.
            currentBPM = tempoUserFactor * getCurrentReferenceBPM();
            timingSource.setBpm(currentBPM);
        }
        protected float getCurrentReferenceBPM()
        {
            // tempoImpactFactor blends between tempos: 0 keeps the sheet start tempo, 1 follows
            // the reference fully, and values between move part of the way.
            return (currentReferenceBPM - sheetStartBPM) * tempoImpactFactor + sheetStartBPM;
        }
        /// <summary>
        /// convert a note to a MIDI key value
        /// </summary>
        /// <param name="note">a Note object</param>
        private static int noteToMidiKey(Note note)
        {
            // Shifts the HalfTone value up by 12, e.g. 48 gives key 60.
            return note.HalfTone + 12;
        }
        /// <summary>
        /// convert a note to a MIDI key value with drumkit mapping
        /// </summary>
        /// <param name="note">a Note object</param>
        private static int noteToMidiDrumKey(Note note)
        {
            // Positions in octaves 1 to 3, chosen by fundamental note and head shape, map to fixed
            // drum keys, and any other note falls back to HalfTone minus 12. Head shapes not
            // listed in a case take that case's default. Callers pass only notes with a Pitch.
            int result = note.HalfTone - 12;
            switch (note.Pitch.Octave)
            {
                case 1:
                    switch (note.Pitch.FundamentalNote)
                    {
                        case NoteEnum.D:
                            switch (note.HeadShape)
                            {
                                case Note.NoteHeadShape.NORMAL:
                                default:
                                    return 44;
                            }
                        case NoteEnum.E:
                            switch (note.HeadShape)
                            {
                                case Note.NoteHeadShape.NORMAL:
                                default:
                                    return 35;
                            }
                        case NoteEnum.F:
                            switch (note.HeadShape)
                            {
                                case Note.NoteHeadShape.NORMAL:
                                default:
                                    return 36;
                            }
                        case NoteEnum.G:
                            switch (note.HeadShape)
                            {
                                case Note.NoteHeadShape.NORMAL:
                                default:
                                    return 41;
                            }
                        case NoteEnum.A:
                            switch (note.HeadShape)
                            {
                                case Note.NoteHeadShape.NORMAL:
                                default:
                                    return 43;
                            }
                        case NoteEnum.B:
                            switch (note.HeadShape)
                            {
                                case Note.NoteHeadShape.TRIANGLE:
                                    return 54;
                                default:
                                    return 47;
                            }
                        default:
                            return result;
                    }
                case 2:
                    switch (note.Pitch.FundamentalNote)
                    {
                        case NoteEnum.C:
                            switch (note.HeadShape)
                            {
                                case Note.NoteHeadShape.X:
                                    return 37;
                                default:
                                    return 38;
                            }
                        case NoteEnum.D:
                            switch (note.HeadShape)
                            {
                                case Note.NoteHeadShape.X:
                                    return 59;
                                default:
                                    return 48;
                            }
                        case NoteEnum.E:
                            switch (note.HeadShape)
                            {
                                case Note.NoteHeadShape.X:
                                    return 42;//hhc
                                case Note.NoteHeadShape.CIRCLEX:
                                    return 46;//ohh
                                case Note.NoteHeadShape.TRIANGLE:
                                    return 56;//cowb high
                                default:
                                    return 50;//rim tom high
                            }
                        case NoteEnum.F:
                            switch (note.HeadShape)
                            {
                                case Note.NoteHeadShape.CIRCLEX:
                                    return 53;//riding cymbal cup
                                default:
                                    return 51;//ride cym 1
                            }
                        case NoteEnum.G:
                            switch (note.HeadShape)
                            {
                                case Note.NoteHeadShape.CIRCLEX://open
                                    return 46;
                                default://closed
                                    return 42;
                            }
                        case NoteEnum.A:
                            switch (note.HeadShape)
                            {
                                case Note.NoteHeadShape.NORMAL:
                                default:
                                    return 49;//Crash 1
                            }
                        case NoteEnum.B:
                            switch (note.HeadShape)
                            {
                                case Note.NoteHeadShape.NORMAL:
                                default:
                                    return 57;//crash 2
                            }
                        default:
                            return result;
                    }
                case 3:
                    switch (note.Pitch.FundamentalNote)
                    {
                        case NoteEnum.C:
                            switch (note.HeadShape)
                            {
                                case Note.NoteHeadShape.CIRCLEX:
                                    return 52;//chinese 
                                default:
                                    return 55;//splash
                            }
                        default:
                            return result;
                    }
                default:
                    return result;
            }
        }
        /// <summary>
        ///super inefficient way to check if SOLO is enabled (only checks individual activations and resets if all are inactive)
        /// </summary>
        public void checkForSoloDeactivated()
        {
            // Only clears SoloActive and never sets it; a part manager must be loaded, because
            // MusicSheet is read from it.
            if (musicPartManager.MusicSheet == null)
            {
                SoloActive = false;
            }
            else
            {
                bool solo = false;
                foreach (Instrument instrument in musicPartManager.MusicSheet.Instruments)
                {
                    foreach (Staff staff in instrument.Staves)
                    {
                        solo = solo || staff.Solo;
                    }
                    foreach (Voice voice in instrument.Voices)
                    {
                        solo = solo || voice.Solo;
                    }
                }
                solo = solo || Metronome.Solo;
                if (!solo)
                {
                    SoloActive = false;
                }
            }
        }

        /// <summary>
        /// playback triggered by iterator
        /// The iterator init and per step callback must be called in the user application
        /// </summary>
        public virtual void moveToNextFired(List<ITimelineEntity> timelineEntities, MusicPartManagerIterator firingIterator, bool playNotes = true)
        {
            // Entities fired while the core is not running are dropped without sounding.
            if (solnoLorInterface.RunningState == PsState.Running)
            {
                foreach (ITimelineEntity entity in timelineEntities)
                {
                    processFiredEntity(entity, firingIterator, playNotes);
                }
            }
        }

        protected virtual void processFiredEntity(ITimelineEntity entity, MusicPartManagerIterator firingIterator, bool playNotes = true)
        {
            // Only vertical staff-entry containers are played; other timeline entities are
            // ignored.
            if (entity is VerticalSourceStaffEntryContainer)
            {
                bool somethingNew = false;
                List<Note> playedNotes = new List<Note>();
                if (DoPlayback)
                {
                    foreach (SourceStaffEntry staffEntry in (entity as VerticalSourceStaffEntryContainer).StaffEntries)
                    {
                        if (staffEntry == null)
                        {
                            continue;
                        }
                        // With playNotes false every staff entry is skipped, so no note starts and
                        // no cursor update follows from here.
                        if (!playNotes)
                        {
                            continue;
                        }
                        foreach (VoiceEntry ventry in staffEntry.VoiceEntries)
                        {
                            // Entries without notes or not audible are skipped, and so are tie
                            // continuations, whose first note is not the tie's start note.
                            if (ventry.Notes.Count == 0 || !ventry.isAudible())
                            {
                                continue;
                            }
                            if (ventry.hasTie())
                            {
                                Note startNote = ventry.Notes[0];
                                if (startNote.NoteTie != null && !(startNote.NoteTie.StartNote == startNote))
                                {
                                    continue;
                                }
                            }
                            somethingNew = true;
                            bool durationModifier = (ventry.DurationModifier != null);
                            bool hasVolumeModifier = (ventry.VolumeModifier != null);
                            Instrument instrument = ventry.ParentVoice.Parent;
                            Staff staff = ventry.Notes[0].ParentStaff;
                            // The channel comes from the staff map, but any instrument with the
                            // percussion sound plays on the fixed percussion channel.
                            int channel = instrumentToMidiChannelDict[staff];
                            bool isPercussionChannel = ((int) (instrument.MidiInstrumentId)) == (int)MidiInstrument.Percussion;
                            if (isPercussionChannel)
                            {
                                channel = percussionChannel;
                            }
                            // The staff's active continuous dynamic, if any, sets the channel
                            // volume from its value interpolated at the current source timestamp;
                            // a negative value leaves the volume unchanged.
                            int iPart = staff.IdInMusicSheet;
                            ContinuousDynamicExpression cdEx
                                = iterator.ActiveDynamicExpressions[iPart] as ContinuousDynamicExpression;
                            if (cdEx != null)
                            {
                                float scaling = cdEx.getInterpolatedDynamic(iterator.CurrentSourceTimestamp);
                                if (scaling >= 0.0f)
                                {
                                    float realVolume = calculateFinalVolume(scaling);
                                    try
                                    {
                                        if (audioPlayer != null)
                                        {
                                            audioPlayer.setVolume(channel, realVolume);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        MethodBase callingMethodInfo = MethodBase.GetCurrentMethod();
                                        Logger.DefaultLogger.logError(LogLevel.ERROR, callingMethodInfo.DeclaringType.Name + ": " + callingMethodInfo.Name, e);
                                    }
                                }
                            }
                            // Base volume is instrument × staff × voice volume, e.g. 0.8 × 1 × 0.9
                            // = 0.72. With a solo active and none of the three soloed, it is
                            // scaled by SoloAttenuationValue; a volume modifier raises it by 1.3
                            // capped at 1, so 0.72 becomes 0.936 and 0.9 becomes 1.
                            float localBaseVolume = instrument.Volume * ventry.ParentSourceStaffEntry.ParentStaff.Volume * ventry.ParentVoice.Volume;
                            bool useAttenuation = SoloActive && (!instrument.Solo && !ventry.ParentVoice.Solo && !ventry.ParentSourceStaffEntry.ParentStaff.Solo);
                            if (useAttenuation)
                            {
                                localBaseVolume = localBaseVolume * SoloAttenuationValue;
                            }
                            if (hasVolumeModifier)
                            {
                                localBaseVolume *= 1.3f;
                                localBaseVolume = Math.Min(1, localBaseVolume);
                            }
                            foreach (Note playbackNote in ventry.Notes.Where(n => n.Pitch != null))
                            {
                                int noteKey;
                                if (isPercussionChannel)
                                {
                                    noteKey = noteToMidiDrumKey(playbackNote);
                                }
                                else
                                {
                                    noteKey = noteToMidiKey(playbackNote);
                                }
                                // A sub-instrument's volume replaces the instrument's in the
                                // product, attenuation and modifier are applied again, and its
                                // non-negative FixedKey replaces the computed key.
                                if (playbackNote.PlaybackInstrumentId != null)
                                {
                                    SubInstrument subInst = instrument.getSubInstrument(playbackNote.PlaybackInstrumentId);
                                    if (subInst != null)
                                    {
                                        if (subInst.FixedKey >= 0)
                                        {
                                            noteKey = subInst.FixedKey;
                                        }
                                        localBaseVolume = subInst.Volume * ventry.ParentSourceStaffEntry.ParentStaff.Volume * ventry.ParentVoice.Volume;
                                        if (useAttenuation)
                                        {
                                            localBaseVolume = localBaseVolume * SoloAttenuationValue;
                                        }
                                        if (hasVolumeModifier)
                                        {
                                            localBaseVolume *= 1.3f;
                                            localBaseVolume = Math.Min(1, localBaseVolume);
                                        }
                                    }
                                }
                                Fraction playbackEndTimestamp = Fraction.plus(iterator.CurrentUnrolledTimestamp, playbackNote.PlaybackLength);
                                Fraction playbackDuration = Fraction.createFromFraction(playbackNote.PlaybackLength);
                                // A duration modifier shortens the note to two thirds, e.g. 1/4
                                // becomes 2/12, and moves the end timestamp with it.
                                if (durationModifier)
                                {
                                    playbackDuration = new Fraction((playbackDuration.Numerator * 2), (playbackDuration.Denominator * 3), 0, true);
                                    playbackEndTimestamp = Fraction.plus(iterator.CurrentUnrolledTimestamp, playbackDuration);
                                }
                                try
                                {
                                    if (audioPlayer != null)
                                    {
                                        audioPlayer.playSound(channel, noteKey, localBaseVolume, timingSource.getDurationInMs(playbackDuration));
                                    }
                                }
                                catch (Exception e)
                                {
                                    MethodBase callingMethodInfo = MethodBase.GetCurrentMethod();
                                    Logger.DefaultLogger.logError(LogLevel.ERROR, callingMethodInfo.DeclaringType.Name + ": " + callingMethodInfo.Name, e);
                                }
                                // Each pitched note is filed under its end timestamp even when the
                                // player call failed, so every started note has a scheduled stop.
                                if (!notesToStop.ContainsKey(playbackEndTimestamp))
                                {
                                    notesToStop.Add(playbackEndTimestamp, new List<ChannelNote>());
                                }
                                notesToStop[playbackEndTimestamp].Add(new ChannelNote(playbackNote, noteKey, channel));
                                if (highlightPlayedNotes)
                                {
                                    playbackNote.State = NoteState.PLAYED;
                                    playedNotes.Add(playbackNote);
                                }
                            }
                        }
                    }
                }
                if (highlightPlayedNotes && NotesPlaybackEventOccurred != null)
                {
                    NotesPlaybackEventOccurred(playedNotes);
                }
                // The cursor moves only for a step that started at least one note; resetRequested
                // tells it whether a reset is still pending.
                if (somethingNew)
                {
                    updateScoreCursorPosition(resetRequested);
                }
            }
        }

        public void jumpToTimestampFired(Fraction timestamp, MusicPartManagerIterator firingIterator)
        {
            // On an iterator jump every sounding and pending note is stopped, so no note from the
            // old position keeps sounding.
            stopAllCurrentlyPlayingNotes();
        }
        /// <summary>
        /// Pairs a MIDI key and channel with the note that produced it; the click notes use the
        /// two-argument constructor and carry no note, while notesToStop holds only entries with a
        /// note.
        /// </summary>
        private struct ChannelNote
        {
            public Note note;
            public int key;
            public int channel;
            public ChannelNote(int k, int c)
            {
                key = k;
                channel = c;
                note = null;
            }
            public ChannelNote(Note n, int k, int c)
            {
                note = n;
                key = k;
                channel = c;
            }
        }
    }
}
