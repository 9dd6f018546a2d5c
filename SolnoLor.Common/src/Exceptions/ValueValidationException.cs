/*
 * Exception subtype for failed value checks; its codes are taken as int and widen to the base's
 * Int64, and none of its constructors sets the value field.
 */
using System;

namespace SolnoLor.Common.Exceptions
{
	public class ValueValidationException : BaseException
	{

        public ValueValidationException(string message)
            : base(message)
        {
        }

        public ValueValidationException(string message, int exCode)
            : base(message, exCode)
        {
        }

        public ValueValidationException(string message, Exception ex, int exCode)
            : base(message, ex, exCode)
        {
        }
    }
}
