using System;
using System.Timers;

namespace SolnoLor.Common.Algorithms.Controller
{
	/// <summary>
	/// A controller based upon the smooth running error function
	/// </summary>
	public class ErrorFunctionController : AbstractNumberController
	{
		/// <summary>
		/// The error function is run from -2.8 to 2.8, where it is close to -1 and +1, so the
		/// 5.6-wide range maps onto the travel time.
		/// </summary>
		private const double halfXWidth = 2.8;

		private double travelDistanceTimeMs;

		// all won parameters from setting the original curve
		private double acceleration;
		private double startValue;
		private double startSpeed;

		// when in the middle of a controlling, the expectedvalue should be changed,
		// it is required to recalculate the parameters. Just change the start params
		// to the newest values, and they will be recalculated with the next tick.
		// So single special cases are not needed.
		private bool recalculateAcceleration;

		private double traveldDistance;
		private double currentTime;


		public ErrorFunctionController(IControllerOutputListener listener, int SamplingIntervalMs = 15, double distanceTimeMs = 1500)
			 : base(SamplingIntervalMs, listener)
		{
			this.travelDistanceTimeMs = distanceTimeMs;
		}


		public override void setExpectedValue(double expectedValue)
		{
			// if the change is too less, don't do a change
			if (Math.Abs(this.expectedValue - expectedValue) > precision)
			{
				// Handle situation, when during a change another change happens
				// this requires to update some end value parameters.

				lock (this)
				{
					startValue = currentValue;
					startSpeed = 0;
					this.expectedValue = expectedValue;
					currentTime = 0;
					recalculateAcceleration = true;
				}

				startControlling();
			}
		}




		public override void setOnlyCurrentValueDirectly(double value)
		{
			lock (this)
			{
				currentValue = startValue = value;
				startSpeed = 0;
				acceleration = 0;
				currentTime = 0;
				recalculateAcceleration = true;
			}
		}


		protected override void doCalculations()
		{
			bool oldValueSetDirectly = false;
			lock (this)
			{
				// if the wanted position has been reached, stop the ticker, 
				// because we have reached our position we want
				if (!valueSetDirectly && System.Math.Abs(currentValue - expectedValue) < precision)
				{
					stopControlling();
					return;
				}

				if (valueSetDirectly)
				{
					valueSetDirectly = false;

					currentValue = expectedValue = directlySetValue;
					oldValueSetDirectly = true;
				}
				else
				{
					double distanceFromStartPoint = expectedValue - currentValue;

					// directly calculate new values, when a parameter has been changed
					if (recalculateAcceleration)
					{
						recalculateAcceleration = false;


						// calculate the traveled distance of the graph. We want to travel one half 
						// of the graph, but the graph is  mapped into the travelDistanceTimeMs.
						// so the traveled distanceValue must in comparission to the real viewing angle of
						// the user with the speed value * time.
						traveldDistance = expectedValue - startValue;
						// startValue is only moved after traveldDistance has been taken, so the
						// distance is measured from the point where the target was set.
						startValue = currentValue;
						startSpeed += acceleration * currentTime;
						// due to the point symmetry of the error function, we can use the follwoing equation:
						acceleration = (traveldDistance - (startSpeed * travelDistanceTimeMs)) / 2;
						currentTime = 0;
					}

					// check if the rest of the half distance is redeucible because of overshot:
					if (currentTime >= travelDistanceTimeMs)
					{ // yes it is, don't run some more iterations:
						stopControlling();
					}

					currentTime += samplingIntervalMs;
					currentValue = startValue + startSpeed * currentTime + acceleration * mappedErrorFunction(currentTime);
				}
			}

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
