// Stands in for the SharpBITS library and the Windows BITS service, which these machines lack.
using System;
using System.Collections.Generic;

namespace SharpBits.Base
{
    public class BitsManager : IDisposable
    {
        // the jobs of the whole process, as the service keeps them until they are completed or cancelled
        private static readonly Dictionary<Guid, BitsJob> _jobs = new Dictionary<Guid, BitsJob>();

        public BitsJob CreateJob(String displayName, JobType jobType)
        {
            BitsJob job = new BitsJob();
            lock (_jobs)
            {
                _jobs.Add(job.JobId, job);
            }
            return job;
        }

        public BitsJobs EnumJobs()
        {
            lock (_jobs)
            {
                return new BitsJobs(_jobs);
            }
        }

        internal static void Forget(BitsJob job)
        {
            lock (_jobs)
            {
                _jobs.Remove(job.JobId);
            }
        }

        public void Dispose()
        {
        }
    }
}
