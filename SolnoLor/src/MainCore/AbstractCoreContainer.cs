/*
 * Coordinates one open score with playback, score following, the pitch monitor, audio input and
 * user settings. Most public request methods do not act directly: they add a closure to
 * commandQueue, and commandsProcessingQueueWorkingLoop takes and runs these one at a time, so the
 * underscore methods and the protected setters run on that single worker in call order. The fields
 * musicSheet, mode, runningState and the playback manager are shared by all of these commands.
 * Results go back to callers only through the delegate properties, such as ModeChanged,
 * MusicSheetChanged, InstrumentParameterChanged and MessageOccurred. Opening a sheet replaces and
 * disposes the previous one, and closing a sheet queues further commands that run after it has
 * been cleared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Enums;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Parametrization;
using SolnoLor.Common.Delegates;
using SolnoLor.Common.FileIO;
using SolnoLor.Common.Threading;
using SolnoLor.Common.PracticeSessions;
using SolnoLor.Common.Audio;
using SolnoLor.MainCore;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.ScoreIO;
using SolnoLor.RenderingCommon;
using SolnoLor.Midi;
using Pitch = SolnoLor.Common.DataObjects.Pitch;
using GalmeTix.FileIO;
using System.Xml.Linq;
using System.IO;
using Xamarin.Essentials;
using System.Runtime.ExceptionServices;

namespace MainCore
{
	public abstract partial class AbstractCoreContainer : ISolnoLorInterface, IInstrumentController, IMessageViewer, ISolnoLorPlaybackClient, ICoreStateReporter, IPlaybackController, ISolnoLorClient_partRequestStates, IDisposable
	{
		#region fields

		// substitutes
		protected readonly LoopingPlaybackManager playbackManager;
		/// <summary>
		/// Shared parameter set: ChunkSize and SamplingFrequency are read when an audio input is
		/// opened, and the score-following impact and key-shift values are written through it.
		/// </summary>
		protected readonly Parameters parameters;
		/// <summary>
		/// initializeAudioComponents does nothing unless this is non-null.
		/// </summary>
		protected readonly ISolnoLorFactory factory;
		/// <summary>
		/// Lists the inputs, opens the selected one in setAudioInput and holds the delegate exposed
		/// by AudioSourceLevelChanged.
		/// </summary>
		protected readonly AudioSourceManager audioSourceManager;
		/// <summary>
		/// Read only by RecordingFilepath, which returns null while this is null.
		/// </summary>
		protected readonly Recorder recorder;
		protected readonly IFontManager tmh;
		/// <summary>
		/// May be null; every use here is guarded, and when it is null Following mode only
		/// reconfigures playback and PitchMonitorEnabled reads false.
		/// </summary>
		protected readonly IProcessingPipeline processingPipeline;
		/// <summary>
		/// Persistent key/value store for the microphone, metronome audibility, key shift and
		/// impact values; closeMusicSheet_ saves it to disk.
		/// </summary>
		protected readonly ISettings settings;
		/// <summary>
		/// Used only by sendFeedback, and only when it reports isSetup.
		/// </summary>
		protected readonly IMailController sendMail;

		/// <summary>
		/// A null player means no sound output: HasSoundOutput, AvailableSoundFonts,
		/// setSoundFontFilePath and setMainTuning all test it first.
		/// </summary>
		protected readonly IAudioPlayer audioPlayer;
		protected readonly IStatusBarManager statusBar;

		// modules and enums
		protected BlockingList<Action> commandQueue;
		/// <summary>
		/// Builds a MusicSheet from MusicXML documents; MIDI files instead go through a MidiReader
		/// that is created for each call.
		/// </summary>
		protected MusicSheetReader sheetReader;
		/// <summary>
		/// The current sheet or null. openMusicSheetFromStream replaces it, and closeMusicSheet_
		/// disposes it and sets it to null.
		/// </summary>
		protected MusicSheet musicSheet;
		/// <summary>
		/// reset_ notifies it before anything else in each reset.
		/// </summary>
		protected SessionManager sessionManager;

		/// <summary>
		/// Backing fields for Mode, Tool and RunningState; writes go through the setters so that
		/// listeners are notified.
		/// </summary>
		protected PsMode mode;
		protected PsTool tool;
		protected PsState runningState;

		// flags
		protected bool running; //for close application
		/// <summary>
		/// Written only by setRecordingState, which runs as a queued command, and read through
		/// Record.
		/// </summary>
		protected bool record;
		/// <summary>
		/// Raised around file loading in openMusicSheetFromPath and cleared in its finally block.
		/// </summary>
		protected bool isBusy;

		// values
		protected float dynamicInstructionsImpact;
		/// <summary>
		/// Cached copies of the values that are also pushed into parameters when a pipeline exists;
		/// see setTempoInstructionsImpact.
		/// </summary>
		protected float tempoInstructionsImpact;
		/// <summary>
		/// Set to true after every load in openMusicSheetFromPath that does not throw, even when
		/// the sheet was rejected.
		/// </summary>
		protected bool firstLoopActivation;
		/// <summary>
		/// Cleared whenever looping is enabled in requestLoop.
		/// </summary>
		protected bool loop_setEndMarker;
		/// <summary>
		/// Audible flags saved in sheet order when the pitch monitor turns on. They are restored
		/// only when their count still equals the number of instruments, and each
		/// openMusicSheetFromPath call clears them first.
		/// </summary>
		protected List<bool> previousInstrumentAudibleSettings;
		/// <summary>
		/// Time of the last queued reset; a second reset less than 500 ms later jumps to the start
		/// of the piece.
		/// </summary>
		protected DateTime lastResetTimestamp;

		/// <summary>
		/// Only stored and exposed through DeleteMusicSheet.
		/// </summary>
		protected bool deleteMusicSheet;
		#endregion Constructors

		#region internalDelegates


		/// <summary>
		/// Nested delegate. The StateChanged property names the one from SolnoLor.Common.Interfaces
		/// in full, so the two do not clash there.
		/// </summary>
		public delegate void StateChangedDelegate(PsState state);
		#endregion

		#region protectedMethods

		public abstract void render();

		public abstract void freeMemory();

		/// <summary>
		/// Runs on the command worker, because userDisplayInteractionDelegate queues it.
		/// </summary>
		protected abstract void handleUserDisplayInteraction(PointF_2D relativePositionOnDisplay, PointF_2D positionOnMusicSheet, InteractionType type);

		/// <summary>
		/// Called from inside queued commands, for example by the double-press reset with a zero
		/// fraction. The public request overloads below are the entry points for callers.
		/// </summary>
		protected abstract void setStartPosition(Fraction newStartPosition);

		public abstract void requestStartPosition(Fraction newStartPosition);

		public abstract void requestStartPosition(int MeasureNumber);

		public abstract void requestEndPosition(Fraction newEndPosition);

		public abstract void requestEndPosition(int MeasureNumber);
		#endregion

		#region publicProperties

		/// <summary>
		/// Receives the sheet's playback settings on each successful load and the user's tempo
		/// changes. It is reset by resetOccurred when there is no playback manager.
		/// </summary>
		public ITimingSource TimingSource { get; protected set; }

		public bool HasSoundOutput
		{
			get { return audioPlayer != null; }
		}		

		public bool DeleteMusicSheet
		{
			get { return deleteMusicSheet; }
			set { deleteMusicSheet = value; }
		}

		/// <summary>
		/// Pass-through to the playback manager. It is not queued, so it runs on the caller's
		/// thread; the same holds for PostrollDuration.
		/// </summary>
		public Fraction PrerollDuration
		{
			set { playbackManager.PrerollDuration = value; }
			get { return playbackManager.PrerollDuration; }
		}

		public Fraction PostrollDuration
		{
			set { playbackManager.PostRollDuration = value; }
			get { return playbackManager.PostRollDuration; }
		}


		/// <summary>
		/// Changing the mode while running first stops and resets. The setter then rewires the
		/// cursor events so that only the source that matches the mode feeds CursorPositionChanged,
		/// configures playback and reinitializes the pipeline.
		/// </summary>
		public virtual PsMode Mode
		{
			get { return this.mode; }
			protected set
			{
				if (this.RunningState == PsState.Running)
				{
					this.stop_();
					this.reset_();
				}

				// Kept for the ModeChanged event and for the loop check below.
				PsMode oldValue = this.mode;
				this.mode = value;

				switch (this.mode)
				{
					// Removing a handler that is not attached has no effect, so each case detaches
					// the sources it does not use, whatever the previous mode was.
					case PsMode.Manual:
						{
							if (this.processingPipeline != null)
							{
								this.processingPipeline.FollowingEnabled = false;
								this.processingPipeline.CursorPositionChanged -= this.cursorPositionChangedFromFollowing;
							}
							this.playbackManager.CursorPositionChanged -= this.cursorPositionChangedFromPlayback;
							this.playbackManager.DoPlayback = false;
							this.playbackManager.Mode = PlaybackMode.MetronomeOnly;
							break;
						}
					case PsMode.Midi:
						{
							if (this.processingPipeline != null)
							{
								this.processingPipeline.FollowingEnabled = false;
								this.processingPipeline.CursorPositionChanged -= this.cursorPositionChangedFromFollowing;
							}
							// Adding a handler that is already attached adds a second one.
							// requestMode compares the modes first, and the other callers here
							// only move from Following to Midi, so Midi is always entered from
							// another mode.
							this.playbackManager.CursorPositionChanged += this.cursorPositionChangedFromPlayback;
							this.playbackManager.DoPlayback = true;
							this.playbackManager.Mode = PlaybackMode.NotesAndMetronome;
							break;
						}
					case PsMode.Following:
						{
							if (this.processingPipeline != null)
							{
								this.processingPipeline.FollowingEnabled = true; //automatically starts the musicFollowing process
								this.processingPipeline.CursorPositionChanged += this.cursorPositionChangedFromFollowing;
							}
							// DoPlayback is false here, so cursorPositionChangedFromFollowing does
							// not call handlePlaybackEvent in this mode.
							this.playbackManager.CursorPositionChanged -= this.cursorPositionChangedFromPlayback;
							this.playbackManager.DoPlayback = false;
							this.playbackManager.Mode = PlaybackMode.NotesAndMetronome;
							break;
						}
				}

				if (this.processingPipeline != null)
				{                    
					// The pipeline is reinitialized after every mode change, including changes
					// into Manual and Midi.
					this.processingPipeline.initialize();
				}

				//inform anyone, who is interested
				if (this.ModeChanged != null)
				{
					// The loop is turned off only when leaving Midi, and only when a
					// ModeChanged handler is attached. requestLoop queues a command, so it runs
					// after the current command finishes, not immediately.
					if (oldValue == PsMode.Midi)
					{
						this.requestLoop(false);
					}

					// Listeners get the new mode first and the old one second.
					this.ModeChanged(this, this.mode, oldValue);
				}

			} //set
		}

		/// <summary>
		/// Has no effect beyond notifying ToolChanged, which fires even when the value does not
		/// change.
		/// </summary>
		public virtual PsTool Tool
		{
			get { return this.tool; }
			protected set
			{
				PsTool oldValue = this.tool;
				this.tool = value;
				if (this.ToolChanged != null)
				{
					this.ToolChanged(this, this.tool, oldValue);
				}
			}
		}

		/// <summary>
		/// StateChanged fires on every set, even when the state does not change.
		/// </summary>
		public virtual PsState RunningState
		{
			get { return this.runningState; }
			protected set
			{
				PsState oldValue = this.runningState;
				this.runningState = value;

				if (this.StateChanged != null)
				{
					this.StateChanged(this, this.runningState, oldValue);
				}
			}
		}

		/// <summary>
		/// With no sheet, returns a new zero fraction, the same value the double-press reset jumps
		/// to.
		/// </summary>
		public virtual Fraction StartPosition
		{
			get
			{
				if (this.musicSheet != null)
				{
					return this.musicSheet.SelectionStart;
				}
				else
				{
					return new Fraction(0, 1, 0, true);
				}
			}
		}

		/// <summary>
		/// Needs an open sheet; unlike StartPosition there is no fallback when musicSheet is null.
		/// </summary>
		public virtual Fraction Position
		{
			get
			{
				return Fraction.createFromFraction(this.musicSheet.CurrentEnrolledPosition);
			}
		}

		/// <summary>
		/// Exceptions from handlers are logged instead of thrown, so a failing listener cannot
		/// interrupt the finally block in openMusicSheetFromPath.
		/// </summary>
		public virtual bool IsBusy
		{
			get { return this.isBusy; }
			protected set
			{
				this.isBusy = value;
				try
				{
					// The delegate is copied to a local so that the null test and the call use the
					// same instance.
					var handler = this.BusyChanged;
					if (handler != null)
					{
						handler(this, this.isBusy);
					}
				}
				catch (Exception e)
                {
					MethodBase method = MethodInfo.GetCurrentMethod();
					Logger.DefaultLogger.logError(LogLevel.Disaster, method.DeclaringType.Name + ": " + method.Name, e);
				}
			}
		}

		/// <summary>
		/// Read from the playback manager, so it reflects a requestLoop call only after the queued
		/// command has run.
		/// </summary>
		public virtual bool Loop
		{
			get { return this.playbackManager.LoopEnabled; }
		}

		public virtual bool Record
		{
			get { return this.record; }
		}

		/// <summary>
		/// False whenever there is no processing pipeline.
		/// </summary>
		public virtual bool PitchMonitorEnabled
		{
			get { return this.processingPipeline != null && this.processingPipeline.PitchMonitorEnabled; }
		}

		public virtual bool DetectTones { get; set; }

		public virtual Parameters Parameters
		{
			get { return this.parameters; }
		}

		/// <summary>
		/// The speed trainer's current value, read live from the playback manager like the loop
		/// start, end, step and pause values below.
		/// </summary>
		public virtual float SpeedTrainerMultiplicator
		{
			get { return this.playbackManager.LoopCurrentValue; }
		}

		public virtual float OriginalBpm
		{
			get { return this.playbackManager.OriginalBpm; }
		}

		public virtual float LoopStartValue
		{
			get { return this.playbackManager.LoopStartValue; }
		}

		public virtual float LoopEndValue
		{
			get { return this.playbackManager.LoopEndValue; }
		}

		public virtual float LoopStepValue
		{
			get { return this.playbackManager.LoopStepValue; }
		}

		public virtual int LoopPauseValue
		{
			get { return this.playbackManager.LoopPauseValue; }
		}

		public virtual bool PreCountActive
		{
			get 
			{
				return this.playbackManager.DoPreCount;
			}
		}

		public virtual bool LoopRepeatPreCountActive
		{
			get
			{
				return this.playbackManager.DoPreCountAtLoopRepeat;
			}
		}

		public virtual float SoloAttenuationValue
		{
			get { return this.playbackManager.SoloAttenuationValue; }
		}

		public virtual List<string> AvailableAudioInputs
		{
			get
			{
				return this.audioSourceManager.AvailableAudioSources;
			}
		}
		#endregion properties

		#region interfaces
		#region ISolnoLorInterface

		#region ISolnoLorInterface.Delegates

		/// <summary>
		/// Raised after a new sheet has loaded and the previous one has been disposed.
		/// </summary>
		public virtual SolnoLor.Common.Interfaces.MusicSheetChangedDelegate MusicSheetChanged { get; set; }

		// parameters
		public virtual MainParameterChangedDelegate MainParameterChanged { get; set; }
		public virtual InstrumentParameterChangedDelegate InstrumentParameterChanged { get; set; }
		public virtual MusicSheetParameterChangedDelegate MusicSheetParameterChanged { get; set; }

		// principal functions
		public virtual ToolChangedDelegate ToolChanged { get; set; }
		public virtual ModeChangedDelegate ModeChanged { get; set; }

		public virtual SolnoLor.Common.Interfaces.StateChangedDelegate StateChanged { get; set; }
		public virtual BusyChangedDelegate BusyChanged { get; set; }

		// cursor position
		public virtual CursorPositionChangedDelegate CursorPositionChanged { get; set; }

		// info
		public virtual ShowMessageDelegate MessageOccurred { get; set; }
		public virtual ShowIndividualizedMessageDelegate IndividualizedMessageOccurred { get; set; }
		public virtual ShowQueryDelegate QueryRequested { get; set; }
		public virtual LoopStateChangedDelegate LoopStateChanged { get; set; }
		/// <summary>
		/// openMusicSheetFromStream reports only failed loads through it, with false.
		/// </summary>
		public virtual CommandProcessingCompletedDelegate CommandProcessingCompleted { get; set; }
		/// <summary>
		/// Stored on the audio source manager rather than on this container, so level updates come
		/// straight from it.
		/// </summary>
		public virtual AudioSourceLevelChangedDelegate AudioSourceLevelChanged
		{
			get
			{
				return this.audioSourceManager.AudioSourceLevelChanged;
			}

			set
			{
				this.audioSourceManager.AudioSourceLevelChanged = value;
			}
		}

		#endregion ISolnoLorInterface.Delegates

		#region ISolnoLorInterface.methods

		public virtual PitchMonitorResultDelegate PitchMonitorResultChanged { get; set; }

		/// <summary>
		/// Raised by requestPitchMonitor after the pipeline flag and the instrument states have
		/// changed.
		/// </summary>
		public virtual PitchMonitorChangedDelegate PitchMonitorChanged { get; set; }

		/// <summary>
		/// Reads the static Pitch.Tuning, which setMainTuning writes.
		/// </summary>
		public virtual float MainTuning
		{
			get { return Pitch.Tuning; }
		}

		/// <summary>
		/// Initializes all required audio components.
		/// </summary>
		public virtual void initializeAudioComponents()
		{
			// The available inputs are published with an empty list as the old value. The stored
			// microphone name is then opened directly on the caller's thread, not through the
			// queue.
			if (this.factory != null)
			{
				MainParameterChanged?.Invoke(this, ProgramParameters.AvailableAudioInputs, this.audioSourceManager.AvailableAudioSources, new List<string>());				

				// An empty default makes setAudioInput look for a source with an empty name when
				// no microphone has been saved.
				string selectedMicrophone = this.settings.getString("General/MicrophoneSettings/SelectedMicrophone", string.Empty);
				this.setAudioInput(selectedMicrophone);                
			}
		}

		public virtual void openMusicSheetFromPath(string filePath)
		{
			// Cleared before the path check, so even a rejected path discards the audible flags
			// saved for the pitch monitor.
			previousInstrumentAudibleSettings.Clear();
			if ((filePath == null) || filePath == string.Empty || !File.Exists(filePath))
			{
				return;
			}

			// Only FileNotFoundException is caught further down; other parse errors propagate to
			// the caller, and the finally block still clears the busy flag.
			this.IsBusy = true;
			try
			{
				// The stream is closed once parsing returns, whether or not a sheet was created.
				using (Stream fileStream = File.Open(filePath, FileMode.Open))
				{
					this.openMusicSheetFromStream(fileStream, filePath);
				}

				this.firstLoopActivation = true;
			}
			finally
			{
				this.IsBusy = false;
			}

			return;
		}
		
		public virtual MusicSheet openMusicSheetFromStream(Stream fileStream, string filePath)
		{
			if (fileStream == null)
			{
				return null;
			}

			// The previous sheet is kept so the result can be compared with it and disposed once a
			// new one is in place.
			MusicSheet thisMusicSheet = this.musicSheet;

			try
			{
				XDocument document = null;
				// The extension is lower-cased, so ".MXL" and ".mxl" take the same branch.
				switch (Path.GetExtension(filePath).ToLower())
				{
					// Compressed MusicXML: the score document is extracted from the archive and
					// then read like plain XML.
					case ".mxl":
						document = MusicXMLReader.extractSheetFromMxl(fileStream);
						this.musicSheet = this.sheetReader.createMusicSheet(new XDocumentElement(document.Root), filePath);
						break;

					case ".xml":
					case ".musicxml":
						document = MusicXMLReader.loadXDocument(fileStream);
						this.musicSheet = this.sheetReader.createMusicSheet(new XDocumentElement(document.Root), filePath);
						break;

					case ".mid":
					case ".midi":
						// The reader is initialized with this container before it creates the
						// sheet.
						var midiReader = new MidiReader();
						midiReader.initialize(this);
						this.musicSheet = (MusicSheet)midiReader.createIMusicSheet(fileStream, filePath);
						break;
				}
			}
			catch (FileNotFoundException fnfx)
			{
				// The user message is formatted with the file path; the log entry also names the
				// sheet that is current when the exception is caught.
				string message = string.Format(GalmeTix.Resources.strings.PsCoreContainer_MusicSheetNotFoundOrNotReadable, filePath);
				string itemStr = "";
				if(this.musicSheet != null)
				{
					itemStr = "musicSheet: " + this.musicSheet?.ToString();
				}
				MethodBase method = MethodInfo.GetCurrentMethod();
				Logger.DefaultLogger.logError(LogLevel.ApplicationError, string.Format("{0}: {1}", method.DeclaringType.Name, method.Name), itemStr, fnfx);
				if(MessageOccurred != null)
				{
					MessageOccurred(MessageBoxType.Error, message, MessageBoxTopic.SheetLoadingProblem, filePath);
				}
				// Control then falls through to the check below. That check finds the sheet
				// unchanged and reports a second time.
				if(CommandProcessingCompleted != null)
				{
					CommandProcessingCompleted(CommandType.openMusicSheet, false);
				}
			}

			// Both a failed parse and a sheet with no measures are reported as "no music sheet".
			// In that case the field keeps whatever the reader returned, which may be null, and
			// that is also the return value. An unknown extension or a file not found leaves the
			// previous sheet in place, unchanged, and null is returned.
			if (this.musicSheet == null || this.musicSheet == thisMusicSheet || this.musicSheet.SourceMeasures.Count == 0)
			{
				var text = GalmeTix.Resources.strings.PsCoreContainer_IsNoMusicSheetError;
				if (this.MessageOccurred != null)
				{
					this.MessageOccurred(MessageBoxType.Error, text, MessageBoxTopic.SheetLoadingProblem, filePath);
				}
				if (CommandProcessingCompleted != null)
				{
					CommandProcessingCompleted(CommandType.openMusicSheet, false);
				}
				return this.musicSheet == thisMusicSheet ? null : this.musicSheet;
			}
			else
			{
				// The order matters: the sheet gets its back-reference and timing settings, and
				// its part manager is initialized before the playback manager is given that part
				// manager.
				this.musicSheet.SolnoLorInterface = this;
				TimingSource.Settings = musicSheet.SheetPlaybackSetting;
				this.musicSheet.MusicPartManager.init();

				// A playback initialization failure is logged and shown, but loading continues and
				// the sheet still becomes current.
				try
				{
					if (this.playbackManager != null)
					{
						this.playbackManager.initialize(this.musicSheet.MusicPartManager);
					}
				}
				catch (Exception ex)
				{
					string message = GalmeTix.Resources.strings.PsCoreContainer_MidiOutputError;
					MethodBase method = MethodInfo.GetCurrentMethod();
					Logger.DefaultLogger.logError(LogLevel.Information, method.DeclaringType.Name + ": " + method.Name, message, ex);
					if (this.MessageOccurred != null)
					{
						message = message + " - Detailed Error Message: " + ex.Message;
						this.MessageOccurred(MessageBoxType.Error, message, MessageBoxTopic.SheetLoadingProblem, filePath);
					}
				}

				if (this.musicSheet != null)
				{
					// The old sheet is disposed only after the new one is ready, and listeners
					// then receive the new sheet.
					if (thisMusicSheet != null)
					{
						thisMusicSheet.Dispose();
					}

					if (this.MusicSheetChanged != null)
					{
						this.MusicSheetChanged(this, this.musicSheet);
					}
				}
				else
				{
					this.musicSheet = thisMusicSheet;
				}

				// set pitch monitor to some instruments if, none have been set
				try
				{
					// Leaves exactly one pitch-monitored instrument. For example, if instruments 0
					// and 2 have it, 2 is cleared; if none has it, instrument 0 is enabled. A
					// sheet without instruments makes the index throw, and that exception is
					// logged.
					int pmActiveCnt = 0;
					foreach (var instrument in musicSheet.Instruments)
					{
						if (instrument.PitchMonitor)
						{
							pmActiveCnt++;
						}
					}

					if (pmActiveCnt > 1)
					{
						// deactivate all but the first
						bool foundOne = false;
						foreach (var instrument in musicSheet.Instruments)
						{
							if (instrument.PitchMonitor)
							{
								if (foundOne)
								{
									instrument.PitchMonitor = false;
								}
								else
								{
									foundOne = true;
								}
							}
						}
					}
					else if (pmActiveCnt == 0)
					{
						// activate the first
						musicSheet.Instruments[0].PitchMonitor = true;
					}

					// else: do nothing...
				}
				catch (Exception ex)
				{
					MethodBase method = MethodInfo.GetCurrentMethod();
					Logger.DefaultLogger.logError(LogLevel.Disaster, method.DeclaringType.Name + ": " + method.Name, ex);
				}

				// With the pitch monitor on, this saves and mutes the new sheet's audible flags at
				// once.
				this.prepareForPitchMonitor(this.PitchMonitorEnabled);

				return this.musicSheet;
			}
		}

		public virtual void closeMusicSheet()
		{
			Logger.DefaultLogger.passCheckpoint("CloseMusicSheet");
			// Queued, so closing runs after every command that is already waiting.
			this.commandQueue.add(delegate
			{
				this.closeMusicSheet_();
			});
		}

		public void Dispose()
		{
			this.dispose();
		}

		/// <summary>
		/// Returns 0 when no sheet is open.
		/// </summary>
		public float getCurrentBeatsPerMinute()
		{
			if (this.musicSheet != null)
			{
				return this.musicSheet.SheetPlaybackSetting.BeatsPerMinute;
			}

			return 0f;
		}

		public void requestInstrumentParameter(int instrumentId, InstrumentParameters parameter, object value)
		{
			Logger.DefaultLogger.passCheckpoint("Request Value: " + value?.ToString() + " for InstrumentParameter: " + parameter.ToString() + " for Instrument: " + instrumentId.ToString());
			// The arguments are captured in the closure and applied on the worker; invalid values
			// only fail there.
			this.commandQueue.add(() => this.setInstrumentParameter(instrumentId, parameter, value));
		}

		public void requestMusicSheetParameter(MusicSheetParameters parameter, object value)
		{

			Logger.DefaultLogger.passCheckpoint("Request Value: " + value?.ToString() + " for MusicSheet Parameter: " + parameter.ToString());
			this.commandQueue.add(() => this.setMusicSheetParameter(parameter, value));
		}

		/// <summary>
		/// Blocks in take until a command arrives. An exception from a command is logged and shown,
		/// and the loop goes on with the next one. running is checked only after a command has run,
		/// so clearing it ends the loop once one more item, which may be null, has been taken.
		/// </summary>
		protected void commandsProcessingQueueWorkingLoop()
		{
			while (this.running)
			{
				try
				{
					Action action = this.commandQueue.take();

					if (action != null)
					{
						action();
					}

				}
				catch (Exception ex)
				{
					string message = GalmeTix.Resources.strings.CoreContainer_UserInputError;
					MethodBase method = MethodInfo.GetCurrentMethod();
					Logger.DefaultLogger.logError(LogLevel.Disaster, method.DeclaringType.Name + ": " + method.Name, message, ex);
					if(MessageOccurred != null)
					{
						this.MessageOccurred(MessageBoxType.Error, message, MessageBoxTopic.Default, null);
					}
				}
			}
		}

		protected virtual void closeMusicSheet_()
		{
			// stop_ and setInstrumentParameter run at once. requestLoop, requestMode and
			// requestPitchMonitor only queue commands, so they run after this method has disposed
			// the sheet and set it to null.
			stop_();
			if (this.Loop)
			{
				this.requestLoop(false);
			}

			if (this.Mode != PsMode.Midi)
			{
				this.requestMode(PsMode.Midi);
			}

			if (PitchMonitorEnabled)
			{
				this.requestPitchMonitor(false);
			}

			if (this.Metronome.Audible)
			{
				// Id -1 addresses the metronome, so this also stores false under its settings key.
				this.setInstrumentParameter(-1, InstrumentParameters.Audible, false);
			}

			if (this.settings != null)
			{
				this.settings.save(); //save flash drive changes to settings file on disk
			}

			if (this.musicSheet != null)
			{
				this.musicSheet.Dispose();
				this.musicSheet = null;
			}
		}

		protected void userDisplayInteractionDelegate(PointF_2D relativePositionOnDisplay, PointF_2D positionOnMusicSheet, InteractionType type)
		{
			// Coordinates are captured and handled later on the command worker.
			this.commandQueue.add(delegate { this.handleUserDisplayInteraction(relativePositionOnDisplay, positionOnMusicSheet, type); });
		}

		/// <summary>
		/// Acts only while Running and does nothing in any other state. This method does not set
		/// RunningState itself.
		/// </summary>
		protected void stop_()
		{
			try
			{
				switch (this.RunningState)
				{
					case PsState.Running:
						{
							switch (this.Mode)
							{
								// Following has no playback to pause, so pauseOccurred is called
								// directly.
								case PsMode.Following:
									{
										this.pauseOccurred(this);
										break;
									}

								case PsMode.Midi:
									{
										if (this.playbackManager != null)
										{
											this.playbackManager.pause();
										}
										else
										{
											this.pauseOccurred(this);
										}

										break;
									}

								case PsMode.Manual:
									{
										if (this.playbackManager != null)
										{
											this.playbackManager.pause();
										}
										else
										{
											this.pauseOccurred(this);
										}

										break;
									}
								default:
									// Thrown for an undefined mode value. The catch below logs it
									// and rethrows it to the command loop.
									throw new ArgumentOutOfRangeException();
							}
						}
						break;
				}
			}
			catch (Exception ex)
			{
				// Logged here and rethrown so the command loop also shows the user error message.
				MethodBase method = MethodInfo.GetCurrentMethod();
				Logger.DefaultLogger.logError(LogLevel.Information, method.DeclaringType.Name + ": " + method.Name, ex);
				throw;
			}
		}

		protected void reset_(bool lockDisplayToCursor = true)
		{
			try
			{
				// The session manager is told first, then the pipeline is reinitialized if a sheet
				// is open, then playback is reset.
				this.sessionManager.resetOccurred();

				if (this.musicSheet != null)
				{
					if (this.processingPipeline != null)
					{                        
						this.processingPipeline.initialize();
					}
				}

				//reset playback part
				if (this.playbackManager != null)
				{
					this.playbackManager.reset();
				}
				else
				{
					// Without a playback manager, resetOccurred resets the timing source instead.
					this.resetOccurred(this);
				}
			}
			catch (Exception ex)
			{
				MethodBase method = MethodInfo.GetCurrentMethod();
				Logger.DefaultLogger.logError(LogLevel.Information, method.DeclaringType.Name + ": " + method.Name, ex);
				throw;
			}
		}

		/// <summary>
		/// Fallback used by reset_ when there is no playback manager.
		/// </summary>
		protected void resetOccurred(object o)
		{
			this.TimingSource.reset();
		}

		protected void setRecordingState(bool record)
		{
			this.record = record;
		}

		protected void setAudioInput(string name)
		{
			MethodBase method = MethodInfo.GetCurrentMethod();
			try
			{
				// The old availability is kept for the AudioInput event sent at the end.
				bool previousSetting = this.AudioSourceAvailable;
				try
				{
					string findName;
					// If setAudioSource throws, this assignment does not happen and
					// AudioSourceAvailable keeps its previous value.
					this.AudioSourceAvailable = 
						audioSourceManager.setAudioSource(
							name,
							parameters.ChunkSize.Value,
							parameters.SamplingFrequency.Value,
							out findName);
					// The name the manager actually found is saved, so the next
					// initializeAudioComponents opens the same device.
					if(this.settings != null && !string.IsNullOrEmpty(findName))
					{
						this.settings.setString("General/MicrophoneSettings/SelectedMicrophone", findName);
					}
				}
				catch (Exception ex)
				{
					Logger.DefaultLogger.logError(LogLevel.ApplicationError, method.DeclaringType.Name + ": " + method.Name, ex);
				}

				// Without a usable microphone, Following cannot work, so the mode drops back to
				// Midi. The setter is used directly because this already runs inside a queued
				// command.
				if (!this.AudioSourceAvailable)
				{
					if (this.Mode == PsMode.Following)
					{
						this.Mode = PsMode.Midi;
					}

					string errMsg = GalmeTix.Resources.strings.CoreContainer_MicError;
					if (this.MessageOccurred != null)
					{
						this.MessageOccurred(MessageBoxType.Warning, errMsg, MessageBoxTopic.Default, null);
					}
				}

				// Listeners get the new availability together with the old one, even when nothing
				// changed.
				if (this.MainParameterChanged != null)
				{
					this.MainParameterChanged(this, ProgramParameters.AudioInput, this.AudioSourceAvailable, previousSetting);
				}

			}
			catch (Exception ex)
			{
				// Catches failures outside the inner block, such as exceptions thrown by the event
				// handlers above.
				string messageText = GalmeTix.Resources.strings.CoreContainer_AudioInputError;
				if (this.MessageOccurred != null)
				{
					this.MessageOccurred(MessageBoxType.Error, messageText, MessageBoxTopic.Default, null);
				}

				Logger.DefaultLogger.logError(LogLevel.Information, method.DeclaringType.Name + ": " + method.Name, messageText, ex);
			}
		}

		protected bool checkInstrumentsForLyricsAndSetVisibility(bool value)
		{
			// Counts instruments that have lyrics or chord symbols; with none, nothing changes and
			// the method returns false.
			int visibleInstruments = 0;

			foreach(var instrument in musicSheet.Instruments)
			{
				if(instrument.HasLyrics || instrument.HasChordSymbols)
				{
					visibleInstruments++;
				}
			}

			if (visibleInstruments <= 0)
			{
				return false;
			}

			// Instruments without lyrics or chords become visible when value is false and hidden
			// when it is true. Those with lyrics or chords are set visible only when value is
			// false. For example, true hides the plain parts and leaves the lyric parts unchanged,
			// while false shows every instrument.
			foreach (var instrument in this.musicSheet.Instruments)
			{
				if (instrument.HasLyrics || instrument.HasChordSymbols)
				{
					if (!value)
					{
						instrument.setInstrumentParameter(InstrumentParameters.Visible, !value);
					}
				}
				else
				{
					instrument.setInstrumentParameter(InstrumentParameters.Visible, !value);
				}
			}

			return true;
		}

		protected void setTempoInstructionsImpact(float value)
		{
			// The field and the event always change; the pipeline parameter is written only when a
			// pipeline exists. Persisting is left to requestTempoInstructionsImpact.
			var oldValue = this.tempoInstructionsImpact;
			this.tempoInstructionsImpact = value;

			if (processingPipeline != null)
			{
				this.parameters.ScoreFollowing_TempoInstructionsImpact.Value = this.tempoInstructionsImpact;
			}

			if (MainParameterChanged != null)
			{
				MainParameterChanged(this, ProgramParameters.TempoInstructionsImpact, this.tempoInstructionsImpact, oldValue);
			}
		}

		protected void setDynamicInstructionsImpact(float value)
		{
			// Same pattern as setTempoInstructionsImpact, for the dynamic-instruction weight.
			var oldValue = this.dynamicInstructionsImpact;
			this.dynamicInstructionsImpact = value;

			if (processingPipeline != null)
			{                
				this.parameters.ScoreFollowing_DynamicInstructionsImpact.Value = this.dynamicInstructionsImpact;
			}

			if (MainParameterChanged != null)
			{
				MainParameterChanged(this, ProgramParameters.DynamicInstructionsImpact, this.dynamicInstructionsImpact, oldValue);
			}
		}

		protected virtual void setInstrumentParameter(int instrumentId, InstrumentParameters parameter, object value)
		{
			// Ignored while no sheet is open, including changes to the metronome.
			if (this.musicSheet == null)
			{
				return;
			}

			// Non-negative ids index the sheet's Instruments list by position. -1 and every other
			// negative id except -2 keep the metronome.
			ISettableInstrument instrument = playbackManager.Metronome;
			if (instrumentId >= 0)
			{
				instrument = this.musicSheet.Instruments[instrumentId];
			}
			else if (instrumentId == -2)
			{
				instrument = this.musicSheet.Instruments.FirstOrDefault(x => x.Id == instrumentId);
			}
			else if (instrumentId == -1 && parameter == InstrumentParameters.Audible && value is bool)
			{
				// The metronome's audibility is persisted before the change is applied, even when
				// it matches the current value.
				this.settings.setBoolean("SolnoLor/Metronome/Audible", (bool)value);
			}
			
			object oldValue = 0;
			switch (parameter)
			{
				case InstrumentParameters.Visible:
					{
						oldValue = instrument.Visible;
						// Casting value to bool throws for a value of the wrong type; the command
						// loop catches and reports it.
						if (instrument.Visible != (bool)value )
						{
							instrument.Visible = (bool)value;
							((IInstrument)instrument).InstrumentParameterChanged?.Invoke(this, instrumentId, parameter, instrument.Visible, oldValue);
						}
						break;
					}

				case InstrumentParameters.Highlight:
					{
						oldValue = instrument.Highlight;
						if (instrument.Highlight != (bool)value)
						{
							instrument.Highlight = (bool)value;
							((IInstrument)instrument).InstrumentParameterChanged?.Invoke(this, instrumentId, parameter, instrument.Highlight, oldValue);
						}
						break;
					}

				case InstrumentParameters.Audible:
					{
						// The requested flag is applied and then undone for a pitch-monitored
						// instrument while the monitor is on, so listeners get the final value.
						oldValue = instrument.Audible;
						bool visible = (bool)value;
						if (instrument.Audible != visible)
						{
							instrument.Audible = visible;
							if (instrument.Audible && PitchMonitorEnabled && instrument.PitchMonitor)
                            {
								instrument.Audible = false;
								var messageText = GalmeTix.Resources.strings.InstrumentSettings_PlaybackWhilePitchMonitorNotAllowed;
								MessageOccurred?.Invoke(MessageBoxType.Info, messageText, MessageBoxTopic.Default, null);
							}

							((IInstrument)instrument).InstrumentParameterChanged?.Invoke(this, instrumentId, parameter, instrument.Audible, oldValue);

							// Only the metronome change can stop a run here.
							if (instrument == Metronome)
							{
								// In MetronomeOnly playback mode, muting the metronome while running
								// stops the run. The non-short-circuit '&' still evaluates both
								// sides, which has no side effects here.
								if (this.playbackManager.Mode == PlaybackMode.MetronomeOnly
									& !instrument.Audible
									&& this.RunningState == PsState.Running)
								{
									this.stop_();
								}
							}

                        }
						break;
					}

				case InstrumentParameters.Solo:
					{
						// The manager's solo state is updated even when the flag is unchanged.
						// true turns solo on, while false lets the manager check whether any solo
						// is left.
						if (instrument.Solo != (bool)value)
						{
							instrument.Solo = (bool)value;
							((IInstrument)instrument).InstrumentParameterChanged?.Invoke(this, instrumentId, parameter, instrument.Solo, oldValue);
						}

						if ((bool)value)
						{
							this.playbackManager.SoloActive = true;
						}
						else
						{
							this.playbackManager.checkForSoloDeactivated();
						}

						break;
					}

				case InstrumentParameters.Follow:
					{
						oldValue = instrument.Following;
						// Only a real change fires the event and resets, which reinitializes the
						// pipeline with the new setting.
						if ((bool)oldValue != (bool)value)
						{
							instrument.Following = (bool)value;
							((IInstrument)instrument).InstrumentParameterChanged?.Invoke(this, instrumentId, parameter, instrument.Following, oldValue);
							this.reset_(false);
						}
						break;
					}

				case InstrumentParameters.PitchMonitor:
					{
						oldValue = instrument.PitchMonitor;
						if ((bool)oldValue != (bool)value)
						{
							instrument.PitchMonitor = (bool)value;
							((IInstrument)instrument).InstrumentParameterChanged?.Invoke(this, instrumentId, parameter, instrument.PitchMonitor, oldValue);
							this.reset_(false);
						}
						break;
					}

				case InstrumentParameters.MidiSound:
					{
						// The value arrives as an int and is cast to the MidiInstrument enum
						// before being sent to playback through setMidiSound.
						oldValue = (int)instrument.MidiInstrumentId;
						if ((int)instrument.MidiInstrumentId != (int)value)
						{
							instrument.MidiInstrumentId = (MidiInstrument)(int)value;
							((IInstrument)instrument).InstrumentParameterChanged?.Invoke(this, instrumentId, parameter, instrument.MidiInstrumentId, oldValue);

							this.setMidiSound(((IInstrument)instrument).Id, instrument.MidiInstrumentId);
						}
						break;
					}

				case InstrumentParameters.MidiVolume:
					{
						oldValue = instrument.Volume;
						// Differences of 1e-6 or less count as equal; for example, 0.5 to
						// 0.5000005 is ignored.
						if (Math.Abs(instrument.Volume - (float)value) > 0.000001f)
						{
							instrument.Volume = (float)value;
							((IInstrument)instrument).InstrumentParameterChanged?.Invoke(this, instrumentId, parameter, instrument.Volume, oldValue);
						}
						break;
					}

				case InstrumentParameters.VoicesPlayback:
                    {
						// The key is the flag and the value lists the voice ids. The event carries
						// the instrument's own Id with a null old value and fires even when no
						// voice changes.
						KeyValuePair<bool, List<int>> subValue = (KeyValuePair<bool, List<int>>)value;
						foreach(int voiceId in subValue.Value)
                        {
							instrument.setVoiceAudible(voiceId, subValue.Key);
                        }
						((IInstrument)instrument).InstrumentParameterChanged?.Invoke(this, ((IInstrument)instrument).Id, parameter, subValue, null);
						break;
					}

				case InstrumentParameters.VoicesFollow:
					{
						// Like VoicesPlayback, but a reset follows because the followed voices
						// have changed.
						KeyValuePair<bool, List<int>> subValue = (KeyValuePair<bool, List<int>>)value;
						foreach (int voiceId in subValue.Value)
						{
							instrument.setVoiceFollowing(voiceId, subValue.Key);
						}
						((IInstrument)instrument).InstrumentParameterChanged?.Invoke(this, ((IInstrument)instrument).Id, parameter, subValue, null);
						this.reset_(false);
						break;
				}
					
				case InstrumentParameters.VoicesPitchMonitor:
					{
						KeyValuePair<bool, List<int>> subValue = (KeyValuePair<bool, List<int>>)value;
						foreach (int voiceId in subValue.Value)
						{
							instrument.setVoicePitchMonitor(voiceId, subValue.Key);
						}
						((IInstrument)instrument).InstrumentParameterChanged?.Invoke(this, ((IInstrument)instrument).Id, parameter, subValue, null);
						this.reset_(false);
						break;
					}
				case InstrumentParameters.StaffAudible:
					{
						// The pair's key and value are passed to setStaffAudible in that order;
						// there is no equality check, so the event always fires.
						KeyValuePair<int,bool> subValue = (KeyValuePair<int, bool>)value;

						instrument.setStaffAudible(subValue.Key, subValue.Value);

						((IInstrument)instrument).InstrumentParameterChanged?.Invoke(this, ((IInstrument)instrument).Id, parameter, subValue, null);
						break;
					}
				case InstrumentParameters.StaffFollow:
                    {
						// Same as StaffAudible, followed by a reset.
						KeyValuePair<int, bool> subValue = (KeyValuePair<int, bool>)value;

						instrument.setStaffFollow(subValue.Key, subValue.Value);

						((IInstrument)instrument).InstrumentParameterChanged?.Invoke(this, ((IInstrument)instrument).Id, parameter, subValue, null);
						this.reset_(false);
						break;
					}

				case InstrumentParameters.StaffPitchMonitor:
					{
						KeyValuePair<int, bool> subValue = (KeyValuePair<int, bool>)value;

						instrument.setStaffPitchMonitor(subValue.Key, subValue.Value);

						((IInstrument)instrument).InstrumentParameterChanged?.Invoke(this, ((IInstrument)instrument).Id, parameter, subValue, null);
						this.reset_(false);
						break;
					}

                case InstrumentParameters.TransposingInstrument:
                    {
						var subValue = (GalmeTix.Helpers.TransposingInstrument)value;
						var oldSubValue = instrument.NotateFor;
						instrument.NotateFor = subValue;
						((IInstrument)instrument).InstrumentParameterChanged?.Invoke(this, ((IInstrument)instrument).Id, parameter, subValue, oldSubValue);

						// Stops only when running, but always resets with lockDisplayToCursor at
						// its default of true.
						var runningStatePrevious = this.RunningState == PsState.Running;
						if(runningStatePrevious)
						{
							this.stop_();
						}
						this.reset_();

						break;
                    }
			}
		}

		protected virtual void setMusicSheetParameter(MusicSheetParameters parameter, object value)
		{
			object oldValue = 0;
			switch (parameter)
			{
				case MusicSheetParameters.Title:
					{
						// Title and Composer need an open sheet. Each replaces the label with
						// centred sans-serif text, updates the library entry and fires the sheet's
						// own event.
						var text = (string)value;
						oldValue = this.musicSheet.Title.Text;
						this.musicSheet.Title = new Label(text, TextAlignment.CENTER, Fonts.SansSerif);
						this.musicSheet.LibrarySheet.Title = text;

						this.musicSheet.MusicSheetParameterChanged?.Invoke(this, parameter, value, oldValue);
						break;
					}

				case MusicSheetParameters.Composer:
					{
						var text = (string)value;
						oldValue = this.musicSheet.Composer.Text;
						this.musicSheet.Composer = new Label(text, TextAlignment.CENTER, Fonts.SansSerif);
						this.musicSheet.LibrarySheet.Composer = text;

						this.musicSheet.MusicSheetParameterChanged?.Invoke(this, parameter, value, oldValue);
						break;
					}

				case MusicSheetParameters.StartTempoInBPM:
					{
						// Convert.ToSingle accepts any convertible value, such as an int or a
						// numeric string.
						float newUserTempo = Convert.ToSingle(value);

						if (this.musicSheet != null)
						{
							oldValue = this.musicSheet.SheetPlaybackSetting.BeatsPerMinute;

							// Changes of 0.001 BPM or less are ignored for the sheet, but
							// MetronomeOnlyBPM below is set in every case, even without a sheet.
							if (Math.Abs(this.musicSheet.UserStartTempoInBPM - newUserTempo) > 0.001f)
							{
								musicSheet.UserStartTempoInBPM = newUserTempo;
								this.TimingSource.setBpm(newUserTempo);
								this.musicSheet.MusicSheetParameterChanged?.Invoke(this, parameter, value, oldValue);
							}
						}

						this.playbackManager.MetronomeOnlyBPM = newUserTempo;

						break;
					}

				case MusicSheetParameters.MusicSheetTranspose:
					{
						if (this.musicSheet == null)
						{
							break;
						}

						// The event reports the sheet's Transpose value as read after transpose
						// has run, paired with the value it had before.
						var previousValue = this.musicSheet.Transpose;
						this.transpose((int)value);
						this.musicSheet.MusicSheetParameterChanged?.Invoke(this, parameter,
							this.musicSheet.Transpose, previousValue);
						break;
					}

				default:
					break;
			}
		}


		/// <summary>
		/// gets the IMusicSheet interface to midiWriter and other interface users
		/// </summary>
		public IMusicSheet CurrentMusicSheet
		{
			get
			{
				if (this.musicSheet != null)
				{
					return this.musicSheet;
				}

				return null;
			}
		}

		/// <summary>
		/// Forwarded from the playback manager; setInstrumentParameter compares with it to spot
		/// metronome changes.
		/// </summary>
		public IInstrument Metronome => this.playbackManager.Metronome;

		/// <summary>
		/// starts the whole application. soon after its called, the first playback/recording/followin interval is started.
		/// </summary>
		public void start()
		{
			// Only queues start_; nothing starts until the worker takes that command.
			this.commandQueue.add(this.start_);
		}

		/// <summary>
		/// pauses the application (playback and recording or follower) until play is hit, then it starts from the point where 
		/// it stopped
		/// </summary>
		public void stop()
		{
			Logger.DefaultLogger.passCheckpoint("Stop");
			this.commandQueue.add(this.stop_);
		}

		/// <summary>
		/// stops the application and resets to the beginning.
		/// </summary>
		public void reset()
		{
			Logger.DefaultLogger.passCheckpoint("Reset");
			this.commandQueue.add(() =>
			{
				// Two resets less than 500 ms apart jump to the very start. The timestamp is
				// updated on every reset, so presses at 0, 300 and 700 ms give one normal reset
				// followed by two jumps.
				if ((DateTime.Now - this.lastResetTimestamp).TotalMilliseconds < 500)
				{
					// double press reset: select and go to very start of piece.
					this.setStartPosition(new Fraction(0, 1, 0, true));
				}
				else
				{
					this.reset_();
				}
				this.lastResetTimestamp = DateTime.Now;
			});
		}

		/// <summary>
		/// sets the mode, in which SolnoLor should work
		/// </summary>
		/// <param name="newMode"></param>
		public void requestMode(PsMode newMode)
		{
			Logger.DefaultLogger.passCheckpoint("Request Mode: " + newMode.ToString());
			this.commandQueue.add(() =>
			{
				try
				{
					// The comparison keeps the setter from stopping, resetting and subscribing
					// again when the mode is unchanged.
					if (this.Mode != newMode)
					{
						this.Mode = newMode;
					}
				}
				catch (Exception ex)
				{
					MethodBase method = MethodInfo.GetCurrentMethod();
					Logger.DefaultLogger.logError(LogLevel.Information, method.DeclaringType.Name + ": " + method.Name, ex);
					// Rethrown so the command loop also shows the user error message.
					throw;
				}
			});
		}

		public void requestRecordingState(bool record)
		{
			Logger.DefaultLogger.passCheckpoint("RequestRecordingState: " + record.ToString());
			this.commandQueue.add(() => this.setRecordingState(record));
		}
		
		public void requestRepetitionNumber(int repetitionIndex, int newUserNumberOfRepetitionsValue)
		{

			Logger.DefaultLogger.passCheckpoint("Request Loop Count: " + newUserNumberOfRepetitionsValue.ToString() + " for Repetition: " + repetitionIndex.ToString());
			this.commandQueue.add(() =>
			{
				// Ignored without a sheet. Otherwise playback stops, the repetition count changes,
				// the parts are rebuilt and then playback resets.
				if (this.musicSheet != null)
				{
					this.stop_();
					this.musicSheet.setRepetitionNewUserNumberOfRepetitions(repetitionIndex, newUserNumberOfRepetitionsValue);
					musicSheet.MusicPartManager.reInit();
					this.reset_();

				}
			});
		}
		
		public float TempoInstructionsImpact
		{
			get { return this.tempoInstructionsImpact; }
		}

		public void requestTempoInstructionsImpact(float tempoImpact)
		{
			Logger.DefaultLogger.passCheckpoint("RequestTempoInstructionsImpact: " + tempoImpact.ToString());
			this.commandQueue.add(() =>
			{
				// The value is applied first and persisted afterwards; a settings failure is only
				// logged and does not undo the change.
				this.setTempoInstructionsImpact(tempoImpact);

				try
				{
					if (this.settings != null)
					{
						this.settings.setFloat("General/TempoInstructionsImpact", this.tempoInstructionsImpact);
					}
				}
				catch (Exception ex)
				{
					MethodBase method = MethodInfo.GetCurrentMethod();
					Logger.DefaultLogger.logError(LogLevel.ApplicationError, method.DeclaringType.Name + ": " + method.Name, ex);
				}

			});
		}

		public float DynamicInstructionsImpact
		{
			get { return this.dynamicInstructionsImpact; }
		}

		public void requestDynamicInstructionsImpact(float dynamicImpact)
		{
			Logger.DefaultLogger.passCheckpoint("RequestDynamicInstructionsImpact: " + dynamicImpact.ToString());
			this.commandQueue.add(() =>
			{
				// Same sequence as requestTempoInstructionsImpact; the log entry also records both
				// values.
				this.setDynamicInstructionsImpact(dynamicImpact);

				try
				{
					if (this.settings != null)
					{
						this.settings.setFloat("General/DynamicInstructionsImpact", this.dynamicInstructionsImpact);
					}
				}
				catch (Exception ex)
				{
					MethodBase method = MethodInfo.GetCurrentMethod();
					Logger.DefaultLogger.logError(LogLevel.ApplicationError, method.DeclaringType.Name + ": " + method.Name, "dynamicImpact: " + dynamicImpact.ToString() + ", this.dynamicInstructionsImpact: " + this.dynamicInstructionsImpact.ToString(), ex);
				}
			});
		}

		public int TransposeValue
		{
			get
			{
				if (this.musicSheet != null)
				{
					return this.musicSheet.Transpose;
				}
				else
				{
					return 0;
				}
			}
		}
		public bool AllowKeyShiftedFollowing
		{
			get
			{
				// False without a pipeline, whatever the stored parameter says.
				if (this.processingPipeline != null)
				{
					return parameters.ScoreFollowing_AllowKeyShift.Value;
				}
				else
				{
					return false;
				}
			}
		}
		public void requestAllowKeyShiftedFollowing(bool allow)
		{
			Logger.DefaultLogger.passCheckpoint("RequestAllowKeyShiftedFollowing: " + allow.ToString());
			this.commandQueue.add(() =>
			{
				// Ignored completely without a pipeline: nothing is changed, announced or
				// persisted.
				if (this.processingPipeline != null)
				{
					var oldValue = this.parameters.ScoreFollowing_AllowKeyShift.Value;
					this.parameters.ScoreFollowing_AllowKeyShift.Value = allow;
					if (this.MainParameterChanged != null)
					{
						this.MainParameterChanged(this, ProgramParameters.AllowKeyShift, allow, oldValue);
					}

					try
					{
						if (this.settings != null)
						{
							this.settings.setBoolean("SolnoLor/AudioAnalysis/ScoreFollower/AllowKeyShift", allow);
						}
					}
					catch (Exception ex)
					{
						MethodBase method = MethodInfo.GetCurrentMethod();
						Logger.DefaultLogger.logError(LogLevel.ApplicationError, method.DeclaringType.Name + ": " + method.Name, ex);
					}
				}
			});
		}

		public NameChangedDelegate NameChanged { get; set; }

		public UserInstrumentChangedDelegate InstrumentChanged { get; set; }

		/// <summary>
		/// Set by setAudioInput; while it is false, Following is left in favour of Midi.
		/// </summary>
		public bool AudioSourceAvailable { get; protected set; }

		public LoopValueChangedDelegate SpeedTrainerParameterChangedDelegate
		{
			get
			{
				return this.playbackManager.LoopParameterChanged;
			}

			set
			{
				this.playbackManager.LoopParameterChanged = value;
			}
		}

		public LoopStateChangedDelegate LoopActivated { get; set; }

		public LockDisplayToCursorChangedDelegate LockDisplayToCursorChanged { get; set; }

		public void requestAudioInput(string name)
		{
			Logger.DefaultLogger.passCheckpoint("RequestAudioInput: " + name);
			this.commandQueue.add(() => this.setAudioInput(name));
		}

		public string CurrentAudioInput
		{
			get { return this.audioSourceManager.Name; }
		}

		public void requestPosition(Fraction newPosition)
		{
			Logger.DefaultLogger.passCheckpoint("RequestPosition: " + newPosition?.ToString());
			this.commandQueue.add(() =>
			{
				// The prediction and both window edges all equal the requested position. Reading
				// the BPM needs an open sheet.
				PsCursorPosChangedData data = new PsCursorPosChangedData();
				data.PredictedPosition = newPosition;
				data.SearchWindowStart = newPosition;
				data.SearchWindowEnd = newPosition;
				data.CurrentBpm = this.musicSheet.SheetPlaybackSetting.BeatsPerMinute;

				// Sent through the following handler, so the jump reaches CursorPositionChanged
				// like a follower update.
				this.cursorPositionChangedFromFollowing(newPosition, data);
			});
		}

		public void requestLoopStartValue(float startValue)
		{
			// Each loop value is applied on the worker, not stored by this container.
			this.commandQueue.add(() =>
			{
				this.playbackManager.LoopStartValue = startValue;
			});
		}

		public void requestLoopEndValue(float endValue)
		{
			this.commandQueue.add(() =>
			{
				this.playbackManager.LoopEndValue = endValue;
			});
		}

		public void requestLoopStepValue(float stepValue)
		{
			this.commandQueue.add(() =>
			{
				this.playbackManager.LoopStepValue = stepValue;
			});
		}

		public void requestPreCount(bool doPreCount)
		{
			this.commandQueue.add(() =>
			{
				this.playbackManager.DoPreCount = doPreCount;
				// Preferences are written only on a known platform. The value goes under a
				// separate key while the pitch monitor is on, and prepareForPitchMonitor reads
				// back the matching key.
				if (DeviceInfo.Platform != DevicePlatform.Unknown)
				{
					if (PitchMonitorEnabled)
					{
						Preferences.Set("PitchMonitor.DoPreCount", doPreCount);
					}
					else
					{
						Preferences.Set("PlaybackManager.DoPreCount", doPreCount);
					}
				}
				if (// not "running"
					this.runningState == PsState.Stopped)
				{
					// When stopped, a reset applies the new pre-count setting to the next start.
					this.reset_();
				}
			});
		}

		public void RequestPauseValue(int pauseCount)
		{
			this.commandQueue.add(() =>
			{
				this.playbackManager.LoopPauseValue = pauseCount;
			});
		}

		public void requestLoopRepeatPreCount(bool doLoopRepeatPreCount)
		{
			this.commandQueue.add(() =>
			{
				this.playbackManager.DoPreCountAtLoopRepeat = doLoopRepeatPreCount;
			});
		}

		public virtual void requestLoop(bool loop)
		{
			this.commandQueue.add(() =>
			{
				this.playbackManager.LoopEnabled = loop;
				// Looping is only supported outside Following. Enabling it switches the mode to
				// Midi first, and that switch stops and resets a running session.
				if (loop)
				{
					if (this.Mode == PsMode.Following)
					{
						this.Mode = PsMode.Midi;
					}
					this.loop_setEndMarker = false;
				}
				// Reports the manager's LoopEnabled value as read after the change.
				this.LoopStateChanged?.Invoke(this, this.playbackManager.LoopEnabled);
			});
		}

		public void requestSoloAttenuationValue(float soloAttenuationValue)
		{
			this.commandQueue.add(() =>
			{
				this.playbackManager.SoloAttenuationValue = soloAttenuationValue;
				// Stored at four times the value; for example, 0.25 is saved as 1.0.
				this.storeSoloAttenuationValue(soloAttenuationValue * 4f); //converted to Midi compatible value
			});
		}

        public void storeSoloAttenuationValue(float soloAttenuationValue)
        {
			// Written straight to Xamarin.Essentials Preferences under its own key.
			Preferences.Set("CoreContainer.SoloAttenuationValue", soloAttenuationValue);
        }

		public virtual void requestPitchMonitor(bool isActive)
		{
			// Stops, switches the pipeline flag, adjusts the instruments, notifies and resets.
			// Without a pipeline only the stop and the reset happen.
			this.commandQueue.add(() =>
			{
				//stop so this can be changed
				this.stop_();
				if (this.processingPipeline != null)
				{
					this.processingPipeline.PitchMonitorEnabled = isActive;
					this.prepareForPitchMonitor(isActive);
					PitchMonitorChanged?.Invoke(this, isActive);
				}
				this.reset_();
			});
		}

		public void requestMainTuning(float tuningHz)
		{
			this.commandQueue.add(() =>
			{
				this.setMainTuning(tuningHz);
			});
		}

		protected void setMainTuning(float tuningHz)
        {
			// Exact float comparison; only a real change updates the player, the stored preference
			// and, when it matters, the session.
			if (Pitch.Tuning != tuningHz)
			{
				Pitch.Tuning = tuningHz;

				//tuning frequency of medis player (just used when rendering music)
				if (this.audioPlayer != null)
				{
					this.audioPlayer.tuningChanged(Pitch.Tuning);
				}
				//remember so it can be loaded when starting the app after it has been closed
				if (DeviceInfo.Platform != DevicePlatform.Unknown)
				{
					Preferences.Set("CoreContainer.MainTuning", tuningHz);
				}
				//reload sheet if setting has changed
				if (this.Mode == PsMode.Following || this.PitchMonitorEnabled)
				{
					this.reset_();
				}
			}
		}

		protected virtual void prepareForPitchMonitor(bool isActive)
		{
			if (this.musicSheet == null)
			{
				return;
			}

			// setInstrumentParameter treats non-negative ids as list positions, so muting by
			// instrument.Id relies on each Id matching the instrument's index.
			if (isActive)
			{
				// store settings and mute all audibles
				this.previousInstrumentAudibleSettings.Clear();
				foreach (var instrument in CurrentMusicSheet.IInstruments)
				{
					this.previousInstrumentAudibleSettings.Add(instrument.Audible);
					this.setInstrumentParameter(instrument.Id, InstrumentParameters.Audible, false);
				}

				// unmute metronome
				this.Metronome.setInstrumentParameter(InstrumentParameters.Audible, true);

				// only one instrument of all can have pitch monitor active
				bool foundOne = false;
				// Keeps the first pitch-monitored instrument and switches the monitor off for the
				// rest.
				foreach (var instrument in this.CurrentMusicSheet.IInstruments)
				{
					var takeThisOne = instrument.PitchMonitor && !foundOne;

					if (instrument.PitchMonitor)
					{
						if (!foundOne)
						{
							foundOne = true;
						}
						else
						{
							instrument.setInstrumentParameter(InstrumentParameters.PitchMonitor, false);
						}
					}
				}

				if (DeviceInfo.Platform != DevicePlatform.Unknown)
				{
					// Loads the pre-count setting stored for pitch-monitor sessions, true if none
					// has been stored.
					playbackManager.DoPreCount = Preferences.Get("PitchMonitor.DoPreCount", defaultValue: true);
				}
			}
			else
			{
				// restore settings
				if (this.previousInstrumentAudibleSettings.Count == this.CurrentMusicSheet.IInstruments.Count)
				{
					for (int i = 0; i < this.previousInstrumentAudibleSettings.Count; i++)
					{
						setInstrumentParameter(CurrentMusicSheet.IInstruments[i].Id, InstrumentParameters.Audible, this.previousInstrumentAudibleSettings[i]);
					}
				}
				if (DeviceInfo.Platform != DevicePlatform.Unknown)
				{
					this.playbackManager.DoPreCount = Preferences.Get("PlaybackManager.DoPreCount", defaultValue: true);
				}
				else
				{
					// Without a known platform the pre-count is turned off.
					this.playbackManager.DoPreCount = false;
				}
			}
		}

		/// <summary>
		/// Attached only in Midi mode; it passes playback cursor moves on unchanged.
		/// </summary>
		protected virtual void cursorPositionChangedFromPlayback(Fraction timestamp, CursorPosChangedData data)
		{
			if (this.CursorPositionChanged != null)
			{
				this.CursorPositionChanged(this, timestamp, data);
			}
		}

		protected virtual void cursorPositionChangedFromFollowing(Fraction timestamp, PsCursorPosChangedData data)
		{
			// While following on the fly with playback enabled, each cursor update also drives a
			// playback step.
			if (this.playbackManager.DoPlayback && data.CurrentFollowingMode == FollowingMode.OnTheFly)
			{
				this.playbackManager.handlePlaybackEvent();
			}

			if (this.CursorPositionChanged != null)
			{
				this.CursorPositionChanged(this, timestamp, data);
			}
		}

		protected bool setMidiSound(int instrumentId, MidiInstrument newMidiSoundId)
		{
			try
			{
				bool playbackManagerSoundSetSuccessfull = false;

				// Without a playback manager the result stays false, so the error message is
				// shown.
				if (this.playbackManager != null)
				{
					playbackManagerSoundSetSuccessfull = this.playbackManager.setSound(instrumentId, newMidiSoundId);
				}

				if (!playbackManagerSoundSetSuccessfull)
				{
					var messageText = GalmeTix.Resources.strings.CoreContainer_MidiSetSoundError;

					if (this.MessageOccurred != null)
					{
						this.MessageOccurred(MessageBoxType.Error, messageText, MessageBoxTopic.Default, null);
					}

					Logger.DefaultLogger.logError(LogLevel.ApplicationError, "MidiPlaybackManager.SetSound", "Could not set the requested sound on this instrument.");
				}
				return playbackManagerSoundSetSuccessfull;
			}
			catch (Exception ex)
			{
				var messageText = GalmeTix.Resources.strings.CoreContainer_MidiError;
				MethodBase method = MethodInfo.GetCurrentMethod();
				Logger.DefaultLogger.logError(LogLevel.Disaster, method.DeclaringType.Name + ": " + method.Name, messageText, ex);
				if (this.MessageOccurred != null)
				{
					MessageOccurred(MessageBoxType.Error, messageText, MessageBoxTopic.Default, null);
				}

				return false;
			}
		}

		public void sendFeedback(string senderEmail, string senderName, string feedbackText)
		{
			try
			{
				// Sends nothing, and shows nothing, unless a mail controller exists and reports it
				// is set up.
				if (this.sendMail != null)
				{
					if (this.sendMail.isSetup())
					{
						// Builds a fixed-format subject and body from the sender's name, the
						// feedback text, the current UTC time and the reply address.
						var betreff = "Feedback von " + senderName + " eingetroffen";
						var content = "Hallo SolnoLor Team,\n\n" + senderName + " hat folgende Rückmeldung verfasst: \n\n" + feedbackText + "\n\nDieses Feedback wurde am " + DateTime.Now.ToUniversalTime().ToString() + " verfasst. Antworten bitte an " + senderEmail + " richten. \n\nBaba und liebe Grüße!";
						this.sendMail.sendMail("feedback@practiceapp.example", "support@practiceapp.example", betreff, content);
					}
				}
			}
			catch (Exception ex)
			{
				var messageText = GalmeTix.Resources.strings.CoreContainer_SendFeedbackError;
				MethodBase method = MethodInfo.GetCurrentMethod();
				Logger.DefaultLogger.logError(LogLevel.ApplicationError, method.DeclaringType.Name + ": " + method.Name, messageText, ex);
				if (this.MessageOccurred != null)
				{
					this.MessageOccurred(MessageBoxType.Error, messageText, MessageBoxTopic.Default, null);
				}
			}
		}

		protected virtual void transpose(int halfTones)
		{
			// Does nothing without a sheet; setMusicSheetParameter reads the sheet's Transpose
			// value back afterwards.
			if (this.musicSheet != null)
			{
				this.musicSheet.Transpose = halfTones;
			}
		}

		/// <summary>
		/// Needs an open sheet; TransposeValue returns 0 instead when none is open.
		/// </summary>
		public int Transpose => this.musicSheet.Transpose;

		public List<MidiInstrument> AvailableSoundFonts
		{
			get
			{
				if(audioPlayer != null)
				{
					return this.audioPlayer.AvailableSoundFonts;
				}

				// A new empty list when there is no audio player.
				return new List<MidiInstrument>();
			}
		}

		public void setSoundFontFilePath(MidiInstrument soundId, string path)
		{
			// Ignored when there is no audio player.
			if(this.audioPlayer != null)
			{
				this.audioPlayer.setSoundFontFilePath(soundId, path);
			}
		}

		public SessionManager SessionManager => this.sessionManager;

		public string RecordingFilepath 
		{
			get
			{
				// Null when no recorder exists.
				if (this.recorder != null)
				{
					return this.recorder.RecordingFilepath;
				}
				return null;
			}
		}

		#endregion ISolnoLorInterface.methods
		#endregion ISolnoLorInterface

		#endregion interfaces
	}
}
