/*
 * Base class for score-following speed calculators. Subclasses implement start, stop, reset and
 * updatePositions, and they keep confirmedPosition, lastAudioToSheetMatch and canPredict up to
 * date. The base class uses those fields to estimate a sheet position for any audio time: it takes
 * the time elapsed since the last match, converts it to a note duration, and adds that to the
 * matched sheet position. Until a subclass sets canPredict, every overload returns null.
 */
using System.Collections.Generic;
using SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.ExpectedTones;
using SolnoLor.Common.Collections;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing
{
	public abstract class AbstractPlaybackSpeedCalculator
	{
		protected bool canPredict = false;

		protected Fraction confirmedPosition;

		protected PlaybackSettings sheetPlaybackSettings;
		protected PlaybackSettings playbackSettings;

		/// <summary>
		/// Key is the audio time of the last match, in the same unit as timestampStartTime
		/// (AudioTimestamp.startMs). Value is the sheet position at that time.
		/// </summary>
		protected KeyValuePair<double, double> lastAudioToSheetMatch;

		/// <summary>
		/// Holds only the five most recent speed values.
		/// </summary>
		protected RingBuffer<float> playbackSpeedHistory = new RingBuffer<float>(5);


		#region CONSTRUCTORS

		public AbstractPlaybackSpeedCalculator(PlaybackSettings sheetPlaybackSettings)
		{
			this.sheetPlaybackSettings = sheetPlaybackSettings;
			// A separate object is built, so changes to the working tempo leave the
			// sheetPlaybackSettings object untouched.
			playbackSettings = new PlaybackSettings(sheetPlaybackSettings.Rhythm, sheetPlaybackSettings.BeatsPerMinute);

			State = PlaybackSettingsState.Stopped;
		}

		#endregion


		#region PROPERTIES

		public enum PlaybackSettingsState
		{
			Started,
			Stopped
		}

		public PlaybackSettingsState State { get; protected set; }

		public bool CanPredict
		{
			get { return canPredict; }
		}

		public RingBuffer<float> PlaybackSpeedHistory
		{
			get { return playbackSpeedHistory; }
		}

		public Fraction ConfirmedPosition
		{
			get { return confirmedPosition; }
		}

		public PlaybackSettings PlaybackSettings
		{
			get { return playbackSettings; }
		}

		#endregion


		#region METHODS

		public abstract void start(List<List<ExpectedTone>> confirmedExpectedTonesList);
		public abstract void stop();
		public abstract void reset();

		public abstract void updatePositions(List<ExpectedTone> confirmedExpectedTonesList);

		#region PREDICTION

		public Fraction getPredictedPosition(double timestampStartTime, PlaybackSettings playbackSettings)
		{
			if (canPredict)
			{
				// calculate how much sheet music was performed since the last match
				double sheetDuration = timestampStartTime - lastAudioToSheetMatch.Key;
				// Both conversions use 1024 as the resolution argument, so the sum is formed from
				// two Fractions built with that same argument.
				Fraction sheetDurationFraction = playbackSettings.getDurationAsNoteDuration(sheetDuration, 1024);
				// add note duration to previously played sheet music
				Fraction previousPosition = Fraction.getFraction(lastAudioToSheetMatch.Value, 1024);
				return Fraction.plus(previousPosition, sheetDurationFraction);
			}
			else
				return null;
		}

		/// <summary>
		/// The overloads without settings use the working PlaybackSettings, not
		/// sheetPlaybackSettings.
		/// </summary>
		public Fraction getPredictedPosition(double timestampStartTime)
		{
			return getPredictedPosition(timestampStartTime, PlaybackSettings);
		}

		public Fraction getPredictedPosition(AudioTimestamp timestamp, PlaybackSettings playbackSettings)
		{
			return getPredictedPosition(timestamp.startMs, playbackSettings);
		}

		public Fraction getPredictedPosition(AudioTimestamp timestamp)
		{
			return getPredictedPosition(timestamp, PlaybackSettings);
		}

		#endregion

		#endregion
	}
}
