using System;
using System.Timers;

namespace SolnoLor.Common.Algorithms.Controller
{
	/// <summary>
	/// A controller based upon PID
	/// </summary>
	public class PIDController : AbstractNumberController
	{
		protected double P_Amount;
		protected double I_Amount;
		protected double D_Amount;

		protected double diffSum;
		protected double lastDiff = 0;


		public PIDController(double P_Amount, double I_Amount, double D_Amount, int SamplingIntervalMs,
										double precision, IControllerOutputListener listener)
				: base(SamplingIntervalMs, listener)
		{
			this.P_Amount = P_Amount;
			this.I_Amount = I_Amount;
			this.D_Amount = D_Amount;

			this.precision = precision;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="SamplingIntervalMs"></param>
		/// <param name="precision"></param>
		/// <param name="Kp"></param>
		/// <param name="Tn">Nachstellzeit</param>
		/// <param name="Tv">Vorhaltezeit</param>
		/// <param name="listener"></param>
		public PIDController(int SamplingIntervalMs, double precision, double Kp, double Tn, double Tv,
				IControllerOutputListener listener)
				: base(SamplingIntervalMs, listener)
		{

			P_Amount = Kp;
			// The standard conversion from reset time Tn and lead time Tv: Ki = Kp/Tn and Kd =
			// Kp*Tv.
			I_Amount = Kp / Tn;
			D_Amount = Kp * Tv;

			this.precision = precision;
		}

		public override void setOnlyCurrentValueDirectly(double value)
		{
			lastDiff = 0;
			// divide (dt) to not fully increase the diffsum by the set value, if the D_Amount is a noticeable factor
			// divide (I_Amount) because it has to be devided out before it will used in the calculation loop
			diffSum = value / samplingIntervalMs / I_Amount;
			currentValue = value;
		}


		protected override void doCalculations()
		{
			bool oldValueSetDirectly = false;
			double newExpectedValue = expectedValue;
			if (valueSetDirectly)
			{
				valueSetDirectly = false;
				lastDiff = 0;
				this.diffSum = directlySetValue / samplingIntervalMs / I_Amount;
				currentValue = newExpectedValue = expectedValue = directlySetValue;
				oldValueSetDirectly = true;
			}

			double diff = newExpectedValue - currentValue;

			// sum all values:
			double diffSum = this.diffSum + diff;

			// The output is the absolute value computed by the controller, not an increment. The
			// integral part carries the steady-state value.
			currentValue = P_Amount * diff
				+ I_Amount * samplingIntervalMs * diffSum
				+ D_Amount / samplingIntervalMs * (diff - lastDiff);

			lastDiff = diff;
			this.diffSum = diffSum; //set parameter

			// The listener is notified before the stop check, so the final value is always
			// reported.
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
