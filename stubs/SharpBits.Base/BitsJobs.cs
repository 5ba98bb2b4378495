// Stands in for the SharpBITS library and the Windows BITS service, which these machines lack.
using System;
using System.Collections.Generic;

namespace SharpBits.Base
{
    public class BitsJobs : Dictionary<Guid, BitsJob>, IDisposable
    {
        internal BitsJobs(IDictionary<Guid, BitsJob> jobs) : base(jobs)
        {
        }

        public void Dispose()
        {
        }
    }
}
