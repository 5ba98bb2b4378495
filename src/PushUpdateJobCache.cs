/*
 * Keeps the push update jobs in memory and mirrors them to one file under the common application
 * data folder, written as back-to-back BinaryFormatter records. Initialize must succeed first,
 * since it loads the file and re-attaches each job's BITS transfer; until then most members throw
 * InvalidOperationException. Remove, Clear and SortByPriority save at once, while Add and the
 * indexer setter leave writing to a later Save or to disposal. Duplicates are judged by
 * PushUpdateJob.Equals, which compares the Update.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

using Torlalor.UpdateManager.Utilities;

using SharpBits.Base;

using Torlalor.UpdateManager.UpdateModel;

namespace Torlalor.UpdateManager.PushLib
{
    internal sealed class PushUpdateJobCache: DisposableObject, ICollection<PushUpdateJob>, IEnumerable<PushUpdateJob>
    {
        /// <summary>
        /// Order matters: SortByPriority rewrites it, and Save writes the records in this order,
        /// which Initialize reads back unchanged.
        /// </summary>
        private List<PushUpdateJob> _jobs;
        private Boolean _initialized;
        /// <summary>
        /// Set by Add, Clear, Remove and SortByPriority and cleared only by a successful Save;
        /// Initialize throws while it is set.
        /// </summary>
        private Boolean _hasChanges;
        private String _filePath;

        public PushUpdateJobCache()
        {
            this._jobs = new List<PushUpdateJob>();
            this._initialized = false;
            this._hasChanges = false;
            this._filePath = String.Concat(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringResources.Entries.nFi63yeK2c(3054));
        }

        /// <summary>
        /// Appends the saved jobs to _jobs and links each one to its transfer through the given
        /// manager. A missing file is not an error: the cache starts empty and is still marked
        /// initialized.
        /// </summary>
        public void Initialize(BitsManager manager)
        {
            if (this._hasChanges)
            {
                throw new InvalidOperationException(StringResources.Entries.nFi63yeK2c(3118));
            }

            try
            {
                if (File.Exists(this._filePath))
                {
                    Byte[] fileBuffer = File.ReadAllBytes(this._filePath);
                    using (MemoryStream memoryStream = new MemoryStream(fileBuffer))
                    {
                        IFormatter formatter = new BinaryFormatter();
                        // PushUpdateJobBinder maps the serialized type names while loading; Save
                        // writes without a binder.
                        formatter.Binder = new PushUpdateJobBinder();
                        // Save wrote the records one after another, so deserializing repeats until
                        // the stream is used up; an empty file yields no jobs.
                        while (memoryStream.Position != memoryStream.Length)
                        {
                            // A record that is not a PushUpdateJob gives null here, the call on it
                            // two lines down throws, and control lands in the catch below.
                            PushUpdateJob deserializedJob = formatter.Deserialize(memoryStream) as PushUpdateJob;
                            this._jobs.Add(deserializedJob);
                            deserializedJob.AttemptToLoadJob(manager);
                        }
                    }
                }
            }
            catch(Exception exception)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(StringResources.Entries.nFi63yeK2c(3170)));
                Logger.DefaultInstance.TryLog(this, exception);

                // On any load failure the partial list is dropped and the file is emptied. The
                // cache stays uninitialized and the caller gets InvalidOperationException.
                this._jobs.Clear();
                File.WriteAllText(this._filePath, String.Empty);

                throw new InvalidOperationException(StringResources.Entries.nFi63yeK2c(3202));
            }

            this._initialized = true;
        }

        /// <summary>
        /// Rewrites the whole file from _jobs in their current order.
        /// </summary>
        public void Save()
        {
            if (!this._initialized)
            {
                throw new InvalidOperationException(StringResources.Entries.nFi63yeK2c(3202));
            }
            try
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    IFormatter formatter = new BinaryFormatter();
                    foreach (PushUpdateJob job in this._jobs)
                    {
                        formatter.Serialize(memoryStream, job);
                    }
                    File.WriteAllBytes(this._filePath, memoryStream.ToArray());
                }
                this._hasChanges = false;
            }
            catch (Exception exception)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(StringResources.Entries.nFi63yeK2c(3256)));
                Logger.DefaultInstance.TryLog(this, exception);

                // A failed write deletes the file; the in-memory list is kept and _hasChanges
                // keeps its value.
                File.Delete(this._filePath);

                throw new InvalidOperationException(StringResources.Entries.nFi63yeK2c(3288));
            }
        }

        /// <summary>
        /// Returns a new list of the cached jobs that are not in the given list, matched by Equals,
        /// and leaves the cache unchanged. List.Remove drops only the first match per entry.
        /// </summary>
        public List<PushUpdateJob> Subtract(List<PushUpdateJob> jobsToSubstract)
        {
            if (!this._initialized)
            {
                throw new InvalidOperationException(StringResources.Entries.nFi63yeK2c(3202));
            }

            List<PushUpdateJob> results = new List<PushUpdateJob>(this._jobs);

            foreach (PushUpdateJob job in jobsToSubstract)
            {
                results.Remove(job);
            }

            return results;
        }

        /// <summary>
        /// Regroups the jobs while keeping their order inside each group: first jobs with no user
        /// notice, then jobs that can no longer be postponed (ForceAfterDate passed or
        /// PostponeLimit 0), then push-only jobs, then the rest. A job lands in the first group it
        /// fits. Example: A (notify, push only), B (no notify) and C (notify, limit 0) become B, C,
        /// A. Errors, such as a job without an Update, are logged and not rethrown.
        /// </summary>
        public void SortByPriority()
        {
            try
            {
                List<PushUpdateJob> results = new List<PushUpdateJob>();
                List<PushUpdateJob> source = new List<PushUpdateJob>(this._jobs);
                List<PushUpdateJob> available = new List<PushUpdateJob>(this._jobs);

                //add everything that we don't have to notify the user of
                foreach (PushUpdateJob job in available)
                {
                    if (!job.Update.PushInformation.NotifyUser)
                    {
                        results.Add(job);
                        source.Remove(job);
                    }
                }

                //add everything that the user cannot postpone anymore
                available = new List<PushUpdateJob>(source);
                foreach (PushUpdateJob job in available)
                {
                    if (job.Update.PushInformation.ForceAfterDate < DateTime.Now || job.Update.PushInformation.PostponeLimit == 0)
                    {
                        results.Add(job);
                        source.Remove(job);
                    }
                }

                //add all push only updates
                available = new List<PushUpdateJob>(source);
                foreach (PushUpdateJob job in available)
                {
                    if (job.Update.PushInformation.PushOnly)
                    {
                        results.Add(job);
                        source.Remove(job);

                    }
                }

                available = new List<PushUpdateJob>(source);
                foreach (PushUpdateJob job in available)
                {
                    results.Add(job);
                    source.Remove(job);
                }

                // _jobs is replaced before Save, so if Save fails the new order stays in memory
                // even though Save has deleted the file.
                this._jobs = new List<PushUpdateJob>(results);
                this._hasChanges = true;

                this.Save();
            }
            catch (Exception exception)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(StringResources.Entries.nFi63yeK2c(3384)));
                Logger.DefaultInstance.TryLog(this, exception);
            }
        }



        public PushUpdateJob this[Int32 index]
        {
            get
            {
                if (!this._initialized)
                {
                    throw new InvalidOperationException(StringResources.Entries.nFi63yeK2c(3202));
                }

                return this._jobs[index];
            }
            // Replacing an entry neither sets _hasChanges nor saves; the change reaches the file
            // on the next Save.
            set
            {
                if (!this._initialized)
                {
                    throw new InvalidOperationException(StringResources.Entries.nFi63yeK2c(3202));
                }

                this._jobs[index] = value;
            }
        }

        /// <summary>
        /// If Initialize never succeeded, Save throws here and the jobs are not disposed. Disposing
        /// a job releases its handle but does not cancel its transfer.
        /// </summary>
        protected override void Cleanup()
        {
            this.Save();

            foreach (PushUpdateJob job in this._jobs)
            {
                job.Dispose();
            }
        }

        /// <summary>
        /// A job equal to one already cached is ignored; a new job is written only by a later save.
        /// </summary>
        public void Add(PushUpdateJob item)
        {
            if (!this._initialized)
            {
                throw new InvalidOperationException(StringResources.Entries.nFi63yeK2c(3202));
            }

            if (!this._jobs.Contains(item))
            {
                this._jobs.Add(item);
                this._hasChanges = true;
            }
        }

        public void Clear()
        {
            if (!this._initialized)
            {
                throw new InvalidOperationException(StringResources.Entries.nFi63yeK2c(3202));
            }

            // An already empty cache is left alone, and the file is not rewritten.
            if (this._jobs.Count != 0)
            {
                this._jobs.Clear();
                this._hasChanges = true;
                this.Save();
            }
        }

        public bool Contains(PushUpdateJob item)
        {
            if (!this._initialized)
            {
                throw new InvalidOperationException(StringResources.Entries.nFi63yeK2c(3202));
            }

            return this._jobs.Contains(item);
        }

        public void CopyTo(PushUpdateJob[] array, Int32 arrayIndex)
        {
            this._jobs.CopyTo(array, arrayIndex);
        }

        public Int32 Count
        {
            get
            {
                if (!this._initialized)
                {
                    throw new InvalidOperationException(StringResources.Entries.nFi63yeK2c(3202));
                }

                return this._jobs.Count;
            }
        }

        public Boolean IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Removes the first equal job and saves at once; it does not call Delete, so the job's
        /// transfer and files remain.
        /// </summary>
        public bool Remove(PushUpdateJob item)
        {
            if (!this._initialized)
            {
                throw new InvalidOperationException(StringResources.Entries.nFi63yeK2c(3202));
            }

            if (this._jobs.Contains(item))
            {
                this._jobs.Remove(item);
                this._hasChanges = true;
                this.Save();
                return true;
            }
            return false;
        }

        public IEnumerator<PushUpdateJob> GetEnumerator()
        {
            if (!this._initialized)
            {
                throw new InvalidOperationException(StringResources.Entries.nFi63yeK2c(3202));
            }

            // This returns the list's own enumerator, so an Add, Remove or Clear during
            // enumeration makes the next MoveNext throw.
            return this._jobs.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            if (!this._initialized)
            {
                throw new InvalidOperationException(StringResources.Entries.nFi63yeK2c(3202));
            }

            return this._jobs.GetEnumerator();
        }
    }
}
