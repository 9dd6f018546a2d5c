using System;

namespace SolnoLor.Common.Exceptions
{
	/// <summary>
	/// This type is in the SolnoLor.Common.Exceptions namespace, separate from the framework type
	/// of the same name; it adds no state.
	/// </summary>
	public class InvalidEnumArgumentException : BaseException
	{
		public InvalidEnumArgumentException(string message)
			: base(message)
		{
		}

        public InvalidEnumArgumentException(string message, Int64 exCode)
			: base(message, exCode)
		{
		}

        public InvalidEnumArgumentException(string message, Int64 exCode, string value)
            : base(message, exCode, value)
        {
        }

        public InvalidEnumArgumentException(string message, Exception ex, Int64 exCode)
			: base(message, ex, exCode)
		{
		}

        public InvalidEnumArgumentException(string message, Exception ex, Int64 exCode, string value)
            : base(message, ex, exCode, value)
        {
        }
    }
}
