/*
 * Smooths a change of the target through a chain of N first-order lag stages, so the output
 * follows in an S-shaped curve. Each stage is stored scaled by timeConstant / samplingIntervalMs;
 * stage 0 follows the target, each later stage follows the one before it, and the last stage,
 * scaled back, is currentValue.
 */
using System;
using System.Timers;

namespace SolnoLor.Common.Algorithms.Controller
{
	public class PTnController : AbstractNumberController
	{
		protected double[] integralSum;
		protected double timeConstant = 100;


		public PTnController(IControllerOutputListener listener = null, int SamplingIntervalMs = 15,
										double timeConstant = 100, int n = 6)
				: base(SamplingIntervalMs, listener)
		{

			this.timeConstant = timeConstant;
			// n is the stage count and must be at least 1, because stage 0 is always read.
			integralSum = new double[n];
		}


		public double TimeConstant
		{
			get { return timeConstant; }
		}

		public int N
		{
			get { return integralSum.Length; }
		}


		public override void setOnlyCurrentValueDirectly(double value)
		{
			for (int n = 0; n < integralSum.Length; n++)
			{
				// With this scaling every stage, and thus the output, equals value at once.
				integralSum[n] = value * timeConstant / samplingIntervalMs;
			}
			currentValue = value;
		}

		protected override void doCalculations()
		{
			bool oldValueSetDirectly = false;
			double newExpectedValue = expectedValue;
			if (valueSetDirectly)
			{
				valueSetDirectly = false;
				for (int n = 0; n < integralSum.Length; n++)
				{
					integralSum[n] = directlySetValue * timeConstant / samplingIntervalMs;
				}

				currentValue = directlySetValue;
				expectedValue = newExpectedValue = directlySetValue;
				oldValueSetDirectly = true;
			}


			// With the defaults the factor samplingIntervalMs / timeConstant is 0.15: a stage at 0
			// chasing 1 reaches 0.15, then 0.2775.
			double diff = newExpectedValue - integralSum[0] * samplingIntervalMs / timeConstant;
			integralSum[0] += diff;


			for (int n = 1; n < integralSum.Length; n++)
			{
				// use lastintegral sum as standard
				diff = (integralSum[n - 1] - integralSum[n]) * samplingIntervalMs / timeConstant;
				integralSum[n] += diff;
			}


			currentValue = integralSum[integralSum.Length - 1] * samplingIntervalMs / timeConstant;
			// listener may be null, as the constructor defaults it.
			if (listener != null)
				listener.outputChanged(oldValueSetDirectly, currentValue, newExpectedValue);

			// if the wanted position has been reached, stop the ticker, 
			// because we have reached our position we want
			if (Math.Abs(currentValue - newExpectedValue) < precision)
			{
				stopControlling();
			}
		}

	}
}
