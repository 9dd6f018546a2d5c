/*
 * Exception type for the audio layer with no members of its own: each of its five constructors
 * passes a message and any given inner exception, numeric code and string value to the matching
 * BaseException constructor.
 */
using System;
using SolnoLor.Common.Exceptions;

namespace SolnoLor.AudioIO.Exceptions
{
    public class NoAppropriateSoundDeviceFoundException : BaseException
    {
        public NoAppropriateSoundDeviceFoundException(string message)
            : base(message)
        {
        }

        public NoAppropriateSoundDeviceFoundException(string message, long exCode)
            : base(message, exCode)
        {
        }

        public NoAppropriateSoundDeviceFoundException(string message, long exCode, string value)
            : base(message, exCode, value)
        {
        }

        public NoAppropriateSoundDeviceFoundException(string message, Exception ex, long exCode)
            : base(message, ex, exCode)
        {
        }

        public NoAppropriateSoundDeviceFoundException(string message, Exception ex, long exCode, string value)
            : base(message, ex, exCode, value)
        {
        }
    }
}
