/*
 * Exception subtype for running out of disk space; each of its five constructors forwards its
 * arguments unchanged to the matching BaseException constructor, so code and value behave as they
 * do there.
 */
using System;

namespace SolnoLor.Common.Exceptions
{
	public class DiskOutOfSpaceException : BaseException
	{
		public DiskOutOfSpaceException(string message)
			: base(message)
		{
		}

		public DiskOutOfSpaceException(string message, Int64 exCode)
			: base(message, exCode)
		{
		}

        public DiskOutOfSpaceException(string message, Int64 exCode, string value)
            : base(message, exCode, value)
        {
        }

        public DiskOutOfSpaceException(string message, Exception ex, Int64 exCode)
			: base(message, ex, exCode)
		{
		}

        public DiskOutOfSpaceException(string message, Exception ex, Int64 exCode, string value)
            : base(message, ex, exCode, value)
        {
        }
    }
}
