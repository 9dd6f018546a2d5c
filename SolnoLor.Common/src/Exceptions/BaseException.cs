/*
 * Base for the library's exceptions that adds a numeric exception code and an optional string
 * value to the message and inner exception. Its constructors are protected, so only subclasses
 * create it.
 */
using System;


namespace SolnoLor.Common.Exceptions
{
	public class BaseException : Exception
	{
        public string value;

        /// <summary>
        /// Constructors that take no code leave this at zero, which ExceptionCode then returns.
        /// </summary>
        private Int64 eCode;
        protected BaseException(string message)
		    : base(message)
		{
		}

		protected BaseException(string message, Int64 exCode)
		  : base(message)
		{
            eCode = exCode;
		}

        protected BaseException(string message, Int64 exCode, string value)
          : base(message)
        {
            eCode = exCode;
            this.value = value;
        }

        protected BaseException(string message, Exception ex, Int64 exCode)
		    : base(message, ex)
		{
            eCode = exCode;
		}

        protected BaseException(string message, Exception ex, Int64 exCode, string value)
            : base(message, ex)
        {
            eCode = exCode;
            this.value = value;
        }

        public Int64 ExceptionCode
        {
            get { return eCode; }
        }

     
    }
}
