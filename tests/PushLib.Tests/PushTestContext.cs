/*
 * Builds the surroundings of one push test and tears them down again. The constructor clears the
 * cache file, makes a fresh temporary folder the current directory and creates a TestPushApp and a
 * RecordingInstaller. A test adds updates with AddUpdate and may publish the PushApp over IPC with
 * Serve. It then drives a PushManager through RunCycle and inspects the results through the
 * installer, the PushApp, ServerLog, History or SavedJobs. Dispose undoes each step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Cryptography;
using System.Text;

using SharpBits.Base;

using Torlalor.UpdateManager.PushLib;
using Torlalor.UpdateManager.Remoting;
using Torlalor.UpdateManager.UpdateModel;
using Torlalor.UpdateManager.Utilities;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PushLib.Tests
{
    // One test's world: the cache file removed, an update-server folder in a temporary folder (the
    // current folder, so that the setting UpdateServer "server" names it) and the test PushApp served.
    internal sealed class PushTestContext : IDisposable
    {
        /// <summary>
        /// Path under the common application data folder. The constructor and Dispose both delete
        /// it, so each test starts and ends without it.
        /// </summary>
        public static readonly String CacheFile = String.Concat(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringResources.Entries.nFi63yeK2c(3054));

        private readonly String _previousDirectory;
        private readonly List<Update> _updates;
        /// <summary>
        /// Stays null unless Serve ran, which tells Dispose whether there is anything to unpublish.
        /// </summary>
        private IpcChannel _channel;

        public String Folder { get; private set; }
        public String ServerFolder { get; private set; }
        public TestPushApp PushApp { get; private set; }
        public RecordingInstaller Installer { get; private set; }

        public PushTestContext()
        {
            File.Delete(CacheFile);
            this._previousDirectory = Environment.CurrentDirectory;
            this._updates = new List<Update>();
            this.Folder = Path.Combine(Path.GetTempPath(), "PushLib.Tests." + Guid.NewGuid().ToString("N"));
            this.ServerFolder = Path.Combine(this.Folder, "server");
            Directory.CreateDirectory(this.ServerFolder);
            // The current directory is process-wide, which is why the assembly turns off parallel
            // test runs. Dispose puts the previous one back.
            Environment.CurrentDirectory = this.Folder;
            this.PushApp = new TestPushApp();
            this.Installer = new RecordingInstaller();
        }

        /// <summary>
        /// Registers an IPC channel on RemotingProvider.PortName and publishes PushApp under the
        /// IPushApp type name. It returns the context so the call can be chained onto the
        /// constructor.
        /// </summary>
        public PushTestContext Serve()
        {
            this._channel = new IpcChannel(RemotingProvider.PortName);
            ChannelServices.RegisterChannel(this._channel, false);
            RemotingServices.Marshal(this.PushApp, typeof(IPushApp).Name);
            return this;
        }

        /// <summary>
        /// Overwrites the caller's id, name and product id with values from a new GUID. An id of
        /// abc gives the name "Update abc", the product "Pabc" and a server file abc.txt holding
        /// "content of abc", listed with its size and MD5 hash.
        /// </summary>
        public T AddUpdate<T>(T update) where T : Update
        {
            update.UpdateId = Guid.NewGuid().ToString("N");
            update.Name = "Update " + update.UpdateId;
            update.ProductId = "P" + update.UpdateId;
            Byte[] content = Encoding.UTF8.GetBytes("content of " + update.UpdateId);
            String location = Path.Combine(this.ServerFolder, update.UpdateId + ".txt");
            File.WriteAllBytes(location, content);
            update.Files.Add(new FileInformation { FileName = "file.txt", Location = location, Size = content.Length, MD5Hash = Hash(MD5.Create(), content) });
            // The update is offered by the PushApp and also remembered, so Dispose can delete its
            // local directory.
            this.PushApp.Updates.Add(update);
            this._updates.Add(update);
            return update;
        }

        /// <summary>
        /// Gives the lowercase hex digest with BitConverter's dashes removed, so bytes AB 01 become
        /// "ab01".
        /// </summary>
        public static String Hash(HashAlgorithm algorithm, Byte[] content)
        {
            return BitConverter.ToString(algorithm.ComputeHash(content)).Replace("-", String.Empty).ToLowerInvariant();
        }

        public void Seed(PushUpdateJob job)
        {
            using (PushUpdateJobCache cache = new PushUpdateJobCache())
            {
                cache.Initialize(new BitsManager());
                cache.Add(job);
            }
        }

        public List<PushUpdateJob> SavedJobs()
        {
            using (PushUpdateJobCache cache = new PushUpdateJobCache())
            {
                cache.Initialize(new BitsManager());
                // The list is filled from a new cache instance and before that cache is disposed.
                // The jobs therefore come from what this instance loads, not from objects held by
                // the one Seed used.
                return new List<PushUpdateJob>(cache);
            }
        }

        /// <summary>
        /// Runs one initialize-and-process pass of a new PushManager with the recording installer,
        /// and returns the TimeSpan that Process reports.
        /// </summary>
        public TimeSpan RunCycle()
        {
            using (PushManager manager = new PushManager(this.Installer))
            {
                manager.Initialize();
                return manager.Process();
            }
        }

        public String ServerLog()
        {
            String path = Path.Combine(this.ServerFolder, "installLogs.csv");
            // Returns an empty string when the server never wrote the log.
            return File.Exists(path) ? File.ReadAllText(path) : String.Empty;
        }

        /// <summary>
        /// Static because the history lives in the data directory, not in the temporary folder.
        /// File.ReadAllText throws when the file is missing.
        /// </summary>
        public static String History()
        {
            return File.ReadAllText(Path.Combine(UpdateManagerConstants.DataDirectory, "InstallationHistory.csv"));
        }

        public void Dispose()
        {
            if (this._channel != null)
            {
                RemotingServices.Disconnect(this.PushApp);
                ChannelServices.UnregisterChannel(this._channel);
            }
            // Restored before the temporary folder is deleted, so that folder is no longer the
            // working directory.
            Environment.CurrentDirectory = this._previousDirectory;
            foreach (Update update in this._updates)
            {
                if (Directory.Exists(update.LocalDirectory))
                {
                    Directory.Delete(update.LocalDirectory, true);
                }
            }
            Directory.Delete(this.Folder, true);
            File.Delete(CacheFile);
        }
    }
}
