/*
 * Defines an internal exception hierarchy for WAV file work, rooted at WAVFileException. Every
 * exception carries its message and also the name of the method that raised it, so a handler can
 * catch the base type or a specific kind. Most subclasses only forward both strings to the base.
 * The bits-per-sample and sample-rate variants also keep the offending value so the handler can
 * report it.
 */
using System;

namespace SolnoLor.AudioIO
{
	/// <summary>
	/// A class of exceptions that will have the included error message and 
	/// the method name linked to it when the error occurs. This is
	/// useful for debugging purposes, but can also be used to give
	/// feedback to the user.
	/// </summary>
	internal class WAVFileException : System.Exception
	{
		/// <summary>
		/// Set once in the constructor and exposed only through ThrowingMethodName, kept apart from
		/// the Message text.
		/// </summary>
		string mThrowingMethodName;

		/// <summary>
		/// Base constructor for custom exceptions to use.
		/// If an exception that wasn't generated in code occurs, use this 
		/// exception to log it.
		/// </summary>
		/// <param name="pErrorMessage">The message that the exception will have</param>
		/// <param name="pThrowingMethodName">The name of the method that the exception occured in</param>
		public WAVFileException(string pErrorMessage, string pThrowingMethodName)
			: base(pErrorMessage)
		{
			this.mThrowingMethodName = pThrowingMethodName;
		}

		/// <summary>
		/// The name of the method that the exception occured in
		/// </summary>
		public string ThrowingMethodName
		{
			get
			{
				return mThrowingMethodName;
			}
		}
	}

	/// <summary>
	/// Exception that is thrown during the merging of two wav files.
	/// </summary>
	internal class WAVFileAudioMergeException : WAVFileException
	{
		/// <summary>
		/// Adds no data of its own; the type alone marks a merge failure so a catch block can
		/// single it out.
		/// </summary>
		public WAVFileAudioMergeException(string pErrorMessage, string pThrowingMethodName)
			: base(pErrorMessage, pThrowingMethodName)
		{
		}
	}

	/// <summary>
	/// Exception that is thrown when an error during reading a file occurs.
	/// </summary>
	internal class WAVFileReadException : WAVFileException
	{
		/// <summary>
		/// Adds no data; only the type distinguishes a read failure from the other kinds.
		/// </summary>
		public WAVFileReadException(string pErrorMessage, string pThrowingMethodName)
			: base(pErrorMessage, pThrowingMethodName)
		{
		}
	}

	/// <summary>
	/// Exception that is thrown when an error occurs during a write.
	/// </summary>
	internal class WAVFileWriteException : WAVFileException
	{
		/// <summary>
		/// Adds no data; only the type distinguishes a write failure.
		/// </summary>
		public WAVFileWriteException(string pErrorMessage, string pThrowingMethodName)
			: base(pErrorMessage, pThrowingMethodName)
		{
		}
	}

	/// <summary>
	/// Exception that is thrown during any file input/output operation.
	/// </summary>
	internal class WAVFileIOException : WAVFileException
	{
		/// <summary>
		/// Adds no data; a general I/O failure that a handler can catch apart from read or write
		/// errors.
		/// </summary>
		public WAVFileIOException(string pErrorMessage, string pThrowingMethodName)
			: base(pErrorMessage, pThrowingMethodName)
		{
		}
	}

	/// <summary>
	/// Exception that is thrown during audio merge if the WAV Files have
	/// differing bits per sample.
	/// </summary>
	internal class WAVFileBitsPerSampleException : WAVFileException
	{
		short mBitsPerSample;

		/// <summary>
		/// pBitsPerSample is stored as given; nothing here checks it against a valid range.
		/// </summary>
		public WAVFileBitsPerSampleException(string pErrorMessage, string pThrowingMethodName, short pBitsPerSample)
			: base(pErrorMessage, pThrowingMethodName)
		{
			mBitsPerSample = pBitsPerSample;
		}

		public short BitsPerSample
		{
			get
			{
				return mBitsPerSample;
			}
		}
	}

	/// <summary>
	/// Exception that is thrown during audio merge if the WAV Files have
	/// differing sample rates.
	/// </summary>
	internal class WAVFileSampleRateException : WAVFileException
	{
		int mSampleRate;

		/// <summary>
		/// pSampleRate is stored as given and exposed through SampleRate for the handler.
		/// </summary>
		public WAVFileSampleRateException(string pErrorMessage, string pThrowingMethodName, int pSampleRate)
			: base(pErrorMessage, pThrowingMethodName)
		{
			mSampleRate = pSampleRate;
		}

		public int SampleRate
		{
			get
			{
				return mSampleRate;
			}
		}
	}

}
