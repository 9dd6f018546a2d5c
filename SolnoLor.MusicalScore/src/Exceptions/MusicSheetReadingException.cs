/*
 * An exception for a music sheet that cannot be read; it carries a message and, through the second
 * constructor, the exception that caused it.
 */
using System;

namespace SolnoLor.MusicalScore.Exceptions
{
    /// <summary>
    /// Raised when a music sheet cannot be read.
    /// </summary>
    public class MusicSheetReadingException : Exception
    {
        public MusicSheetReadingException(string message) : base(message)
        {
        }

        public MusicSheetReadingException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public MusicSheetReadingException(string message, long errorCode) : base(message)
        {
        }
    }
}
