using System;
using System.Timers;

namespace SolnoLor.Common.Algorithms.Controller
{
	/// <summary>
	/// A controller based upon the smooth running error function
	/// </summary>
	public class VelocityErrorFunctionController : AbstractNumberController
	{
		private const double halfXWidth = 2.8;

		private double travelDistanceTimeMs;

		// all won parameters from setting the original curve
		private double acceleration;
		private double currentVelocity;
		private double startValue;
		private double startVelocity;

		// when in the middle of a controlling, the expectedvalue should be changed,
		// it is required to recalculate the parameters. Just change the start params
		// to the newest values, and they will be recalculated with the next tick.
		// So single special cases are not needed.
		private bool recalculateParameters;

		private double travelDistance;
		private double currentTime;

		private double expectedVelocity;


		public VelocityErrorFunctionController(IControllerOutputListener listener = null, int SamplingIntervalMs = 15, double distanceTimeMs = 1500)
			 : base(SamplingIntervalMs, listener)
		{
			this.travelDistanceTimeMs = distanceTimeMs;
		}


		public void setExpectedValues(double expectedValue, double expectedVelocity)
		{
			// if the change is too less, don't do a change
			double curPositionByVelocity = this.expectedValue + this.expectedVelocity * currentTime;
			if (Math.Abs(curPositionByVelocity - expectedValue) > precision ||
				 Math.Abs(this.expectedVelocity - expectedVelocity) > precision)
			{
				lock (this)
				{
					// Handle situation, when during a change another change happens
					// this requires to update some end value parameters.
					startValue = currentValue;
					startVelocity = currentVelocity;
					this.expectedValue = expectedValue;
					this.expectedVelocity = expectedVelocity;
					currentTime = 0;
					recalculateParameters = true;
				}
			}

			// This runs one calculation directly on the caller's thread, in addition to any
			// ticking.
			doCalculations();
		}




		public void setOnlyCurrentValuesDirectly(double currentValue, double currentVelocity = 0)
		{
			lock (this)
			{
				this.currentValue = startValue = currentValue;
				this.currentVelocity = currentVelocity;
				startVelocity = 0;
				acceleration = 0;
				currentTime = 0;
				recalculateParameters = true;
			}
		}


		protected override void doCalculations()
		{
			bool oldValueSetDirectly = false;
			lock (this)
			{
				if (valueSetDirectly)
				{
					valueSetDirectly = false;

					currentValue = expectedValue = directlySetValue;
					oldValueSetDirectly = true;
				}
				else
				{
					// directly calculate new values, when a parameter has been changed
					if (recalculateParameters)
					{
						recalculateParameters = false;


						travelDistance = expectedValue - startValue;
						startValue = currentValue;
						startVelocity += acceleration * currentTime; // should be traveldDistanceSoFar, but not possible by errors, maybe
						// calculate new acceleration according to formula s=velocity*t + acceleration*t^2/2
						acceleration = (travelDistance - ((startVelocity + expectedVelocity) * travelDistanceTimeMs / 2)) / 2;
						currentTime = 0;
					}

					currentTime += samplingIntervalMs;
					// calculate new value according to formula  s=velocity*t + (expVelocity-velocity)*t^2/(2*travelDuration) + acceleration*mappedErrorFunction(t)

					currentValue = startValue + startVelocity * currentTime + (expectedVelocity - startVelocity) * Math.Pow(currentTime, 2) / (2 * travelDistanceTimeMs) + acceleration * mappedErrorFunction(currentTime);
				}
			}

			if(listener!=null)
				listener.outputChanged(oldValueSetDirectly, currentValue, expectedValue);

		}


		// returns a value between 0 until travelDistanceTimeMs.
		private double mappedErrorFunction(double curTime)
		{
			double x = curTime / travelDistanceTimeMs * 5.6 - halfXWidth;
			double val = Statistics.MathExtensions.errorFunction(x) + 1;
			return val;
		}


	}
}
