using System.Timers;

namespace SolnoLor.Common.Algorithms.Controller
{
	/// <summary>
	/// Constatn Acceleration Controller
	/// </summary>
	public class ConstantAccelerationController : AbstractNumberController
	{

		//The distance will be reached after this time.
		private double halfDistanceTimeMs;



		// all won parameters from setting the original curve
		private double acceleration;
		private double startValue;
		private double startSpeed;
		// when in the middle of a controlling, the expectedvalue should be changed,
		// it is required to recalculate the parameters. Just change the start params
		// to the newest values, and they will be recalculated with the next tick.
		// So single special cases are not needed.
		private bool recalculateAcceleration;

		private double halfDistance;
		private double currentTime;


		public ConstantAccelerationController(IControllerOutputListener listener, int SamplingIntervalMs = 15, double distanceTimeMs=1500)
			 : base(SamplingIntervalMs, listener)
		{
			// The motion is split into halves. It accelerates over the first half-time and then
			// recalculates, so the second half brakes toward the target.
			halfDistanceTimeMs = distanceTimeMs/2.0;
		}



		/// <summary>
		/// Set the expected target value for the movement
		/// </summary>
		/// <param name="expectedValue">new target value</param>
		public override void setExpectedValue(double expectedValue)
		{
			// if the change is too less, don't do a change
			if (System.Math.Abs(this.expectedValue - expectedValue) > precision)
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
				// This moves the value without starting the ticker and forces new parameters on
				// the next tick.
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
					if ((currentTime >= halfDistanceTimeMs) || recalculateAcceleration)
					{
						recalculateAcceleration = false;

						// calculate the distance of the half wht still needs to be approximated
						halfDistance = (expectedValue - startValue) / 2;

						// check if the rest of the half distance is redeucible because of overshot:
						if (System.Math.Abs(expectedValue - currentValue) < System.Math.Abs( halfDistance*0.8))
						{ // yes it is, don't run some more iterations:
							stopControlling();
						}
						else
						{
							startValue = currentValue;
							startSpeed += acceleration * currentTime;
							// This comes from s = v0*t + a*t^2/2 solved for a, so the half
							// distance is covered in exactly halfDistanceTimeMs.
							acceleration = ((halfDistance) - (startSpeed * halfDistanceTimeMs)) * 2 / System.Math.Pow(halfDistanceTimeMs, 2);
							currentTime = 0;
						}
					}

					currentTime += samplingIntervalMs;
					currentValue = startValue + startSpeed * currentTime + acceleration * System.Math.Pow(currentTime, 2) / 2;
				}
			}

			listener.outputChanged(oldValueSetDirectly, currentValue, expectedValue);
		}


	}
}
