/*
 * Runs a background task that, while controlling is switched on, calls the subclass's
 * doCalculations once per sampling interval, so the subclass can move currentValue toward
 * expectedValue and switch controlling off when done. A manual-reset handle is the on/off gate:
 * startControlling, setExpectedValue and setDirectly open it, stopControlling closes it, and
 * Dispose clears run and opens it so the loop can leave. setDirectly passes a jump target through
 * directlySetValue and valueSetDirectly for doCalculations to consume.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;

using SolnoLor.Common.Logging;
using SolnoLor.Common.Enums;

namespace SolnoLor.Common.Algorithms.Controller
{
	public abstract class AbstractNumberController : IDisposable
	{
		protected readonly IControllerOutputListener listener;
		private readonly Task timerTask;
		/// <summary>
		/// Manual reset: once set it stays open, so the loop keeps ticking until stopControlling
		/// resets it.
		/// </summary>
		private readonly EventWaitHandle workerThreadHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
		/// <summary>
		/// This class never sets it, so the timed wait on it acts as a pause of samplingIntervalMs
		/// between ticks.
		/// </summary>
		private readonly EventWaitHandle selfmadeTimerThreadHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

		protected readonly int samplingIntervalMs;

		protected bool valueSetDirectly;
		protected double currentValue;
		protected double expectedValue;
		protected double directlySetValue;
		protected double precision = 0.001;
		private bool run = true;


		protected AbstractNumberController(int SamplingIntervalMs, IControllerOutputListener listener)
		{
			this.listener = listener;
			samplingIntervalMs = SamplingIntervalMs;

			timerTask = new Task(timerLoop);
			timerTask.Start();
		}


		public double CurrentValue
		{
			get { return currentValue; }
		}
		public double ExpectedValue
		{
			get { return expectedValue; }
		}

		public virtual void setExpectedValue(double expectedValue)
		{
			// if the change is too less, don't do a change
			this.expectedValue = expectedValue;
			// A target within precision of the current value does not wake the loop; e.g. current
			// 1.0 and target 1.0005 with precision 0.001 leaves it idle.
			if (Math.Abs(currentValue - expectedValue) > precision)
			{
				startControlling();
			}
		}

		public bool ValueSetDirectly
		{
			get { return valueSetDirectly; }
		}





		public void stopControlling()
		{
			workerThreadHandle.Reset();
		}

		public void startControlling()
		{
			workerThreadHandle.Set();
		}


		public void Dispose()
		{
			run = false;
			workerThreadHandle.Set();
		}



		public void setDirectly(double value)
		{
			directlySetValue = value;
			valueSetDirectly = true;

			startControlling();
		}

		public virtual void setOnlyCurrentValueDirectly(double value)
		{
			currentValue = value;
		}

		protected abstract void doCalculations();

		#region worker thread and timer management

		void sampleTicker_Elapsed(object o)
		{
			doCalculations();
		}

		private void timerLoop()
		{
			while (run)
			{
				try
				{
					if (workerThreadHandle.WaitOne())
					{
						// run is checked again because Dispose opens the handle only to let the
						// loop exit.
						if (run)
						{
							sampleTicker_Elapsed(null);
							selfmadeTimerThreadHandle.WaitOne(samplingIntervalMs);
						}
					}
				}
				catch (Exception ex)
				{
					MethodBase currentMethod = MethodBase.GetCurrentMethod();
					Logger.DefaultLogger.logError(LogLevel.NORMAL, string.Format("{0}: {1}", currentMethod.DeclaringType.Name,
								  currentMethod.Name), ex);
				}
			}
		}

		#endregion
	}
}
