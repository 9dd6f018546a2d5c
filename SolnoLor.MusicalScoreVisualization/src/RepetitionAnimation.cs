/*
 * Runs a timed animation between two view regions. On each tick the repetition start region grows
 * in height, while the current-position region shrinks, moves down in relative position and
 * scrolls its content by a fixed unit step. setData computes the step sizes and start begins the
 * timer. The animation ends when the start region reaches full height or after ten extra ticks,
 * raising AnimationEnded. Ticks run on a timer thread and change the regions under a lock on the
 * main viewing region.
 */
using System;
using System.Threading;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Delegates;
using SolnoLor.Common.Logging;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScoreVisualization
{
	public class RepetitionAnimation : IDisposable
	{
		private SheetRenderingManager renderingManager;
		private ScreenViewingRegion repetitionStartRegion;
		private ScreenViewingRegion curPosViewRegion;
		private ScreenViewingRegion mainViewingRegion;
		private MusicSystem firstSystem;

		/// <summary>
		/// Created stopped, with an infinite due time; start and animationEnd change its schedule.
		/// </summary>
		private Timer timer;

		private double animationTime = 500;
		/// <summary>
		/// Tick period in milliseconds.
		/// </summary>
		private int timerFrequency = (int)Math.Round(40.0);
		private float relativeSizeIncrement;
		private float unitSizeIncrement;
		private double numAnimationIterations;
		private int iterationCounter;

		public RepetitionAnimation(SheetRenderingManager renderingManager,
		                           ScreenViewingRegion mainViewingRegion,
		                           ScreenViewingRegion repetitionViewRegion)
		{
			this.renderingManager = renderingManager;
			this.mainViewingRegion = mainViewingRegion;
			this.repetitionStartRegion = repetitionViewRegion;
			timer = new Timer(timerTick, null, Timeout.Infinite, timerFrequency);
		}

		public bool Animating { get; private set; }

		public FinishedDelegate AnimationEnded { get; set; }

		/// <summary>
		/// Returns false and changes nothing while an animation runs. With 500 ms and a 40 ms
		/// period there are 12.5 steps: an initial relative size of 0.5 gives a relative step of
		/// 0.04 per tick, and a region height of 250 units gives 20 units per tick.
		/// </summary>
		public bool setData(ScreenViewingRegion curPosViewRegion,
		                    MusicSystem firstSystem,
		                    MusicSystem lastSystem,
		                    float initialRelativeSize)
		{
			if (Animating)
			{
				return false;
			}

			this.curPosViewRegion = curPosViewRegion;
			this.firstSystem = firstSystem;

			numAnimationIterations = this.animationTime / this.timerFrequency;

			// there is an epsilon in the visibility check when calculating notes so it
			// does not matter if one less is calculated
			float animationSizeRange = 1 - initialRelativeSize;
			relativeSizeIncrement = (float)(animationSizeRange / numAnimationIterations);

			float unitSizeRange = curPosViewRegion.ViewRegionInUnits.Height;
			unitSizeIncrement = (float)(unitSizeRange / numAnimationIterations);


			return true;
		}

		/// <summary>
		/// Must follow setData, because each tick uses the regions and steps that setData stores.
		/// The counter is reset and the first tick fires at once.
		/// </summary>
		public bool start()
		{
			if (Animating)
			{
				return false;
			}

			iterationCounter = 0;
			Animating = true;
			timer.Change(0, timerFrequency);
			return true;
		}

		public void Dispose()
		{
			timer.Dispose();
		}

		private void timerTick(object o)
		{
			lock (mainViewingRegion)
			{
				// A tick that was already queued when the animation ended exits here and skips the
				// redraw.
				if (!Animating)
				{
					return;
				}

				iterationCounter++;

				// end animation a few iterations after "finish-point"
				// to allow rounding errors and faster frame rates (timer periodtime) - else animation could be stuck   
				if (iterationCounter > numAnimationIterations + 10)
				{
					// animationEnd does not leave the tick, so this last tick still applies one
					// step.
					animationEnd();
				}

				// The height is capped at 1 so the end check below can succeed.
				repetitionStartRegion.RelativeDisplaySize = new SizeF_2D(repetitionStartRegion.RelativeDisplaySize.Width,
				                                                        Math.Min(
					                                                        1,
					                                                        repetitionStartRegion.RelativeDisplaySize.Height
					                                                        + relativeSizeIncrement));

				curPosViewRegion.RelativeDisplaySize = new SizeF_2D(curPosViewRegion.RelativeDisplaySize.Width,
				                                                    Math.Max(0,
					                                                    curPosViewRegion.RelativeDisplaySize.Height
					                                                    - relativeSizeIncrement));

				curPosViewRegion.RelativeDisplayPosition = new PointF_2D(curPosViewRegion.RelativeDisplayPosition.X,
				                                                         Math.Max(0,
					                                                         curPosViewRegion.RelativeDisplayPosition.Y
					                                                         + relativeSizeIncrement));

				curPosViewRegion.UpperLeftPositionInUnits = new PointF_2D(curPosViewRegion.UpperLeftPositionInUnits.X,
				                                                          curPosViewRegion.UpperLeftPositionInUnits.Y
				                                                          + unitSizeIncrement);


				if (repetitionStartRegion.RelativeDisplaySize.Height >= 1)
				{
					animationEnd();
				}
			}

			// Runs outside the lock, including on the tick that ended the animation.
			renderingManager.redraw();
		}

		/// <summary>
		/// Stops the timer before raising AnimationEnded with null, on the timer thread while the
		/// main region lock is held.
		/// </summary>
		private void animationEnd()
		{
			Animating = false;
			this.timer.Change(Timeout.Infinite, timerFrequency);

			if (AnimationEnded != null)
			{
				AnimationEnded(null);
			}
		}
	}
}
