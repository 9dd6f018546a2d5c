using System;
using System.Collections.Generic;
using System.Threading;
using SolnoLor.AudioIO.Interfaces;
using SolnoLor.Common.Audio;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Parametrization;
using SolnoLor.Common.PracticeSessions;
using SolnoLor.Common.Threading;
using SolnoLor.MainCore;
using SolnoLor.MainCore.TimingSources;
using SolnoLor.MusicalScore.ScoreIO;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.RenderingCommon;

namespace MainCore
{
	public abstract partial class AbstractCoreContainer
	{
		/// <summary>
		/// Builds the modules of the core around one linear clock: the playback manager, the audio
		/// source manager, the recorder and the session manager. The pipeline gets the parameters,
		/// the clock and every new sheet. The command queue runs on its own thread.
		/// </summary>
		protected AbstractCoreContainer(IMailController sendMail, IProcessingPipeline processingPipeline,
			IAudioMetronomePlayer audioMetronomePlayer, IAudioPlayer audioPlayer, IMultiAudioFilePlayer audioFilePlayer,
			ISolnoLorFactory factory, IFontManager tmh, ISettings settings, IStatusBarManager statusBar)
		{
			this.sendMail = sendMail;
			this.processingPipeline = processingPipeline;
			this.audioPlayer = audioPlayer;
			this.factory = factory;
			this.tmh = tmh;
			this.settings = settings;
			this.statusBar = statusBar;

			this.parameters = new Parameters();
			this.previousInstrumentAudibleSettings = new List<bool>();
			this.sheetReader = new MusicSheetReader(new List<IAfterSheetReadingModule> { new DynamicsCalculator(), new TemposCalculator() });
			this.sheetReader.setSolnoLorInterface(this);
			this.TimingSource = new LinearTimingSource();

			this.playbackManager = new SheetSyncedAudioSamplePlaybackManager(this, this.TimingSource, audioMetronomePlayer, audioPlayer, audioFilePlayer, this);
			this.playbackManager.PauseOccurred += this.pauseOccurred;
			if (this.settings != null)
			{
				this.playbackManager.Metronome.Audible = this.settings.getBoolean("SolnoLor/Metronome/Audible", false);
				this.setTempoInstructionsImpact(this.settings.getFloat("General/TempoInstructionsImpact", this.parameters.ScoreFollowing_TempoInstructionsImpact.Value));
				this.setDynamicInstructionsImpact(this.settings.getFloat("General/DynamicInstructionsImpact", this.parameters.ScoreFollowing_DynamicInstructionsImpact.Value));
				this.parameters.ScoreFollowing_AllowKeyShift.Value = this.settings.getBoolean("SolnoLor/AudioAnalysis/ScoreFollower/AllowKeyShift", this.parameters.ScoreFollowing_AllowKeyShift.Value);
			}

			this.audioSourceManager = new AudioSourceManager(factory);
			this.recorder = new Recorder(factory, this.audioSourceManager);
			this.sessionManager = new SessionManager(this, processingPipeline);

			if (this.processingPipeline != null)
			{
				this.processingPipeline.initializeMainParameters(factory, this.parameters, this.TimingSource);
				this.MusicSheetChanged += this.processingPipeline.musicSheetChanged;
				this.playbackManager.EndReached += this.processingPipeline.endReached;
			}

			this.commandQueue = new BlockingList<Action>();
			this.Mode = PsMode.Midi;

			this.running = true;
			new Thread(this.commandsProcessingQueueWorkingLoop) { IsBackground = true, Name = "CoreCommands" }.Start();
		}

		/// <summary>
		/// Starts the clock and, by mode, the playback and the microphone. Without a sheet only the
		/// metronome can run: waking the sheet playback without a sheet would end its thread.
		/// </summary>
		protected void start_()
		{
			if (this.RunningState == PsState.Running
				|| (this.musicSheet == null && this.playbackManager.Mode != PlaybackMode.MetronomeOnly))
			{
				return;
			}

			this.RunningState = PsState.Running;
			this.TimingSource.start();

			if (this.processingPipeline != null && (this.Mode == PsMode.Following || this.PitchMonitorEnabled))
			{
				this.audioSourceManager.DataReceived += this.processingPipeline.audioSourceDataReceived;
				if (this.record && this.PitchMonitorEnabled)
				{
					this.recorder.startRecording(this.parameters.SamplingFrequency.Value);
				}
			}

			if (this.Mode != PsMode.Following)
			{
				this.playbackManager.play();
			}
		}

		/// <summary>
		/// Called when the playback manager paused (stop or end of the piece) and on stopping while
		/// following: the clock and the microphone stop, and a recording is closed.
		/// </summary>
		protected void pauseOccurred(object o)
		{
			this.TimingSource.pause();
			if (this.processingPipeline != null)
			{
				this.audioSourceManager.DataReceived -= this.processingPipeline.audioSourceDataReceived;
			}
			this.recorder.stopRecording();
			this.RunningState = PsState.Stopped;
		}

		protected void dispose()
		{
			this.running = false;
			// wakes the command loop, so it sees that it has to end
			this.commandQueue.add(() => { });
			this.playbackManager.Dispose();
			this.audioSourceManager.Dispose();
			if (this.processingPipeline != null)
			{
				this.processingPipeline.Dispose();
			}
			if (this.musicSheet != null)
			{
				this.musicSheet.Dispose();
			}
		}
	}
}
