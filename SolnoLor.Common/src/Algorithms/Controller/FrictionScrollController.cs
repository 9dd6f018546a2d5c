/*
 * Turns touch drags into a vertical fling that slows down by friction. touchDown resets the clock
 * and history, touchMove records the speed between successive moves, and touchUp turns their
 * average into a launch velocity and wakes a background loop. That loop calls tick every sampling
 * interval to decay the velocity, advance lastPositionInUnitsY and report it to the listener until
 * the speed is near zero. The X coordinates are accepted but not used.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

using SolnoLor.Common.Logging;
using SolnoLor.Common.Collections;
using SolnoLor.Common.Enums;

namespace SolnoLor.Common.Algorithms.Controller
{
	public class FrictionScrollController : IDisposable
	{
		private readonly IControllerOutputListener listener;
		private readonly int samplingIntervalMs;
		private readonly Task tickerThread;
		private readonly ManualResetEvent tickerRunning = new ManualResetEvent(false);
		private readonly float maxVelocity;
		private float velocity;
		private Stopwatch clock = new Stopwatch();
		private int lastMs;
		private float lastPositionInUnitsY;
		private bool run = true;
		/// <summary>
		/// Holds only the last three move speeds, in units per millisecond; touchMove and
		/// calcVelocity lock on it while using it.
		/// </summary>
		private RingBuffer<float> velocitiesBuffer = new RingBuffer<float>(3);


		public FrictionScrollController(IControllerOutputListener listener, int samplingIntervalMs = 15, float maxVelocity = 15)
		{
			this.listener = listener;
			this.samplingIntervalMs = samplingIntervalMs;
			this.maxVelocity = maxVelocity;

			tickerThread = new Task(tickerLoop);
			tickerThread.Start();
			clock.Start();
		}


		public void touchDown(float positionInUnitsX, float positionInUnitsY)
		{
			velocity = 0;

			// Zero matches the clock restarted below, so the first move measures its speed from
			// touch-down.
			lastMs = 0;
			lastPositionInUnitsY = positionInUnitsY;
			velocitiesBuffer.Clear();
			clock.Restart();
		}


		public void touchUp(float positionInUnitsX, float positionInUnitsY)
		{
			// A release more than ten sampling intervals after the last move (150 ms at the
			// default 15) starts no fling, so a finger that rested before lifting gives velocity
			// 0.
			int currentMs = (int)clock.ElapsedMilliseconds;

			// set the movingspeed after X ms of moving, to get equal results with different touch event intervals
			if (currentMs - lastMs < 10 * samplingIntervalMs)
				velocity = calcVelocity();
			else
				velocity = 0;

			startTicking();
		}


		public void touchMove(float positionInUnitsX, float positionInUnitsY)
		{
			int currentMs = (int)clock.ElapsedMilliseconds;
			// Skips a move in the same millisecond as the previous one, which would divide by zero
			// below.
			if(currentMs <= lastMs)
				return;

			lock(velocitiesBuffer)
			{
				float currentMovingSpeed = (positionInUnitsY - lastPositionInUnitsY) / (currentMs - lastMs);
				velocitiesBuffer.Add(currentMovingSpeed);
			}


			lastMs = currentMs;
			lastPositionInUnitsY = positionInUnitsY;
		}



		public void stopTicking()
		{
			tickerRunning.Reset();
		}


		public void Dispose()
		{
			run = false;
			startTicking();
			// Waits for the loop to finish before disposing the event it waits on.
			tickerThread.Wait();
			tickerRunning.Dispose();
		}


		private void startTicking()
		{
			tickerRunning.Set();
		}

		private void tickerLoop()
		{
			while (run)
			{
				try
				{
						tickerRunning.WaitOne();
						if (run)
						{
							tick();
							tickerThread.Wait(samplingIntervalMs);
						}
				}
				catch (Exception ex)
				{
					System.Reflection.MethodBase currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
					Logger.DefaultLogger.logError(LogLevel.NORMAL, string.Format("{0}: {1}", currentMethod.DeclaringType.Name,
									  currentMethod.Name), ex);
				}
			}
		}


		private void tick()
		{
			// friction deceleration:
			velocity *= 0.955f;

			// Example at a 15 ms interval: velocity 2 units/ms first shrinks to 1.91, then moves
			// the position by 28.65 units.
			lastPositionInUnitsY += velocity * samplingIntervalMs;

			if (Math.Abs(velocity) <= 0.001)
			{// is near zero, so stop ticking eternally
				stopTicking();
			}
			else
			{
				// notify listeners:
				listener.outputChanged(false, lastPositionInUnitsY, 0);
			}
		}

		private float calcVelocity()
		{
			float velocity = 0;
			lock (velocitiesBuffer)
			{
				if (velocitiesBuffer.Count > 0)
				{
					float count = 0;
					for (int n = 0; n < velocitiesBuffer.Count; n++)
					{
						velocity += velocitiesBuffer[n];
						count++;
					}
					velocity /= count;
				}
			}
			// An average that came out NaN or infinite falls back to zero; the result is then
			// clamped to plus or minus maxVelocity.
			if(float.IsInfinity(velocity) || float.IsNaN(velocity))
				velocity = 0.0f;

			return Math.Max(-maxVelocity, Math.Min(maxVelocity, velocity));
		}
	}
}
