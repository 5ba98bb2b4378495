/*
 * Checks the order that PushUpdateJobCache.SortByPriority gives jobs with different push settings.
 * Also checks that a job seeded into the cache is read back with its postpone count.
 */
using System;

using SharpBits.Base;

using Torlalor.UpdateManager.PushLib;
using Torlalor.UpdateManager.UpdateModel;

using Xunit;

namespace PushLib.Tests
{
    public class PushUpdateJobCacheTests
    {
        /// <summary>
        /// Every job starts with NotifyUser set, so each case differs from the plain one only in
        /// the setting that configure changes.
        /// </summary>
        private static PushUpdateJob Job(String id, Action<PushInformation> configure)
        {
            PushUpdateJob job = new PushUpdateJob(new Update { UpdateId = id });
            job.Update.PushInformation.NotifyUser = true;
            configure(job.Update.PushInformation);
            return job;
        }

        [Fact]
        public void SortByPriorityPutsUnnotifiedThenUnpostponableThenPushOnlyJobsFirst()
        {
            // The context only clears the cache file and supplies a temporary folder; nothing is
            // served.
            using (new PushTestContext())
            using (PushUpdateJobCache cache = new PushUpdateJobCache())
            {
                PushUpdateJob normal = Job("normal", information => { });
                PushUpdateJob pushOnly = Job("pushOnly", information => information.PushOnly = true);
                PushUpdateJob noPostpone = Job("noPostpone", information => information.PostponeLimit = PushInformation.NoPostponeAllowed);
                PushUpdateJob overdue = Job("overdue", information => information.ForceAfterDate = DateTime.Now.AddDays(-1));
                PushUpdateJob unnotified = Job("unnotified", information => information.NotifyUser = false);
                cache.Initialize(new BitsManager());
                foreach (PushUpdateJob job in new[] { normal, pushOnly, noPostpone, overdue, unnotified })
                {
                    cache.Add(job);
                }

                cache.SortByPriority();

                // Compared element by element with the cache's enumeration. The overdue force date
                // ranks right after the job that allows no postponing, and the plain job comes
                // last.
                Assert.Equal(new[] { unnotified, noPostpone, overdue, pushOnly, normal }, cache);
            }
        }

        [Fact]
        public void SavedJobsAreReadBackWithTheirPostponeCounts()
        {
            using (PushTestContext context = new PushTestContext())
            {
                // A nonzero count shows that the value survives being written and read by separate
                // cache instances.
                context.Seed(new PushUpdateJob(new Update { UpdateId = "saved" }) { PostponeCount = 3 });

                PushUpdateJob job = Assert.Single(context.SavedJobs());

                Assert.Equal("saved", job.Update.UpdateId);
                Assert.Equal(3, job.PostponeCount);
            }
        }
    }
}
