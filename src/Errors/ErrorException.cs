/*
 * Wraps a numeric error code given as an Int32, a PushErrors or an UpdateManagerErrors value;
 * ErrorNumber holds it and the message is the same number in invariant culture, so
 * PushErrors.PushClash gives 106 and "106".
 */
using System;
using System.Globalization;

namespace Torlalor.UpdateManager.Errors
{
    public class ErrorException : Exception
    {
        public Int32 ErrorNumber { get; private set; }

        public ErrorException(Int32 errorNumber) : this(errorNumber, null)
        {
        }

        public ErrorException(PushErrors error, Exception inner) : this((Int32)error, inner)
        {
        }

        public ErrorException(UpdateManagerErrors error) : this((Int32)error, null)
        {
        }

        private ErrorException(Int32 errorNumber, Exception inner) : base(errorNumber.ToString(CultureInfo.InvariantCulture), inner)
        {
            this.ErrorNumber = errorNumber;
        }
    }
}
