/*
 * Tracks one update's background download as a persisted record. The record holds the update, the
 * ID of its BITS transfer, the download result, install and postpone counters and a failure flag.
 * PushUpdateJobCache binary-serializes the record, but the live BitsJob handle is not serialized,
 * so after loading, AttemptToLoadJob must run to re-attach the handle by its stored ID. Delete
 * cancels the transfer and removes the update's local files, while disposal only releases the
 * handle. Equality and hashing use the Update alone, and the cache's duplicate checks and removals
 * rely on that.
 */
using System;
using System.IO;

using SharpBits.Base;

using Torlalor.UpdateManager.Utilities;
using Torlalor.UpdateManager.UpdateModel;

namespace Torlalor.UpdateManager.PushLib
{
    [Serializable]
    internal sealed class PushUpdateJob : DisposableObject
    {
        public Update Update { get; set; }
        public Guid BitsJobId { get; set; }

        /// <summary>
        /// Excluded from serialization, so after a load this is null and only BitsJobId survives
        /// until AttemptToLoadJob restores the handle.
        /// </summary>
        [NonSerialized()]
        private BitsJob _bitsJob;

        public BitsJob BitsJob
        {
            get { return this._bitsJob; }
            set { this._bitsJob = value; }
        }

        public DownloadResult DownloadResult { get; set; }
        public Int32 InstallAttempts { get; set; }
        public Int32 PostponeCount { get; set; }
        public Boolean Failed { get; set; }

        /// <summary>
        /// Guid.Empty in BitsJobId means no transfer is linked, and the other members test for that
        /// value.
        /// </summary>
        public PushUpdateJob()
        {
            this.BitsJobId = Guid.Empty;
            this.BitsJob = null;
            this.InstallAttempts = 0;
            this.PostponeCount = 0;
            this.Failed = false;
            this.DownloadResult = DownloadResult.Unknown;
        }

        public PushUpdateJob(Update update) : this()
        {
            this.Update = update;
        }

        /// <summary>
        /// Looks BitsJobId up among the manager's enumerated jobs. A stored ID that is no longer
        /// listed is reset to Guid.Empty, so later calls treat the job as having no transfer.
        /// </summary>
        public void AttemptToLoadJob(BitsManager manager)
        {
            using (BitsJobs jobs = manager.EnumJobs())
            {
                try
                {
                    if (Guid.Empty != this.BitsJobId)
                    {
                        if (jobs.ContainsKey(BitsJobId))
                        {
                            this.BitsJob = jobs[BitsJobId];
                        }
                        else
                        {
                            this.BitsJob = null;
                            this.BitsJobId = Guid.Empty;
                        }
                    }
                    else
                    {
                        this.BitsJob = null;
                    }
                }
                catch (Exception exception)
                {
                    // Any enumeration or lookup failure is logged and leaves the job unlinked
                    // instead of propagating.
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(StringResources.Entries.nFi63yeK2c(2630)));
                    Logger.DefaultInstance.TryLog(this, exception);

                    this.BitsJob = null;
                    this.BitsJobId = Guid.Empty;
                }
            }
        }

        /// <summary>
        /// Cancels this job's BITS transfer and deletes its downloaded files. The transfer is
        /// reached through the attached handle if there is one, or else by looking BitsJobId up
        /// through a new BitsManager. Failures in the ID lookup and in each file step are logged,
        /// and the remaining steps still run.
        /// </summary>
        public void Delete()
        {
            this.Failed = false;
            if (this.BitsJob != null)
            {
                // Cancel ends the transfer and Dispose then releases the handle; BitsJobId keeps
                // its value in this branch.
                this.BitsJob.Cancel();
                this.BitsJob.Dispose();
                this.BitsJob = null;
            }
            else if (Guid.Empty != this.BitsJobId)
            {
                // If the ID is not listed, nothing is cancelled and BitsJobId keeps its value.
                try
                {
                    using (BitsManager manager = new BitsManager())
                    {
                        using (BitsJobs jobs = manager.EnumJobs())
                        {
                            if (jobs.ContainsKey(this.BitsJobId))
                            {
                                jobs[this.BitsJobId].Cancel();
                                jobs[this.BitsJobId].Dispose();
                                this.BitsJobId = Guid.Empty;
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(StringResources.Entries.nFi63yeK2c(0)));
                    Logger.DefaultInstance.TryLog(this, exception);
                }
            }

            if (this.Update != null)
            {
                Logger.DefaultInstance.TryLog(this, StringResources.Entries.nFi63yeK2c(2662));
                //delete the files and directory for this job
                foreach(FileInformation fileInformation in this.Update.Files)
                {
                    try
                    {
                        // Paths are plain concatenations, so LocalDirectory must end in a
                        // separator: "D:\\Cache\\" plus "setup.msi" gives "D:\\Cache\\setup.msi".
                        if (File.Exists(this.Update.LocalDirectory + fileInformation.FileName))
                        {
                            FileInfo info = new FileInfo(this.Update.LocalDirectory + fileInformation.FileName);
                            // The read-only flag is cleared first because File.Delete refuses
                            // read-only files.
                            info.Attributes = info.Attributes & ~FileAttributes.ReadOnly;
                            File.Delete(this.Update.LocalDirectory + fileInformation.FileName);
                        }
                    }
                    catch(Exception exception)
                    {
                        // A failure on one file is logged with its path, and the loop goes on to
                        // the next file.
                        Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(StringResources.Entries.nFi63yeK2c(2782)) + this.Update.LocalDirectory + fileInformation.FileName);
                        Logger.DefaultInstance.TryLog(this, exception);
                    }
                }

                try
                {
                    // Only executable updates also have their whole local directory removed,
                    // recursively.
                    if (this.Update is ExecutableUpdate)
                    {
                        if (Directory.Exists(this.Update.LocalDirectory))
                        {
                            DirectoryInfo info = new DirectoryInfo(this.Update.LocalDirectory);
                            // This clears read-only on the directory itself only; the files below
                            // keep their attributes.
                            info.Attributes = info.Attributes & ~FileAttributes.ReadOnly;
                            info.Delete(true);
                        }
                    }
                }
                catch (UnauthorizedAccessException exception)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(StringResources.Entries.nFi63yeK2c(2814)) + exception);
                }
                catch (System.Security.SecurityException exception)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(StringResources.Entries.nFi63yeK2c(2846)) + exception);
                }
                catch (IOException exception)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(StringResources.Entries.nFi63yeK2c(2878)) + exception);
                }
                catch (Exception exception)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(StringResources.Entries.nFi63yeK2c(2910)) + this.Update.LocalDirectory);
                    Logger.DefaultInstance.TryLog(this, exception);
                }
            }
            else
            {
                Logger.DefaultInstance.TryLog(this, StringResources.Entries.nFi63yeK2c(2942));
            }
        }

        /// <summary>
        /// Two jobs are equal when neither has an Update, or when the other job's Update.Equals
        /// this one's. BITS state and counters are ignored, so a new job for an already cached
        /// update counts as a duplicate.
        /// </summary>
        public override bool Equals(object obj)
        {
            PushUpdateJob job = obj as PushUpdateJob;

            if (job != null)
            {
                if (job.Update != null)
                {
                    if (job.Update.Equals(this.Update))
                    {
                        return true;
                    }
                    return false;
                }
                else
                {
                    if (this.Update == null)
                    {
                        return true;
                    }
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Matches Equals: all jobs without an Update hash to 0, and the others hash as their
        /// Update.
        /// </summary>
        public override int GetHashCode()
        {
            if (this.Update != null)
            {
                return this.Update.GetHashCode();
            }
            return 0;
        }

        /// <summary>
        /// Releases the BITS handle without cancelling the transfer and keeps BitsJobId, so a later
        /// AttemptToLoadJob can find the transfer again if BITS still lists it.
        /// </summary>
        protected override void Cleanup()
        {
            if (this.BitsJob != null)
            {
                this.BitsJob.Dispose();
                this.BitsJob = null;
            }
        }
    }
}
