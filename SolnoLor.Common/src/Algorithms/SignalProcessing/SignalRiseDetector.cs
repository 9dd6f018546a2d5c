using System;
using System.Collections.Generic;
using SolnoLor.Common.Collections;

namespace SolnoLor.Common.Algorithms.SignalProcessing
{
	/// <summary>
	/// detects the rising edges of a signal represented by float values.
	/// </summary>
	public class SignalRiseDetector
	{
		public class RiseEvent
		{
			public float timestamp;
			public float riseTime;
			public float minAmplitude;
			public float maxAmplitude;
		}



		private float samplingRate;
		private float minSignalValue;
		private float riseDetectionRatio;

		private int fallOffCount;

		// The minimum time between two detected rising events [in samples]
		private int blockedCount;

		// When a rising edge has been found, the event is delayed to be output 
		// with some samples delay, so that the signal has time to settle.
		// Otherwise the detection may be too early in some cases.
		private int eventOutputDelayCount; 

		// indicates how often to copy a level value to the long time buffer [in samples]
		private int copyToLongTermBufferCount; 

		private float baseLevel = 0;
		private int levelReductionCounter = 0;
		private int afterTriggerBlockCounter = 0;
		private int eventOutputDelayCounter = 0;
		private int copyToLongTimeBufferCounter = 0;
		private float longTermAvgValue = 0;
		private RingBuffer<float> levelBuffer;
		private RingBuffer<float> longTermLevelBuffer;

		private float[] levelSignal;
		public float[] LevelSignal
		{
			get { return levelSignal; }
		}

		/// <summary>
		/// The rise event which will be output with a small delay after the event
		/// occurred. This gives the signal some time to settle and get a better estimation
		/// of the rising start, end and rising time.
		/// </summary>
		private RiseEvent riseCandidate;


		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="samplingRate">The sampling rate in Hz</param>
		/// <param name="falloffTime">time in seconds until the level value reaches zero value</param>
		/// <param name="lookbackTime">Memory Time of the buffer in seconds from where rises of signal should be calculated</param>
		/// <param name="eventOutputDelayTime">time in seconds to delay output events</param>
		/// <param name="blockedTime">Minumum time in seconds of a signal rise to be not inside the event before</param>
		/// <param name="minSignalValue">Minimum signal value at which the detection is still turned on</param>
		/// <param name="riseDetectionRatio">A ratio like 2 means, that the detection is only when the level doubles in its size.</param>
		public SignalRiseDetector(float samplingRate,
								  float falloffTime,
								  float lookbackTime,
								  float eventOutputDelayTime,
								  float blockedTime,
								  float minSignalValue,
								  float riseDetectionRatio)
		{
			this.samplingRate = samplingRate;

			this.minSignalValue = minSignalValue;
			this.riseDetectionRatio = riseDetectionRatio;
			
			// Samples fall from the held peak to zero over this many samples. For example, 0.2 s
			// at 100 Hz gives 20.
			fallOffCount = (int)(falloffTime * samplingRate);
			eventOutputDelayCount = (int)(eventOutputDelayTime * samplingRate);
			blockedCount  = (int)(blockedTime * samplingRate);
			// The level buffer holds this many past samples. The oldest entry is the reference
			// that the current level is compared against to find a rise.
			uint lookbackCount = (uint)(lookbackTime * samplingRate);
			levelBuffer = new RingBuffer<float>(lookbackCount);

			// the long term buffer saves shortlong terms means from the baseLevel. 
			// The mean value is used to reduce false positives, when the baseLevel is very low.
			uint longTermBufferSize = Math.Min(30, lookbackCount*3);
			longTermLevelBuffer = new RingBuffer<float>(longTermBufferSize);
			// Never below 1, so short lookbacks copy a value on every sample instead of dividing
			// down to zero.
			copyToLongTermBufferCount = (int)Math.Max(1, (float)lookbackCount*3/(float)longTermBufferSize);
		}


		/// <summary>
		/// A constructor with some default values
		/// </summary>
		public SignalRiseDetector(int samplingRate, float falloffTime, float lookbackTime, float blockedTime)
			:this(samplingRate, falloffTime, lookbackTime, 0.015f, blockedTime, 100, 2)
		{ }



		/// <summary>
		/// Calculate the rising events out of a signal buffer
		/// </summary>
		/// <param name="signal">An array with float amplitude values</param>
		/// <param name="timeOfFirstSample">If this is a chunk of a longer signal, there may be the possibility to give the time delivered by a TimeStamp of the first sample.
		/// It will the be output in the riseEvent structures timestamp variable</param>
		public List<RiseEvent> calculate(float[] signal, float timeOfFirstSample = 0)
		{
			List<RiseEvent> risingEvents = new List<RiseEvent>();

			// LevelSignal is replaced on every call and lines up one to one with the input signal.
			levelSignal= new float[signal.Length];
			for(int n=0; n<signal.Length; n++)
			{
				detectRisingSignal(signal[n], n, timeOfFirstSample);
				levelSignal[n] = levelBuffer.Newest;
				// A candidate is only emitted once its output delay has counted down. A later,
				// larger rise can still replace it during that delay.
				if(riseCandidate != null && eventOutputDelayCounter == 0)
				{
					risingEvents.Add(riseCandidate);
					riseCandidate = null;

					// Clear the level buffer and reinjecting the newest value will make falling
					// edges stop faster after a detected rising edge.
					float newestValue = levelBuffer.Newest;
					levelBuffer.Clear();
					levelBuffer.Add(newestValue);
					// The long-term average restarts after each emitted event, so the new event's
					// level does not lift the threshold for the next one.
					longTermLevelBuffer.Clear();
					longTermAvgValue = 0;
				}
			}

			return risingEvents;
		}


		/// <summary>
		/// Detects the rising edges of a signal; Function returns true when a found rising edge has not been blocked
		/// by an rising edge candidate or the after trigger lookup.
		/// </summary>
		/// <param name="signalValue">The amplitude value of the newest signal sample</param>
		/// <param name="sampleIndex">Just for later information. The index of the sample in the sample array</param>
		/// <param name="signalStartTime">Just for later information, in comparission to the index. Not needed to work correctly.</param>
		public bool detectRisingSignal(float signalValue, int sampleIndex = 0, float signalStartTime = 0)
		{
			// Both counters are decremented before detection, so a delay of N samples expires on
			// the Nth following call.
			if(afterTriggerBlockCounter > 0)
				afterTriggerBlockCounter--;

			if (eventOutputDelayCounter > 0)
				eventOutputDelayCounter--;

			bool risingEdgeFound = false;
			float signalAbs = Math.Abs(signalValue);
			float levelDetectorValue = 0;

			// Check if the level value is currently rising, because the signal was high before.
			if (levelBuffer.Count > 0)
				levelDetectorValue = levelBuffer.Newest;

			// A new peak resets the decay. Otherwise the level falls along 1 - (k/falloff)^2,
			// which is slow at first and steepest near the end. For example, halfway through the
			// fall-off it is still 75% of the peak.
			if(levelDetectorValue < signalAbs)
			{
				baseLevel = levelDetectorValue = signalAbs;
				levelReductionCounter = 0;
			}
			else
			{
				levelReductionCounter++;
				// the signal is already falling for a while, so it should be handled this way:
				// the level drops down from levelDetectorValue..0 within the falloffTime.
				// The fall should not like linear, but much more faster at the beginning, so the 
				// maximum and the best amplitute ratio is used.
				float fallFactor = (float)levelReductionCounter / (float)fallOffCount;
				levelDetectorValue = Math.Max(0, baseLevel * (1 - fallFactor*fallFactor));
			}

			levelBuffer.Add(levelDetectorValue);
			
			// Copying only starts once the level buffer is full, so the long-term buffer only
			// receives levels that have left the full lookback span.
			if (copyToLongTimeBufferCounter <= 0 && levelBuffer.Filled)
			{
				longTermLevelBuffer.Add(levelBuffer.Oldest);
				calcLongTermAvgValue();
				copyToLongTimeBufferCounter = copyToLongTermBufferCount;
			}
			copyToLongTimeBufferCounter--;


			float oldestLevelValue = levelBuffer.Oldest;
			// If the oldest level is zero, the ratio test below would divide by zero, so detection
			// is skipped.
			if(levelDetectorValue < minSignalValue || oldestLevelValue <= 0)
				return false;

			//long term average finding
			bool longTermAvgFilled = longTermAvgValue > 0;

			// This is a rise if the level exceeds the oldest buffered level by more than the ratio
			// (for example, more than double), or if it exceeds 1.5 times the long-term average.
			if (levelDetectorValue / oldestLevelValue > riseDetectionRatio || 
				(longTermAvgFilled && levelDetectorValue > 1.5f*longTermAvgValue) )
			{
				// This can only be true when the average branch did not fire, that is, when the
				// ratio alone triggered while the level is still low against the long-term
				// average.
				if (longTermAvgFilled && levelDetectorValue <= 0.6f * longTermAvgValue) //signal is too noicy
					return false;

				float amplitudeRange = levelDetectorValue - oldestLevelValue;
				if (riseCandidate != null)
				{
					// Another rising edge has been found that way, that the just
					// last found has to be overriden. Only when the new found edge
					// has a bigger amplitude, this is performed.
					float lastCandidateAmpRange = riseCandidate.maxAmplitude - riseCandidate.minAmplitude;
					// A candidate that is still pending is only replaced by a larger rise. A
					// replacement re-arms the delay but does not return true a second time.
					if (lastCandidateAmpRange > amplitudeRange)
						return false;
				}
				else
				{
					// don't accept a rising edge when there has been found a preview
					// and it is currently blocked.
					if (afterTriggerBlockCounter > 0)
						return false;

					// A full forwards trigger event must be only generated, when there
					// was no rising edge candidate before, that just has been overriden by
					// this one.
					risingEdgeFound = true;
				}

				// find the rising start time, that is when the signal rised first
				// i.e. the last value before it started to rise
				float beginningRiseAmp = oldestLevelValue + 0.1f * amplitudeRange;
				float maxRiseAmp = levelDetectorValue - 0.1f * amplitudeRange;
				int startSampleNr = 0;
				int endSampleNr = levelBuffer.Count-1;


				// The start index is the sample just before the level first exceeds the 10% bound.
				// It stays 0 if no such sample is found.
				for (int n = 0; n < levelBuffer.Count-1; n++)
				{
					if (levelBuffer[n + 1] > beginningRiseAmp)
					{
						startSampleNr = n;
						break;
					}
				}
				// The end index is the last sample whose predecessor is still below the 90% bound.
				// The search scans from the newest entry backwards.
				for (int n = levelBuffer.Count - 1; n > 0; n--)
				{
					if (levelBuffer[n - 1] < maxRiseAmp)
					{
						endSampleNr = n;
						break;
					}
				}

				int riseSampleCount = Math.Max(0, endSampleNr - startSampleNr);
				float riseTime = riseSampleCount / samplingRate;

				// calculate the start time of this rise
				float samplesFromStart = levelBuffer.Count - 1.0f - startSampleNr;
				float actualStartTime = signalStartTime + (sampleIndex - samplesFromStart) / samplingRate;

				// create a rising even with all needed information
				riseCandidate = new RiseEvent();
				riseCandidate.timestamp = actualStartTime;
				riseCandidate.riseTime = riseTime;
				riseCandidate.minAmplitude = oldestLevelValue;
				riseCandidate.maxAmplitude = levelDetectorValue;

				// delay output of the event until the signal has settled (e.g. vol-up on x10pro make the middle phase)
				eventOutputDelayCounter = eventOutputDelayCount;

				// fire that the person must not too long keep his voice high to end the current measurement
				afterTriggerBlockCounter = blockedCount;
			}

			return risingEdgeFound;
		}


		private void calcLongTermAvgValue()
		{
			// The average stays 0 until the buffer is full, and 0 means "not available" to the
			// detection tests.
			if (!longTermLevelBuffer.Filled)
				return;

			double sum = 0;
			for (int n = 0; n < longTermLevelBuffer.Count; n++)
			{
				sum += longTermLevelBuffer[n];
			}
			longTermAvgValue = (float)(sum / longTermLevelBuffer.Count);
		}


		/// <summary>
		/// This clears the detection state, including a pending riseCandidate. LevelSignal is
		/// left untouched.
		/// </summary>
		public void reset()
		{
			baseLevel = 0;
			afterTriggerBlockCounter = 0;
			levelReductionCounter = 0;
			eventOutputDelayCounter = 0;
			riseCandidate = null;

			copyToLongTimeBufferCounter = 0;
			levelBuffer.Clear();
			longTermLevelBuffer.Clear();
			longTermAvgValue = 0;
		}

	}

}
