/*
 * Holds a WAV format as a mutable value type made of channel count, sample rate and bit depth,
 * with equality over all three fields. Equals unboxes and delegates to ==. != is written as the
 * field-by-field negation of ==, so the two operators always give opposite answers.
 */
namespace SolnoLor.AudioIO
{
	/// <summary>
	/// Contains three values that are the most basic component 
	/// of a WAV file. Has various getters and setter for the format,
	/// along with comparison operators.
	/// </summary>
	public struct WAVFormat
	{
		/// <summary>
		/// Being a byte, the channel count can be at most 255.
		/// </summary>
		byte mNumChannels;
		int mSampleRateHz;
		short mBitsPerSample;

		public WAVFormat(byte pNumChannels, int pSampleRateHz, short pBitsPerSample)
		{
			this.mNumChannels = pNumChannels;
			this.mSampleRateHz = pSampleRateHz;
			this.mBitsPerSample = pBitsPerSample;
		}

		public byte NumChannels
		{
			get
			{
				return mNumChannels;
			}
			set
			{
				mNumChannels = value;
			}
		}

		/// <summary>
		/// Returns whether or not a file is in stereo, determined
		/// by if the number of channels is two.
		/// </summary>
		public bool IsStereo
		{
			get
			{
				// Only exactly two channels counts as stereo; mono and any count above two both
				// return false.
				if (mNumChannels == 2)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
		}

		public int SampleRateHz
		{
			get
			{
				return mSampleRateHz;
			}
			set
			{
				mSampleRateHz = value;
			}
		}

		public short BitsPerSample
		{
			get
			{
				return mBitsPerSample;
			}
			set
			{
				mBitsPerSample = value;
			}
		}

		/// <summary>
		/// Equal to operator.
		/// </summary>
		/// <param name="pWAVFormat1">A WAVFormat.</param>
		/// <param name="pWAVFormat2">Another WAVFormat.</param>
		/// <returns>True if all three values are equal, false if not.</returns>
		public static bool operator ==(WAVFormat pWAVFormat1, WAVFormat pWAVFormat2)
		{
			// All three fields must match, e.g. (2, 44100, 16) and (2, 48000, 16) differ only in
			// rate and are unequal.
			if (pWAVFormat1.mNumChannels == pWAVFormat2.mNumChannels &&
			   pWAVFormat1.mSampleRateHz == pWAVFormat2.mSampleRateHz &&
			   pWAVFormat1.mBitsPerSample == pWAVFormat2.mBitsPerSample)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Not equal to operator.
		/// </summary>
		/// <param name="pWAVFormat1">A WAVFormat.</param>
		/// <param name="pWAVFormat2">Another WAVFormat.</param>
		/// <returns>True if one or more values differ, false if all three are equal.</returns>
		public static bool operator !=(WAVFormat pWAVFormat1, WAVFormat pWAVFormat2)
		{
			if (pWAVFormat1.mNumChannels != pWAVFormat2.mNumChannels ||
				pWAVFormat1.mSampleRateHz != pWAVFormat2.mSampleRateHz ||
				pWAVFormat1.mBitsPerSample != pWAVFormat2.mBitsPerSample)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Overridden equals operator that uses (==).
		/// </summary>
		/// <param name="obj">An object, preferrably a WAVFormat</param>
		/// <returns>True if the three values are equal, false if not.</returns>
		public override bool Equals(object obj)
		{
			// Rejects null and any object of another type before the unboxing cast below, which
			// would otherwise throw.
			if (obj == null || this.GetType() != obj.GetType())
			{
				return false;
			}

			WAVFormat wavFormat = (WAVFormat)obj;
			return (this == wavFormat);
		}

		/// <summary>
		/// Overridden hash code command.
		/// </summary>
		/// <returns>The object's hash code through a base call.</returns>
		public override int GetHashCode()
		{
			// Defers to the ValueType hash rather than combining the three fields here.
			return base.GetHashCode();
		}
	}
}
