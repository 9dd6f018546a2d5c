/*
 * Base class for audio file players. It stores the synced sample data and the loaded file's path
 * and bytes, and defaults to one channel. Loading, playback control, volume, position and latency
 * are left to subclasses. Subclasses fill the protected fields; CurrentAudioFile reads
 * currentAudioFilePath, and its private setter can be reached only from this class.
 */
using SolnoLor.AudioIO.Interfaces;

namespace SolnoLor.AudioIO.Playback
{
	public abstract class AbstractAudioFilePlayer : IAudioFilePlayer
	{
		public SheetSyncedAudioSample SyncedSampleData { get; protected set; }

		///<summary>
		/// Gets the number of channels of the audio file player.
		///</summary>
		public int Channels { get; protected set; } = 1;

		/// <summary>
		/// Returns whatever a subclass last stored in currentAudioFilePath, which is null until a
		/// file is loaded.
		/// </summary>
		public string CurrentAudioFile
		{
			get => currentAudioFilePath;
			private set {
				currentAudioFilePath = value;
			}
		}

		public abstract float Volume { get; set; }

		public abstract double PositionInMs { get; set; }
		public abstract double PLAYBACK_LATENCY { get; protected set; }

		protected string currentAudioFilePath;
		protected byte[] currentAudioFileBytes;

		/// <summary>
		/// With the parameterless constructor, SyncedSampleData stays null until a subclass sets it
		/// through the protected setter.
		/// </summary>
		public AbstractAudioFilePlayer(SheetSyncedAudioSample sampleData)
		{
			SyncedSampleData = sampleData;
		}

		public AbstractAudioFilePlayer()
		{
		}

		///<summary>
		/// Determines if an audio file is currently playing on the player instance.
		/// 
		/// Return true if the audiofile is curretly playing false otherwise.
		///</summary>
		public abstract bool isPlaying();

		///<summary>
		/// Loads an audio file from the specified filepath and parses it to a 
		/// byte [], the audio file contained in filepath should be written in
		/// the expected format by the audio file player.
		/// 
		/// If successful returns true otherwise returns false.
		///</summary>
		public abstract bool loadAudioFile(string filepath, float speed = 1.0f, 
			int semitoneTranspose = 0);
		///<summary>
		/// Pauses the audio file being played but does not reload it
		/// so the current audio file can be resumed from the same
		/// position.
		///</summary>
		public abstract void pause();

		///<summary>
		/// Reset the audio file player to stop playing and rewind to
		/// the beginning of the audio file.
		///</summary>
		public abstract void reset();

		///<summary>
		/// Starts playing the current audio file.
		///</summary>
		public abstract void start();

		public abstract void dispose();


	}
}
