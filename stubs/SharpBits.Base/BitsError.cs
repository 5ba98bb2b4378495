// Stands in for the SharpBITS library and the Windows BITS service, which these machines lack.
using System;

namespace SharpBits.Base
{
    public class BitsError
    {
        public Int32 ErrorCode { get; private set; }
        public String Description { get; private set; }

        internal BitsError(Int32 errorCode, String description)
        {
            this.ErrorCode = errorCode;
            this.Description = description;
        }
    }
}
