/*
 * Wraps an ISoundPlayer and raises SampleTick each time playback moves past another block of
 * sampleTickSize samples. play sets the next tick position and wakes a background task that polls
 * the wrapped player's byte position about every millisecond. pause and stop park that task on
 * pollingThreadHandle, and Dispose ends its loop. nextSampleTickPos is shared between callers and
 * the task and changes only under nextSampleTickPosLock. Positions are in bytes and wrap at the
 * buffer length.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;

namespace SolnoLor.AudioIO.Playback
{
    public class ClockingSoundPlayer : ISoundPlayer, IDisposable
	{
		public SampleTick SampleTick;

		private ISoundPlayer soundPlayer;

		private bool runPositionPollingThread = true;
		private Task positionPollingThread;
		/// <summary>
		/// Never set, so WaitOne on it simply times out after pollingThreadSleepTime ms and serves
		/// as the poll interval.
		/// </summary>
		private EventWaitHandle pollingThreadSleepHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
		/// <summary>
		/// Starts signaled; while it is reset, the polling loop blocks after each pass, which is
		/// how pause and stop halt ticking.
		/// </summary>
		private EventWaitHandle pollingThreadHandle = new EventWaitHandle(true, EventResetMode.ManualReset);
		/// <summary>
		/// Byte position at which the next tick is due, kept one tick ahead of the position it was
		/// last set from.
		/// </summary>
		private long nextSampleTickPos;
		private object nextSampleTickPosLock = new object();
		private int sampleTickSize;
		private int sampleTickSizeInBytes;
		private int bytesPerSample;
		private int pollingThreadSleepTime;
		public ClockingSoundPlayer(ISoundPlayer soundPlayer, int sampleTickSize)
		{
			this.soundPlayer = soundPlayer;
			this.sampleTickSize = sampleTickSize;
			// 16-bit audio gives 2 bytes per sample, so a 512-sample tick spans 1024 bytes.
			bytesPerSample = soundPlayer.BitsPerSample / 8;
			sampleTickSizeInBytes = sampleTickSize * bytesPerSample;
			pollingThreadSleepTime = 1;
		}

		/// <summary>
		/// Sets the frequency (sample rate) the audio file will
		/// be played.
		/// </summary>
		/// <param name="frequency">Frequency in Hz</param>
		public virtual int Frequency
		{
			get
			{
				return soundPlayer.Frequency;
			}
			set
			{
				soundPlayer.Frequency = value;
			}
		}

		/// <summary>
		/// Gets or sets the volume the audio file will be played at.
		/// </summary>
		public virtual int Volume
		{
			get
			{
				return soundPlayer.Volume;
			}
			set
			{
				soundPlayer.Volume = value;
			}
		}

		/// <summary>
		/// Gets or sets the playback position for the loaded audio file the position is measured in bytes.
		/// </summary>
		public virtual int CurrentPosition
		{
			get
			{
				return soundPlayer.CurrentPosition;
			}
			set
			{
				soundPlayer.CurrentPosition = value;
				// Re-anchors the next tick one step past the new position, so ticking resumes from
				// the seek point.
				lock (nextSampleTickPosLock)
				{
					nextSampleTickPos = CurrentPosition;
					incrementNextSampleTickPos();
				}
			}
		}

		public virtual int BitsPerSample
		{
			get
			{
				throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Gets the bufferlength of the loaded audio file in bytes.
		/// </summary>
		public virtual int BufferLengthInBytes
		{
			get
			{
				throw new NotImplementedException();
			}
		}

		public float CurrentPositionInSeconds { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

		/// <summary>
		/// Plays the loaded audio file.
		/// </summary>
		/// <param name="loop">Specifies whether the file should be looped back to the start at the end of play.</param>
		public virtual void play(bool loop)
		{
			lock (nextSampleTickPosLock)
			{
				nextSampleTickPos = CurrentPosition;
				incrementNextSampleTickPos();
			}
			// Wakes the polling task before playback starts; the task is created only on the first
			// play and then reused after pause or stop.
			pollingThreadHandle.Set();
			if (positionPollingThread == null)
			{
				positionPollingThread = new Task(startPositionPollingThread);
				positionPollingThread.Start();
			}
			soundPlayer.play(loop);
		}

		/// <summary>
		/// Pauses the playing of the audio file without unloading it so it
		/// can be resumed from its current position by calling the play method again.
		/// </summary>
		public virtual void pause()
		{
			soundPlayer.pause();
			pollingThreadHandle.Reset();
		}

		/// <summary>
		/// Stops the playing of an audio file and rewinds it to the start of the audio file.
		/// </summary>
		public virtual void stop()
		{
			soundPlayer.stop();
			pollingThreadHandle.Reset();
		}

		/// <summary>
		/// Disposes of any resources used by the SoundPlayer and kills any background threads
		/// </summary>
		public virtual void Dispose()
		{
			stop();
			// Clearing the flag before setting the handle lets a task parked by stop wake, see the
			// flag and leave its loop.
			runPositionPollingThread = false;
			pollingThreadHandle.Set();
			soundPlayer.Dispose();
			if (positionPollingThread != null)
			{
				positionPollingThread.ContinueWith(t => disposeHandles());
			}
			else
			{
				disposeHandles();
			}
		}

		private void disposeHandles()
		{
			pollingThreadSleepHandle.Dispose();
			pollingThreadHandle.Dispose();
		}

		private bool isSampleTickDue()
		{
			long gap = CurrentPosition - nextSampleTickPos;
			if (gap < 0)
			{
				gap += soundPlayer.BufferLengthInBytes;
			}
			return gap > 0 && gap < soundPlayer.BufferLengthInBytes - sampleTickSizeInBytes;
		}

		private void incrementNextSampleTickPos()
		{
			// With 1024-byte ticks and a 4096-byte buffer, 3584 advances to 4608 and wraps to 512,
			// following a looping playback position.
			nextSampleTickPos += sampleTickSizeInBytes;
			if (nextSampleTickPos >= soundPlayer.BufferLengthInBytes)
			{
				nextSampleTickPos -= soundPlayer.BufferLengthInBytes;
			}
		}

		private void startPositionPollingThread()
		{
			try
			{
				while (runPositionPollingThread)
				{
					lock (nextSampleTickPosLock)
					{
						// A tick is due only once the position has passed nextSampleTickPos, and
						// the wrapped gap must stay under one buffer length less one tick.
						if (isSampleTickDue())
						{
							// Advances in whole ticks until the due point lies ahead, so several
							// missed ticks raise a single event, e.g. position 2500 with the tick
							// due at 1024 steps to 2048 and then 3072.
							while (isSampleTickDue())
							{
								incrementNextSampleTickPos();
							}
							if (SampleTick != null)
							{
								// Reports the sample index at poll time, which can lie past the
								// exact tick boundary.
								SampleTick(CurrentPosition / bytesPerSample);
							}
						}
					}
					// Waits about one poll interval, then blocks on the next line for as long as
					// playback is paused or stopped.
					pollingThreadSleepHandle.WaitOne(pollingThreadSleepTime);
					pollingThreadHandle.WaitOne();
				}
			}
			catch (Exception e)
			{
				// Any exception ends the loop and is logged under this method's declaring type and
				// name.
				System.Reflection.MethodBase methodInfo = System.Reflection.MethodBase.GetCurrentMethod();
				Logger.DefaultLogger.logError(LogLevel.ERROR,
					$"{methodInfo.DeclaringType.Name}: {methodInfo.Name}",
					e);
			}
		}

		public void OpenAudioFile(string filePath)
		{
			throw new NotImplementedException();
		}
	}
}
