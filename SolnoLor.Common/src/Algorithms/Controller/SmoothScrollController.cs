using System;
using System.Timers;

namespace SolnoLor.Common.Algorithms.Controller
{
	/// <summary>
	/// A controller based upon the smooth running error function
	/// </summary>
	public class SmoothScrollController : AbstractNumberController
	{
		// has to be adapted with iteration number
		private const double halfXWidth = 2.8;


		// remember where the transition in the node has started.
		// This parameter is important, when new nodes are inserted
		// during the transition phase. Therefor the nodes will
		// schift with the error function chart, so no sharp changes
		// occur during the transition.
		private double startValue;

		// remember the error cuve step size, so that not every calculation
		// cycle new values must been done.
		private double stepSize;

		// remember how many iterations die transition already runs.
		// so the right error function value can be used.
		private int curIteration;

		// how many sample iterations are required for a transition
		private double numIterations;


		public SmoothScrollController(IControllerOutputListener listener, int SamplingIntervalMs = 15, int transitionTimeMs = 1800)
			 : base(SamplingIntervalMs, listener)
		{
			// For example, 1800 ms at 15 ms per step gives 120 iterations.
			numIterations = (double)transitionTimeMs / (double)SamplingIntervalMs;
			// The controller starts at the end of a transition, so ticking before any target is
			// set does not move the value.
			curIteration = (int)Math.Ceiling(numIterations);
			stepSize = 5.6 / numIterations;
		}


		public override void setExpectedValue(double expectedValue)
		{
			lock (this)
			{
				// if the change is too less, don't do a change
				if (Math.Abs(this.expectedValue - expectedValue) > precision)
				{
					// The transition starts from the current position, so a target change
					// during a transition continues smoothly on a new curve.
					startValue = currentValue;
					this.expectedValue = expectedValue;
					// start a transition
					curIteration = 0;

					startControlling();
				}
			}
		}

		public override void setOnlyCurrentValueDirectly(double value)
		{
			lock (this)
			{
				expectedValue = currentValue = value;
				curIteration = (int)Math.Ceiling(numIterations);
			}
		}


		protected override void doCalculations()
		{
			bool oldValueSetDirectly = false;
			lock(this)
			{
				if (valueSetDirectly)
				{
					valueSetDirectly = false;

					currentValue = expectedValue = directlySetValue;
					oldValueSetDirectly = true;
				}
				else
				{
					// val between 0..1, ranging over a complete error function.
					double val = 0.5 + 0.5 * Statistics.MathExtensions.errorFunction(-halfXWidth + stepSize * curIteration);
					currentValue = startValue + (expectedValue - startValue) * val;

					// next transition step
					curIteration++;
				}


				// if the wanted position has been reached, stop the ticker, 
				// because we have reached our position we want (maybe calced with slightly errors, so no precision check required)
				if (curIteration > numIterations)
				{
					stopControlling();
				}
			}

			// reverse it, zoom widget knows only negative y scroll.
			listener.outputChanged(oldValueSetDirectly, -currentValue, -expectedValue);
		}


	}
}
