using SolnoLor.Common.Collections;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Statistics;
using System;

namespace SolnoLor.Common.Algorithms.PeakDetection
{
	public class AbstractPeakFinder
	{
		public float[] averageDerivativeBuffer;
		protected readonly uint dataArrayLength;
		protected int kernelSize = 21;
		protected float threshold = 5.0f;

		protected uint lowCutoffIndex;
		protected uint highCutoffIndex;
		protected uint calculationEndIndex;

		// a kernel looks at previous and next values to determine the derivative
		protected int halfKernelOffset;

		// holds the kernel data
		protected float[] derivativeBuffer;


		public AbstractPeakFinder(uint dataArrayLength)
		{
			this.dataArrayLength = dataArrayLength;
			// Both buffers have the full data length, so indices up to dataArrayLength - 1 are
			// valid.
			derivativeBuffer = new float[(int)dataArrayLength];
			averageDerivativeBuffer = new float[(int)dataArrayLength];

			highCutoffIndex = dataArrayLength - 1;
			
			setParameters(kernelSize, threshold);
		}


		/// <summary>
		/// Limits the calculation to a certain range, e.g. 1000Hz-20kHz,
		/// so that peaks outside are not detectable.
		/// </summary>
		/// <param name="lowCutoffIndex"></param>
		/// <param name="highCutoffIndex"></param>
		public void setRange(uint lowCutoffIndex, uint highCutoffIndex)
		{
			this.lowCutoffIndex = lowCutoffIndex;
			this.highCutoffIndex = highCutoffIndex;
		}


		public void setParameters(int kernelSize, float thres)
		{
			lock(this)
			{
				// kernel size must be odd number
				this.kernelSize = kernelSize;
				threshold = thres;
				// For example, the default kernel of 21 gives an offset of 10 on each side.
				halfKernelOffset = (this.kernelSize - 1) / 2;

				// The calculation end extends half a kernel beyond the high cutoff, so a kernel
				// centred on the cutoff still has data, but it is clamped to the last array index.
				// setRange does not recompute this value, so setParameters must be called again
				// afterwards.
				calculationEndIndex =(uint) Math.Min(dataArrayLength - 1, highCutoffIndex + halfKernelOffset);
			}
		}



		/// <summary>
		/// calculates the derivatives of a signal and writes it into the derivative buffer
		/// </summary>
		/// <param name="amplitudeData">The input signal amplitude data</param>
		protected void calcAverageValues(float[] amplitudeData)
		{
			float val;
			// Starting from the first sample makes derivativeBuffer[0] always 0.
			float curAmplitude = amplitudeData[0];
			for (uint n = 0; n <= calculationEndIndex; n++)
			{
				val = amplitudeData[n];
				float d = val - curAmplitude;
				derivativeBuffer[n] = d;
				curAmplitude = val;
			}
		}
	}


	public class PeakFinder
	{

	}
}
