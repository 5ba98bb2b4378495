/*
 * Runs one push-update pass per Process call: it reaches the remote push application, sets the
 * proxy mode, fetches the server's update list into a saved job cache, then downloads (through
 * BITS or a network copy), verifies and installs the cached jobs one at a time. Initialize must
 * succeed before Process is called. Other threads steer a running pass through LockUpdates,
 * UnlockUpdates and StopPushDownload, which share flags guarded by m_processLock and two
 * ManualResetEvents with the worker. The push application proxy shows the dialogs, locks products
 * and copies files, and it is released at the end of each pass. Two static lists, shared by all
 * instances, record failed updates and block the installs that depend on them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Remoting;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.Remoting;
using Torlalor.UpdateManager.UpdateModel;
using Torlalor.UpdateManager.Utilities;
using Torlalor.UpdateManager.UpdateProcess;
using SharpBits.Base;

namespace Torlalor.UpdateManager.PushLib
{
    /// <summary>
    /// Marshal-by-reference object that is also an IUpdateSync. Cleanup, called through the
    /// DisposableMarshalByRefObject base, releases the job cache, the BITS manager and the push
    /// application. Because InitializeLifetimeService returns null, a remoting lease never ends the
    /// object; its owner has to dispose it.
    /// </summary>
    public sealed class PushManager : DisposableMarshalByRefObject, IUpdateSync
    {
        #region Constants

        /// <summary>
        /// Number of minutes handed to TimeSpan.FromMinutes when the push application reports that
        /// it cannot check for updates. With the value 10, PushDelayRequested is raised with a
        /// 10-minute TimeSpan.
        /// </summary>
        public static readonly int PushSchedulerDelayTime = 10;

        #endregion

        #region Constructors

        /// <summary>
        /// Builds the object but leaves it unusable until Initialize runs. If the BITS manager
        /// cannot be created, the failure is only logged and m_bitsManager stays null, so
        /// Initialize later leaves m_initialized false and Process throws. Any other construction
        /// failure is logged and rethrown as InvalidOperationException.
        /// </summary>
        public PushManager(IUpdateInstaller installer)
        {
            try
            {
                // Both events start unsignalled: m_downloadEvent wakes the BITS polling loop and
                // m_workerComplete releases a caller blocked in StopPushDownload.
                m_downloadEvent = new ManualResetEvent(false);
                m_workerComplete = new ManualResetEvent(false);
                m_processLock = new object();
                m_currentlyProcessing = false;

                m_updateInstaller = installer;
                m_pushAppInstance = null;
                m_workingIndex = 0;

                //Initialize the push frequency to undefined
                m_pushFrequency = UpdateManagerConstants.UndefinedPushFrequency;

                //Setup BITS
                try
                {
                    // Failure here is caught locally so the rest of the constructor still runs; a
                    // null m_bitsManager is detected later by Initialize and by Process.
                    m_bitsManager = new BitsManager();
                }
                catch (Exception e)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.CANNOT_CREATE_BITSMGR));
                    Logger.DefaultInstance.TryLog(this, e);
                }

                //Setup the push collection
                m_pushCollection = new PushUpdateJobCache();
                // Stays false until Initialize finds both the job cache and the BITS manager.
                m_initialized = false;
            }
            catch (Exception e)
            {
                m_initialized = false;
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.FAILED_TO_CONSTRUCT_PM));
                Logger.DefaultInstance.TryLog(this, e);
                // Only the logged details keep the original exception; the thrown
                // InvalidOperationException carries just the not-initialized message.
                throw new InvalidOperationException(LogMessages.GetLogMessage(LogMessages.PUSH_MANAGER_NOT_INITED));
            }
        }

        #endregion


        #region Events

        /// <summary>
        /// Raised by SetupRemoting when RemotingProvider reports that the push application is not
        /// running. An exception from a handler reaches SetupRemoting: NoActiveUserException passes
        /// on, any other becomes InvalidOperationException. Adding and removing handlers take
        /// m_processLock.
        /// </summary>
        public event EventHandler PusAppLaunchRequested
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            add
            {
                lock (m_processLock)
                {
                    m_evtPushAppLaunchRequested += value;
                }
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            remove
            {
                lock (m_processLock)
                {
                    m_evtPushAppLaunchRequested -= value;
                }
            }
        }

        /// <summary>
        /// Raised by CheckForUpdates when the push application answers that it cannot check for
        /// updates now; the argument carries a delay of PushSchedulerDelayTime minutes.
        /// </summary>
        public event EventHandler<PushDelayRequestedEventArgs> PushDelayRequested
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            add
            {
                lock (m_processLock)
                {
                    m_evtPushDelayRequested += value;
                }
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            remove
            {
                lock (m_processLock)
                {
                    m_evtPushDelayRequested -= value;
                }
            }
        }

        /// <summary>
        /// Raised from the BITS polling loop in CheckUpdatesFromTheFileSystemCheckSum after three
        /// consecutive polls report a transfer error, right after that download has been cancelled.
        /// </summary>
        public event EventHandler PushAttemptFail
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            add
            {
                lock (m_processLock)
                {
                    m_evtPushAttemptFailed += value;
                }
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            remove
            {
                lock (m_processLock)
                {
                    m_evtPushAttemptFailed -= value;
                }
            }
        }

        #endregion

        #region Helper Methods

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RaisePushAppLaunchRequested()
        {
            // Copies the delegate to a local first, so a handler removed between the null test and
            // the call cannot leave a null delegate to invoke.
            EventHandler handler = m_evtPushAppLaunchRequested;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RaisePushDelayRequested(TimeSpan delay)
        {
            // Same local-copy pattern; a new PushDelayRequestedEventArgs is built for each raise
            // with the requested delay.
            EventHandler<PushDelayRequestedEventArgs> handler = m_evtPushDelayRequested;
            if (handler != null)
            {
                handler(this, new PushDelayRequestedEventArgs(delay));
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RaisePushAttemptFailed()
        {
            // Same local-copy pattern as the other raise helpers.
            EventHandler handler = m_evtPushAttemptFailed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// True while Process is running a pass; Process sets it before the remoting step and
        /// clears it in its finally block. A second Process call that sees it set throws instead of
        /// starting a parallel pass.
        /// </summary>
        public bool CurrentlyProcessing
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return m_currentlyProcessing; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private set
            {
                lock (m_processLock)
                {
					m_currentlyProcessing = value;
                }
            }
        }


        /// <summary>
        /// Keeps the PingServer heartbeat thread alive while false. SetupRemoting clears it just
        /// before starting that thread, and Process sets it in its finally block so the heartbeat
        /// ends after the pass.
        /// </summary>
        private bool ShouldStop
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	        get
	        {
	            return m_shouldStop;
	        }
		    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                lock (m_processLock)
                {
                    m_shouldStop = value;
                }
            }
        }

        /// <summary>
        /// Set by LockUpdates and cleared by UnlockUpdates. Process skips the whole pass while it
        /// is set, and ProcessUpdateList checks it between jobs and between download, notification
        /// and install, so setting it mid-pass ends the pass at the next of those checks.
        /// </summary>
        private bool IsStopped
        {
		    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return m_isStopped;
            }
		    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                lock (m_processLock)
                {
                    m_isStopped = value;
                }
            }
        }
        #endregion

		#region Public Methods

        /// <summary>
        /// Initializes the Push Manager
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            // Hands the BITS manager to the job cache, which needs it before Process can use the
            // cache. If the constructor failed to create the BITS manager, the object stays
            // uninitialized.
            if ((m_pushCollection != null) && (m_bitsManager != null))
            {
                m_pushCollection.Initialize(m_bitsManager);
                m_initialized = true;
            }
            else
            {
                m_initialized = false;
            }
        }

        /// <summary>
        /// This routine processes the push updates retrieved from the update server using BITS.
        /// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public TimeSpan Process()
        {
            // Checked before anything else; when the cause is a missing BITS manager, that reason
            // is logged before the exception is thrown.
            if (!m_initialized)
            {
                if (m_bitsManager == null)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.CANNOT_CREATE_BITSMGR));
                }
                throw new InvalidOperationException(LogMessages.GetLogMessage(LogMessages.PUSH_MANAGER_NOT_INITED));
            }
            if (CurrentlyProcessing)
            {
                throw new InvalidOperationException(LogMessages.GetLogMessage(LogMessages.PUSH_MANAGER_RUNNING));
            }

            // When updates are locked no work is done and the last known push frequency is
            // returned unchanged.
            if (!(IsStopped))
            {
                try
                {
                    // Set before any remote call, so a concurrent Process call throws from the
                    // check above, and cleared again in the finally block on every way out of this
                    // try.
                    CurrentlyProcessing = true;
                    bool status = SetupRemoting();
                    if (status)
                    {
                        // Only runs once the push application reference exists, because SetupProxy
                        // asks that application for its proxy settings.
                        bool fetchUpdates = SetupProxy();
                        if (fetchUpdates)
                        {
                            bool shouldProcess = true;
                            bool checkForNewUpdates = CheckForUpdates();
                            // False covers both an empty answer path and every failure inside
                            // CheckForUpdates; in both cases nothing is downloaded in this pass.
                            if (!checkForNewUpdates)
                            {
                                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.NO_UPDATES_AVAILABLE));
                                shouldProcess = false;
                            }
                            else
                            {
                                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.UPDATES_AVAILABLE));
                            }
                            if (shouldProcess)
                            {
                                // If the first cached job declares prerequisites, the cache is
                                // reordered so that it moves behind the prerequisites it depends
                                // on before the download loop starts.
                                if (m_pushCollection != null && m_pushCollection.Count > 0 && 
                                    m_pushCollection[0].Update.Prerequisites != null && m_pushCollection[0].Update.Prerequisites.Count > 0)
                                {
                                    ReArrangePushCollection(m_pushCollection[0], m_pushCollection);
                                }
                                ProcessUpdateList();
                            }
                        }
                        else
                        {
                            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.UNABLE_TO_SETUP_PROXY_SETTINGS));
                        }
                    }
                    else
                    {
                        Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.UNABLE_TO_SETUP_REMOTING));
                    }
                }
                catch (NoActiveUserException)
                {
                    // A missing interactive user is the one failure that leaves Process as an
                    // exception once a pass has started; it is rethrown with the standard message
                    // after the finally block runs.
                    throw new NoActiveUserException(LogMessages.GetLogMessage(LogMessages.NO_ACTIVE_USER_ON_MACHINE));
                }
                catch (Exception ex)
                {
                    // Any other failure ends the pass quietly: it is logged and, if the push
                    // application was reached, a general error reminder is shown. A failure while
                    // showing that reminder is itself only logged.
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.UNEXPECTED_ERROR));
                    Logger.DefaultInstance.TryLog(this, ex);
                    if (m_pushAppInstance != null)
                    {
                        try
                        {
                            m_pushAppInstance.ShowErrorReminderDialog((int)UpdateManager.Errors.PushErrors.PushGeneralErr);
                        }
                        catch (Exception ex1)
                        {
                            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.ERROR_AFTER_HANDLING_PROCESS_XCEPTION));
                            Logger.DefaultInstance.TryLog(this, ex1);
                        }
                    }
                }
                finally
                {
                    // Cleanup that runs after every pass: the download event is reset, the
                    // re-entry flag cleared, the heartbeat told to stop, the push application UI
                    // closed and disposed, and the reference dropped so the next pass looks it up
                    // again in SetupRemoting. The cache is saved last so job state such as
                    // postpone and attempt counts is kept between passes.
                    m_downloadEvent.Reset();
                    CurrentlyProcessing = false;
                    ShouldStop = true;
                    if (m_pushAppInstance != null)
                    {
                        try
                        {
                            m_pushAppInstance.ExitPushUI();
                            IDisposable disposableRef = m_pushAppInstance as IDisposable;
                            if (disposableRef != null)
                            {
                                disposableRef.Dispose();
                            }
                        }
                        catch (Exception ex1)
                        {
                            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.TERMINATE_PUSH_APP_EXCEPTION));
                            Logger.DefaultInstance.TryLog(this, ex1);
                        }
                        // Set to null even when ExitPushUI or Dispose threw, so a broken proxy is
                        // not reused by the next pass.
                        m_pushAppInstance = null;
                    }
                    m_pushCollection.Save();
                }
            }
            else
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.PUSH_MANAGER_STOPPED));
            }
            // The frequency comes from the server through GetAvailablePushUpdates; until a
            // successful fetch it keeps the undefined value set in the constructor.
            return m_pushFrequency;
        }

        /// <summary>
        /// Downloads and installs the jobs of the push collection, one job at a time.
        /// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ProcessUpdateList()
        {
            //Sort the push collection by download priority
            m_pushCollection.SortByPriority();
            // Counts jobs that were rotated to the back of the cache during this pass; the loop
            // ends when every remaining job has been rotated once.
            m_workingIndex = 0;

            // Ends when the cache is empty or when the number of rotated jobs equals the cache
            // size. Example with three jobs: the first installs and is removed (count 2, index 0),
            // the second fails its download and is rotated (index 1), the third fails too (index 2
            // equals count 2), so the loop stops.
            while ((m_pushCollection.Count > 0) && (m_pushCollection.Count != m_workingIndex))
            {

                if (IsStopped)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.PUSH_STOPPED_IN_PUSHPROCESS));
                    return;
                }
                // Works on the head of the cache every time; a handled job leaves the head either
                // by removal or by being rotated to the back through NormalizeCollection.
                PushUpdateJob job = m_pushCollection[0]; //Always process the next element in the collection
                // A job marked Failed by an earlier install error has its temporary files and BITS
                // job dropped, then is rotated to the back; it stays in the cache.
                if (job.Failed) 
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.DELETED_FAILED_JOB));
                    job.Delete(); //Removes any temporary files, cancels the BITS Job
                    NormalizeCollection(job);
                }
                else if (!m_pushAppInstance.PushUpdateApplies(job.Update))
                {
                    DeleteAndRemoveJob(job);
                }
                else
                {
                    bool status = false;
                    
                    //Download Application and save to AppData folder
                    if (job.Update.UpdateLocation == UpdateLocation.Server)
                    {
                        status = CheckUpdatesFromTheFileSystemCheckSum(job);
                    }
                        //Network Drive Downloaded/Updates
                    else if (UpdateLocation.NetworkDrive == job.Update.UpdateLocation)
                    {
                        if (job.Update.IsOnNetworkDrive)
                        {
                            // Network-drive updates are copied file by file through the push
                            // application into the local directory.
                            status = DownloadAndVerify(job);
                        }
                        else
                        {
                            status = true; //If Update is on UM server then it will be obv. downloaded!
                        }
                    }
                    // status stays false for an update location that neither branch handles, so
                    // such a job is rotated to the back like a failed download.
                    if (status)
                    {
                        Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.APP_DOWNLOADED) + job.Update.Name);
                        if (IsStopped)
                        {
                            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.PUSH_STOPPED_APP_DOWNLOAD));
                            break;
                        }
                        // Applicability is checked again after the download, so an update that
                        // stopped applying during the transfer is dropped instead of installed.
                        if (!m_pushAppInstance.PushUpdateApplies(job.Update))
                        {
                            DeleteAndRemoveJob(job);
                        }
                        else
                        {
                            //Ask user if to install at this time
                            bool shouldInstall = true;
                            // Only updates whose push information asks for user notification show
                            // the notification dialog; others go straight to the install step.
                            if (job.Update.PushInformation.NotifyUser)
                            {
                                shouldInstall = UserNotification(job);
                            }
                            if (!shouldInstall)
                            {
                                // A postponed or declined update ends the whole pass; the job and
                                // all jobs behind it stay in the cache for the next pass.
                                break;	// Normal Exit from the collection
                            }
                            else
                            {
                                if (IsStopped)
                                {
                                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.PUSH_STOPPED_USER_NOTIFICATION));
                                    break;
                                }
                                else
                                {
                                    // Returns false after a self-update, and also when
                                    // DecidePushUpdateActions stops an install because the product
                                    // is still running; in that case the job stays at the head of
                                    // the cache.
                                    bool updateAll = InstallPushUpdate(job);
                                    if (!updateAll)
                                    {
                                        // Returning here instead of continuing keeps the loop from
                                        // picking up the same head job again at once.
                                        return; //Self Update
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // A failed or unverified download moves the job to the back and advances
                        // the working index.
                        NormalizeCollection(job);
                    }
                }
            }
        }

		/// <summary>
		/// Copies a network-drive update into its local directory and returns true once every file
		/// copy call returned; it checks free space and prepares the folder first but verifies no
		/// hashes. Each failure shows an error reminder through the push application and returns
		/// false.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool DownloadAndVerify(PushUpdateJob o)
        {
            bool status = true;
            bool filesCopied = false;
            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.INITIATE_NETWORK_COPY));
            //Ensure there is enough space to put necessary recovery
            DirectoryInfo downloadDir = new DirectoryInfo(UpdateManagerConstants.DownloadDirectory);
            DriveInfo downloadDrive = new DriveInfo(downloadDir.Root.FullName);
            // Compares free space on the drive holding the download directory with the total
            // update size; for a 500 MB update and 300 MB free, nothing is copied and false is
            // returned.
            if (downloadDrive.AvailableFreeSpace < o.Update.Size)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.NOT_ENOUGH_SPACE_TO_DOWNLOAD));
                status = false;
            }
            else
            {
                // Create local dierectory with full control
                // for each user.
                try
                {
                    // The well-known world SID is translated to its account name so the rule names
                    // the correct group on systems with localized account names.
                    var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                    var account = sid.Translate(typeof (NTAccount)) as NTAccount;
                    string everyone = account.Value;
                    var directorySecurity = new DirectorySecurity();
                    // Grants that group full control on the local update directory.
                    directorySecurity.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.FullControl,
                        AccessControlType.Allow));

                    var directoryInfo = new DirectoryInfo(o.Update.LocalDirectory);
                    if (directoryInfo.Exists == false) {
                        // A new directory is created with the rule already in place; an existing
                        // one gets the rule applied through SetAccessControl.
                        directoryInfo.Create(directorySecurity);
			        }
                    else
			        {
			            directoryInfo.SetAccessControl(directorySecurity);		
			        }
                }
                catch (Exception exception)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.NOT_ENOUGH_SPACE_TO_DOWNLOAD));
                    Logger.DefaultInstance.TryLog(this, exception);
                    // A failure to prepare the directory is reported with its own error code and
                    // skips the copy step.
                    m_pushAppInstance.ShowErrorReminderDialog((int)UpdateManager.Errors.PushErrors.PushErrorUnableCreDownDir);
                    status = false;
                }
                if (status == true)
                {
                    try
                    {
                        foreach (var file in o.Update.Files)
                        {
                            // The target path is a plain concatenation, so LocalDirectory has to
                            // end with a path separator for the file to land inside that
                            // directory.
                            m_pushAppInstance.CopyFromNetwork(file.Location, o.Update.LocalDirectory + file.FileName);
                        }
                        // Set only after the loop finishes, so one failing copy makes the whole
                        // method return false even if earlier files were copied.
                        filesCopied = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.UNABLE_TO_DOWNLOAD_APP));
                        Logger.DefaultInstance.TryLog(this, ex);
                        m_pushAppInstance.ShowErrorReminderDialog((int)UpdateManager.Errors.PushErrors.PushDownloadErr);
                        filesCopied = false;
                    }

                }
            }
            return filesCopied;
        }

		/// <summary>
		/// Takes the proxy settings from the push application and stores them in
		/// CommunicationProvider, where GetBITSJob later reads them. Returns false only for a mode
		/// none of the cases handle, which makes Process skip the pass.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool SetupProxy()
        {
            bool status = false;
            ProxyInfo proxy;
            ProxyMode proxyMode;
            m_pushAppInstance.GetProxySettings(out proxy, out proxyMode);
            switch (proxyMode)
            {
                case ProxyMode.NONE:
                    CommunicationProvider.ProxyMode = ProxyMode.NONE;
                    status = true;
                        break;
                case ProxyMode.SYSTEMPROXY:
                    CommunicationProvider.ProxyMode = ProxyMode.SYSTEMPROXY;
                    CommunicationProvider.Proxy = proxy;
                    status = true;
                    break;
                case ProxyMode.CUSTOMPROXY:
                    // A custom proxy with an address is stored as SYSTEMPROXY with that proxy, so
                    // GetBITSJob treats it like an explicit override; without an address no proxy
                    // is used. The stored mode is never CUSTOMPROXY here.
                    if (!string.IsNullOrEmpty(proxy.Address))
                    {
                        CommunicationProvider.ProxyMode = ProxyMode.SYSTEMPROXY;
                        CommunicationProvider.Proxy = proxy;
                    }
                    else
                    {
                        CommunicationProvider.ProxyMode = ProxyMode.NONE;
                    }
                    status = true;
                    break;
                default:
                    status = false;
                    break;
            }
            return status;
        }

		/// <summary>
		/// Fetches the update list, runs it through prerequisite processing, OS filtering and
		/// prerequisite expansion, then merges the result into the job cache. Returns true only
		/// when the whole chain succeeded; on false the cache is left as it was.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool CheckForUpdates()
        {
            bool status = false;
            List<PushUpdateJob> updatesToProcess = new List<PushUpdateJob>();
            List<Update> result = null, unprocessed = null, prerequisitesProcessed =null, osCompatible =null;

            try
            {
                // When the push application cannot check now, a delay of PushSchedulerDelayTime
                // minutes is requested from the subscribers and the pass goes on with no new
                // updates.
                bool canCheckForUpdates = m_pushAppInstance.CanCheckForUpdates();
                if (canCheckForUpdates)
                {
                    //Get and Merge the Updates
                    unprocessed = m_pushAppInstance.GetAvailablePushUpdates(out m_pushFrequency);

                    // Processing of Prerequisites
                    prerequisitesProcessed = UpdateProvider.ProcessPrerequisiteUpdates(unprocessed);

                    //Filter OS compatible updates
                    osCompatible = UpdateProvider.collectOSCompatibleUpdates(prerequisitesProcessed);
                 
                    //ADD the prerequisites to the list && GENERATE ID's from here.
                    result = UpdateProvider.AddPrerequisites(osCompatible); 
                    
                    status = true;
                }
                else
                {
                    //Sleep for [..] minutes or until app instance is available again 
                    RaisePushDelayRequested(TimeSpan.FromMinutes(PushSchedulerDelayTime));
                    status = false;
                }
            }
            catch (ErrorException xce)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.ERROR_GETTING_PUSH_UPDATE));
                Logger.DefaultInstance.TryLog(this, xce);
                // These three error numbers are shown to the user as error reminders; any other
                // ErrorException is only logged. Either way the method returns false.
                if (xce.ErrorNumber == (int)UpdateManager.Errors.PushErrors.PushPrereqException || xce.ErrorNumber == (int)UpdateManager.Errors.PushErrors.PushErrorInRecursiveSearch || xce.ErrorNumber == (int)UpdateManager.Errors.PushErrors.PushClash)
                {
                    m_pushAppInstance.ShowErrorReminderDialog(xce.ErrorNumber); //Display an error that will propmt the program to send incident report
                    status = false;
                }
                else
                {
                    status = false;
                }
            }
            catch (Exception xce)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.EXCEPTION_GETTING_PUSH_UPDATE));
                Logger.DefaultInstance.TryLog(this, xce);
                // Failures that are not ErrorException get a generic check-updates reminder.
                m_pushAppInstance.ShowErrorReminderDialog((int)UpdateManager.Errors.PushErrors.PushCheckUpdatesErr);
                status = false;
            }
            if (status)
            {
                PushUpdateJob job;
                //Create jobs for the update collection
                foreach (Update update in result)
                {
                    job = new PushUpdateJob(update);
                    updatesToProcess.Add(job);
                }
                //Add new jobs to push collection
                foreach (PushUpdateJob newJob in updatesToProcess)
                {
                    m_pushCollection.Add(newJob);
                }
                //Remove nonexistant updates (or those no longer processible) from push collection
                foreach (PushUpdateJob oldJob in m_pushCollection.Subtract(updatesToProcess))
                {
                    m_pushCollection.Remove(oldJob);
                    oldJob.Delete(); //Remove temp files if they exist (and cancel BITS job)
                    oldJob.Dispose();
                }
            }
            return status;
        }

		/// <summary>
		/// Deletes the job's files and BITS work, removes it from the cache and disposes it, in
		/// that order; the job must not be used after this call.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void DeleteAndRemoveJob(PushUpdateJob job)
        {
            job.Delete();
            m_pushCollection.Remove(job);
            job.Dispose();
        }

		/// <summary>
		/// Releases what this instance owns when it is disposed; each field is nulled after release
		/// so a second call does nothing.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void Cleanup()
        {
            //Release resources held by the service and remove from the remoting service
            if (m_pushCollection != null)
            {
                m_pushCollection.Dispose();
                m_pushCollection = null;
            }
            if (m_bitsManager != null)
            {
                m_bitsManager.Dispose();
				m_bitsManager = null;
			}
            if (m_pushAppInstance != null)
            {
                m_pushAppInstance.ExitPushUI();
                m_pushAppInstance = null;
            }
        }

        /// <summary>
        /// True for the duration of InstallPushUpdate, reset in its finally block; LockUpdates
        /// refuses to lock while it is set.
        /// </summary>
        public bool PushInstalling
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                bool returnValue = false;
                lock (m_processLock)
                {
                    returnValue = m_pushInstalling;
                }
                return returnValue;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private set
            {
                lock (m_processLock)
                {
                    m_pushInstalling = value;
                }
            }
        }

        /// <summary>
        /// Cancels the download that is currently running
        /// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void StopPushDownload()
        {
            if (IsDownloading)
            {
                ShouldCancelDwnLoading = true;
                // Wakes the polling loop at once instead of waiting out its 60-second timeout.
                m_downloadEvent.Set();
                m_workerComplete.WaitOne();
                // Reset after the worker is done so the next download starts its waits from an
                // unsignalled event.
                m_downloadEvent.Reset();
            }
        }

        /// <summary>
        /// Returns false and changes nothing while an install is running; otherwise marks updates
        /// stopped, which ProcessUpdateList honours at its next check. A running download is not
        /// cancelled; StopPushDownload does that.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool LockUpdates()
        {
            if (PushInstalling)
            {
                return false;
            }
            IsStopped = true;
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void UnlockUpdates()
        {
            IsStopped = false;
        }

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override object InitializeLifetimeService()
        {
            // Returning null gives the remoting object an unlimited lease.
            return null; // owner decides lifetime
        }

        #endregion

        #region Private Items

        /// <summary>
        /// True from the start of a BITS download until the polling loop ends it; StopPushDownload
        /// acts only while it is set.
        /// </summary>
        private bool IsDownloading
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                bool result = false;
                lock (m_processLock)
                {
                    result = m_isDownloading;
                }
                return result;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                lock (m_processLock)
                {
                    m_isDownloading = value;
                }
            }
        }

        /// <summary>
        /// The BITS job currently being polled; it is read and written under m_processLock and set
        /// to null whenever a download finishes, fails or is cancelled.
        /// </summary>
        private BitsJob CurrentBitsJob
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                BitsJob bitsJob;
                lock (m_processLock)
                {
                    bitsJob = m_currentBitsJob;
                }
                return bitsJob;
            }
		    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                lock (m_processLock)
                {
                    m_currentBitsJob = value;
                }
            }
        }

        /// <summary>
        /// Set by StopPushDownload and read by the polling loop after each wait; the loop clears it
        /// again when it cancels the job.
        /// </summary>
        private bool ShouldCancelDwnLoading
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                bool result = false;
                lock (m_processLock)
                {
                    result = m_shouldCancelDwnLoading;
                }
                return result;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                lock (m_processLock)
                {
                    m_shouldCancelDwnLoading = value;
                }
            }
        }

		/// <summary>
		/// Makes sure every file of a server update is present and verified locally, downloading
		/// missing or damaged ones through BITS. Returns true when verification passes; throws
		/// ErrorException when there is not enough space or the BITS job is already in error.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool CheckUpdatesFromTheFileSystemCheckSum(PushUpdateJob job)
        {
            bool status = false;
            // fileList starts as every expected file and shrinks to those that still need
            // downloading; originalFiles is a separate copy so entries can be removed from
            // fileList while looping.
            List<FileInformation> fileList = new List<FileInformation>(job.Update.Files);
            List<FileInformation> originalFiles = new List<FileInformation>(fileList);
            foreach (FileInformation fileInfo in originalFiles)
            {
                if (File.Exists(job.Update.LocalDirectory + fileInfo.FileName))
                {
                    var file = new FileInfo(job.Update.LocalDirectory + fileInfo.FileName);
                    // A local file with the right size is accepted if its MD5, SHA-1 or SHA-2
                    // hash, tried in that order, equals the expected value; files with a wrong
                    // size or no matching hash stay in fileList.
                    if (file.Length == fileInfo.Size)
                    {
                        if (MD5Generator.DefaultInstance.GenerateMD5Hash(file.FullName) == fileInfo.MD5Hash)
                        {
                            fileList.Remove(fileInfo);
                        }
                        else
                        {
                            if (SHA1Generator.DefaultInstance.GenerateSHA1Hash(file.FullName) == fileInfo.SHA1Hash)
                            {
                                fileList.Remove(fileInfo);
                            }
                            else
                            {
                                if (SHA2Generator.DefaultInstance.GenerateSHA2Hash(file.FullName) == fileInfo.SHA2Hash)
                                {
                                    fileList.Remove(fileInfo);
                                }
                                else
                                {
                                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.FILE_DESTROYED) + fileInfo.FileName);
                                }
                            }
                        }
                    }
                    else
                    {
                        Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.FOUND_CORRUPTED_SYSTEME_FILE) + fileInfo.FileName);
                    }
                }
            }
    
            // At this point, download missing items and verify items that were downloaded
            if (fileList.Count == 0)
            {
				job.DownloadResult = DownloadResult.DownloadComplete;
                status = true;
            }
            else
            {
                string path = UpdateManagerConstants.DownloadDirectory;
                var downloadDrive = new DriveInfo(path);
                // Unlike the network-drive path, lack of space throws, so the exception ends the
                // whole pass in Process instead of just this job.
                if (downloadDrive.AvailableFreeSpace < job.Update.Size)
                {
                    status = false;
                    job.DownloadResult = DownloadResult.NoSpaceAvailableForDownload;
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.NO_SPACE_AVAILABLE_DOWNLOAD) + job.Update.Name);
                    throw new ErrorException((int)UpdateManager.Errors.DownloadErrors.DownloadErrorNotEnoughSpace);
                }

                // 	Create local directory under Programdata folder and give read rights to all users
                var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                var account = sid.Translate(typeof(NTAccount)) as NTAccount;
                string everyone = account.Value;
                var directorySecurity = new DirectorySecurity();
                // The local folder here grants the world group only read and execute rights.
                directorySecurity.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.ReadAndExecute,
                    AccessControlType.Allow));

                var directoryInfo = new DirectoryInfo(job.Update.LocalDirectory);
			    if (directoryInfo.Exists == false) {
                    directoryInfo.Create(directorySecurity);
			    }
                else
			    {
			        directoryInfo.SetAccessControl(directorySecurity);		
			    }

                //	Download remaining files
                BitsJob bitsJob = GetBITSJob(job, fileList);

                // A job already in the error state cancels the install of this update by throwing
                // out to Process.
                if (JobState.Error == bitsJob.State)
                {
                    // Cleanup the job and remove it. Nothing to install...no need to retry!
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.BITS_ERROR_WITH_APP_DOWNLOAD) + job.Update.Name + LogMessages.GetLogMessage(LogMessages.BITS_ERROR_WITH_APP_CONSEQUENCE));
                    status = false;
                    throw new ErrorException((int)UpdateManager.Errors.DownloadErrors.DownloadEnvironmentError); //Stop installation process since could not verify updates
                }
                else
                {
                    // Start the download of the update
                    m_workerComplete.Reset();
                    IsDownloading = true;
                    ShouldCancelDwnLoading = false;
                    CurrentBitsJob = bitsJob;
                    CurrentBitsJob.Resume(); //Start the job
                    // The BITS job id is stored on the cached job, which the cache saves at the
                    // end of the pass.
                    job.BitsJobId = CurrentBitsJob.JobId;

                    bool loopedOnObject = false;
                    bool updateDestroyed = false;
                    int errorCount = 0;
                    while (!(loopedOnObject))
                    {
                        m_downloadEvent.Reset();
                        // Waits up to 60 seconds; the BITS transfer and error callbacks or
                        // StopPushDownload can end the wait early, after which the state is polled
                        // either way.
                        m_downloadEvent.WaitOne(60000, false);

                        // Check if we got a request to cancel the currently running job
                        if (ShouldCancelDwnLoading)
                        {
                            // Cancel current job
                            CurrentBitsJob.Cancel();
                            CurrentBitsJob.Dispose();
                            CurrentBitsJob = null;

                            // Stop the current operation
                            loopedOnObject = true;
                            status = false;
                            ShouldCancelDwnLoading = false;
                            IsDownloading = false;
                        }
                        else
                        {
                            // Check status of job
                            loopedOnObject = CheckBITSJobStatus(job, out updateDestroyed, out status);

                            // Do not allow a recurring error to be downloaded more than 3 times,
                            // so that a nonstop error will not happen.
                            if (updateDestroyed)
                            {
                                // errorCount counts consecutive polls that reported a transfer
                                // error; any other state resets it. Three error polls in a row,
                                // about three minutes without callbacks, cancel the download.
                                errorCount++;
                            }
                            else
                            {
                                errorCount = 0;
                            }

                            if (errorCount >= 3)
                            {
                                m_pushAppInstance.ShowErrorReminderDialog((int)UpdateManager.Errors.DownloadErrors.DownloadEnvironmentError);
                                CurrentBitsJob.Cancel();
                                CurrentBitsJob.Dispose();
                                job.BitsJob = null;
                                job.BitsJobId = Guid.Empty;
                                status = false;
                                loopedOnObject = true;
                                IsDownloading = false;
                                CurrentBitsJob = null;
                                // The job keeps its place in the cache; the caller sees false and
                                // rotates it to the back.
                                RaisePushAttemptFailed();
                            }
                        }
                    }
                    // Releases a caller blocked in StopPushDownload once the loop is finished.
                    m_workerComplete.Set();
                }
            }

            // Runs the size and hash checks over all files of the update, including the ones
            // accepted before the download; a mismatching file is deleted by the check so the next
            // pass downloads it again.
            int[] returnValue = VerifyAllUpdates(job.Update);
            foreach (int result in returnValue)
            {
                // The first nonzero code fails the update and writes a failure entry to the server
                // installation log; the remaining codes are not inspected.
                if (result != 0)
                {
                    status = false;
                    m_installationLogs = new UpdateManagerInstallationLogs();
                    if ((m_installationLogs != null) && (m_pushAppInstance != null))
                    {
                        string productName = m_pushAppInstance.GetProductName(job.Update.ProductId);
                        m_installationLogs.WriteInstallationLogsOnServer(job.Update, productName, false, true, true);
                    }
                    break;
                }
            }
            return status;
        }

		/// <summary>
		/// Reads the current BITS job state once and returns true when polling should stop.
		/// fileTransferError reports a transient error, and bitsJobFinishedBeforeTimeout reports
		/// that the transfer finished successfully.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool CheckBITSJobStatus(PushUpdateJob job, out bool fileTransferError, out bool bitsJobFinishedBeforeTimeout)
        {
            bool checkComplete = false;
            fileTransferError = false;
			JobState jobState = CurrentBitsJob.State;
			// A transferred job is finished with Complete so BITS hands over the downloaded files;
			// an acknowledged job was already completed, so only disposal is needed. The BITS
			// references on the cached job are cleared so a later pass starts a new job.
			if ((jobState == JobState.Transferred) || (jobState == JobState.Acknowledged))
			{
				Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.BITS_FINISHED_WITH_JOB));
				job.BitsJob = null;
				job.BitsJobId = Guid.Empty;
				job.DownloadResult = DownloadResult.DownloadComplete;
			    bitsJobFinishedBeforeTimeout = true;
                if (jobState != JobState.Acknowledged)
                {
					CurrentBitsJob.Complete();
				}
				CurrentBitsJob.Dispose();
				checkComplete = true;
				IsDownloading = false;
				CurrentBitsJob = null;
			}
            else if (jobState == JobState.Transferring || jobState == JobState.Connecting || jobState == JobState.Queued)
            {
                checkComplete = false;
				bitsJobFinishedBeforeTimeout = false;
			}
            else if (jobState == JobState.TransientError)
            {
                //This will typically occur in the case that that there is no connection
                //5xx HTTP errors should go to error state as per standard
                fileTransferError = true;
                checkComplete = false;
				bitsJobFinishedBeforeTimeout = false;
			}
			else if (jobState == JobState.Suspended)
			{
				// A suspended job is resumed and polling continues.
				CurrentBitsJob.Resume();
				checkComplete = false;
				bitsJobFinishedBeforeTimeout = false;
			}
            else
            {
                // Any remaining state ends the download: the update is recorded as
                // download-destroyed when BITS reports an error, which later blocks updates that
                // need it as a prerequisite, then the job is cancelled and disposed and an error
                // reminder is shown.
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.BITS_ENTERED_STATE) + jobState);
                BitsError error = CurrentBitsJob.Error;
                if (error != null)
                {
                    InsertIntoDownloadDestroyedUpdatesList(job.Update);
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.UPDATE_DESTROYED) + job.Update.Name);
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.ERROR_NO) + error.ErrorCode.ToString(CultureInfo.InvariantCulture));
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.ERROR_DESC) + error.Description);
                }
                else
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.NO_ERROR_RECORDED_CANCEL_DOWNLOAD));
                }

                //Not standard, sig indication that site is down, push Incident Report
				m_pushAppInstance.ShowErrorReminderDialog((int)UpdateManager.Errors.DownloadErrors.DownloadEnvironmentError);
                CurrentBitsJob.Cancel();
                CurrentBitsJob.Dispose();
                job.BitsJob = null;
                job.BitsJobId = Guid.Empty;
                bitsJobFinishedBeforeTimeout = false;
                checkComplete = true;
                IsDownloading = false;
                CurrentBitsJob = null;
			}
            return checkComplete;
        }

		/// <summary>
		/// Checks every file of the update against its expected size and one hash, preferring MD5,
		/// then SHA-1, then SHA-2. Returns a single zero when all files pass; otherwise returns one
		/// code per file, zero for files that passed. Example with three files where only the
		/// second fails: the result is {0, code, 0}.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int[] VerifyAllUpdates(Update update)
        {
            if (update == null)
            {
				throw new ArgumentNullException("update");
			}
			Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.VERIFY_UPDATE) + update.Name);
			int[] values = new int[update.Files.Count];
            bool noErrors = true;
            for (int i = 0; i < update.Files.Count; i++)
            {
                // verify with MD5 if available; else SHA1; else SHA2
                if (update.Files[i].MD5Hash != null)
                {
					values[i] = VerifyFile(Path.Combine(update.LocalDirectory, update.Files[i].FileName), update.Files[i].Size, update.Files[i].MD5Hash);
                }
                else if (update.Files[i].SHA1Hash != null)
                {
					values[i] = VerifyFileSHA1(Path.Combine(update.LocalDirectory, update.Files[i].FileName), update.Files[i].Size, update.Files[i].SHA1Hash);
                }
                else if (update.Files[i].SHA2Hash != null)
                {
					values[i] = VerifyFileSHA2(Path.Combine(update.LocalDirectory, update.Files[i].FileName), update.Files[i].Size, update.Files[i].SHA2Hash);
                }
                // A file with none of the three hashes keeps its default zero and counts as
                // passed.
                if (values[i] != 0)
                {
                    noErrors = false;
                }
            }
            if (noErrors)
            {
                int[] returnArray = new int[1];
                returnArray[0] = 0;
                return returnArray;
            }
            return values;
        }

		/// <summary>
		/// Returns zero when the file exists with the expected size and MD5 hash; otherwise returns
		/// a download error code. A file with a wrong size or hash is deleted before returning,
		/// while a missing file only returns its code. Null arguments or a size of zero or less
		/// throw.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int VerifyFile(string filePath, long expSize, string expectedMd5)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException("filePath");
            }
            if (expectedMd5 == null)
            {
                throw new ArgumentNullException("expectedMd5");
            }
            if (expSize <= 0)
            {
                throw new ArgumentOutOfRangeException("expSize", LogMessages.GetLogMessage(LogMessages.PROD_NOT_DOWNLOAD));
            }
            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.VERIFY_INTEGRITY) + filePath);
            if (!File.Exists(filePath))
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.FILE_NOT_FOUND_AFTER_DOWNLOAD) + filePath);
                return (int)UpdateManager.Errors.DownloadErrors.DownloadErrFileDoesNotExist;
            }

            //Check file size first, this is an economical check, then check the MD5 hash
            var file = new FileInfo(filePath);
            
            // The size comparison comes first because it is cheaper than hashing the whole file.
            if (file.Length != expSize)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.FOUND_CORRUPTED_SYSTEME_FILE) + filePath);
                File.Delete(filePath);
                return (int)UpdateManager.Errors.DownloadErrors.DownloadErrHashMissmatch;
            }
            if (MD5Generator.DefaultInstance.GenerateMD5Hash(filePath) != expectedMd5)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.FILE_DESTROYED) + filePath);
                File.Delete(filePath);
                return (int)UpdateManager.Errors.DownloadErrors.DownloadErrAssociatedFile;
            }

            return 0;
        }

		/// <summary>
		/// Same checks and return codes as VerifyFile, using the SHA-1 hash.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int VerifyFileSHA1(string filePath, long expSize, string expectedSHA1)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException("filePath");
            }
            if (expectedSHA1 == null)
            {
                throw new ArgumentNullException("expectedSHA1");
            }
            if (expSize <= 0)
            {
                throw new ArgumentOutOfRangeException(LogMessages.GetLogMessage(LogMessages.PROD_NOT_DOWNLOAD));
            }
            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.VERIFY_INTEGRITY) + filePath);
            if (!File.Exists(filePath))
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.FILE_NOT_FOUND_AFTER_DOWNLOAD) + filePath);
                return (int)UpdateManager.Errors.DownloadErrors.DownloadErrFileDoesNotExist;
            }

            //Check file size first, this is an economical check, then check the SHA1 hash
            var file = new FileInfo(filePath);

            if (file.Length != expSize)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.FOUND_CORRUPTED_SYSTEME_FILE) + filePath);
                File.Delete(filePath);
                return (int)UpdateManager.Errors.DownloadErrors.DownloadErrHashMissmatch;
            }
            if (SHA1Generator.DefaultInstance.GenerateSHA1Hash(filePath) != expectedSHA1)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.FILE_DESTROYED) + filePath);
                File.Delete(filePath);
                return (int)UpdateManager.Errors.DownloadErrors.DownloadErrAssociatedFile;
            }

            return 0;
        }

        /// <summary>
        /// Same checks and return codes as VerifyFile, using the SHA-2 hash.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int VerifyFileSHA2(string filePath, long expSize, string expectedSHA2)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException("filePath");
            }
            if (expectedSHA2 == null)
            {
                throw new ArgumentNullException("expectedSHA2");
            }
            if (expSize <= 0)
            {
                throw new ArgumentOutOfRangeException(LogMessages.GetLogMessage(LogMessages.PROD_NOT_DOWNLOAD));
            }
            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.VERIFY_INTEGRITY) + filePath);
            if (!File.Exists(filePath))
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.FILE_NOT_FOUND_AFTER_DOWNLOAD) + filePath);
                return (int)UpdateManager.Errors.DownloadErrors.DownloadErrFileDoesNotExist;
            }

            //Check file size first, this is an economical check, then check the SHA2 hash
            var file = new FileInfo(filePath);

            if (file.Length != expSize)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.FOUND_CORRUPTED_SYSTEME_FILE) + filePath);
                File.Delete(filePath);
                return (int)UpdateManager.Errors.DownloadErrors.DownloadErrHashMissmatch;
            }
            if (SHA2Generator.DefaultInstance.GenerateSHA2Hash(filePath) != expectedSHA2)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.VERIFY_FILE_MD5) + filePath);
                File.Delete(filePath);
                return (int)UpdateManager.Errors.DownloadErrors.DownloadErrAssociatedFile;
            }

            return 0;
        }

		/// <summary>
		/// Returns the BITS job for this download: the one already stored on the cached job when
		/// present, or a new download job holding the given files with the proxy mode from
		/// CommunicationProvider. Transfer and error handlers are attached to the returned job in
		/// both cases.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private BitsJob GetBITSJob(PushUpdateJob job, List<FileInformation> fileList)
        {
            string bitsJobName = job.Update.Name; //Cannot be more than 255 characters!
            // Example: a 300-character update name is cut to its first 255 characters.
            if (bitsJobName.Length > 255)
            {
                bitsJobName = bitsJobName.Remove(255); //Trim any excess characters, no need to throw an exception
            }

            BitsJob newJob = null;
            if (job.BitsJob != null)
            {
                newJob = job.BitsJob;
            }
            else
            {
                // The new job is stored on the cached job right away, so a later pass resumes it
                // instead of creating another.
                newJob = m_bitsManager.CreateJob(bitsJobName, JobType.Download);
                job.BitsJob = newJob;
                foreach (FileInformation file in fileList)
                {
                    // Each file goes from its server location to LocalDirectory plus its file
                    // name.
                    newJob.AddFile(file.Location, job.Update.LocalDirectory + file.FileName);
                }
                newJob.Priority = JobPriority.Normal;
                // Only transfer and error notifications are requested; those are the two callbacks
                // that wake the polling loop.
                newJob.NotificationFlags = NotificationFlags.JobTransferred | NotificationFlags.JobErrorOccured;

                ProxyInfo proxyInfo = CommunicationProvider.Proxy;
                ProxyMode proxyMode = CommunicationProvider.ProxyMode;
                switch (proxyMode)
                {
                    case ProxyMode.NONE:
                        newJob.ProxySettings.ProxyUsage = ProxyUsage.NoProxy;
                        break;
                    case ProxyMode.SYSTEMPROXY:
                        // The stored proxy address overrides the system setting, and basic proxy
                        // credentials are attached; the password is passed through Cryption.Crypt
                        // before use.
                        newJob.ProxySettings.ProxyUsage = ProxyUsage.Override;
                        newJob.ProxySettings.ProxyList = proxyInfo.Address;
                        newJob.ProxySettings.Update();
                        var bitsCredentials = new BitsCredentials();
                        bitsCredentials.UserName = proxyInfo.Username;
                        bitsCredentials.Password = Cryption.Crypt(proxyInfo.Password, 15);
                        bitsCredentials.AuthenticationTarget = AuthenticationTarget.Proxy;
                        bitsCredentials.AuthenticationScheme = AuthenticationScheme.Basic;
                        newJob.AddCredentials(bitsCredentials);
                        break;
                    case ProxyMode.CUSTOMPROXY:
                        // Because SetupProxy stores only NONE or SYSTEMPROXY, this branch is not
                        // reached through it.
                        newJob.ProxySettings.ProxyUsage = ProxyUsage.AutoDetect;
                        break;
                    default:
                        newJob.ProxySettings.ProxyUsage = ProxyUsage.NoProxy;
                        break;
                }
            }
            newJob.OnJobTransferred += OnJobTransferred;
            newJob.OnJobError += OnJobError;
            return newJob;
        }

		/// <summary>
		/// Only wakes the polling loop; the loop itself reads the job state and decides what to do.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnJobError(object sender, JobErrorNotificationEventArgs e)
        {
            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.JOB_ERROR_EVENT));
            m_downloadEvent.Set();
        }

		/// <summary>
		/// Same as OnJobError: signals the polling loop, which then finds the job transferred and
		/// completes it.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnJobTransferred(object sender, JobNotificationEventArgs e)
        {
            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.JOB_TRANSFERRED_EVENT));
            m_downloadEvent.Set();
        }

		/// <summary>
		/// Shows the pre-install notification that matches the update's postpone limit and force
		/// date, and returns true when the update should be installed now. A postponing answer
		/// increments PostponeCount; closing the form defers the install without counting. Any
		/// failure is rethrown as a pre-install callback ErrorException.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool UserNotification(PushUpdateJob job)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job");
            }
            bool result = true;
            try
            {
                PushInformation pushInformation = job.Update.PushInformation;
				// No postponement allowed: only OK installs; any other answer defers to a later
				// pass.
				if (PushInformation.NoPostponeAllowed == pushInformation.PostponeLimit)
				{
					//Cannot Postpone!
					DialogResult dialogResult = m_pushAppInstance.ShowNotificationDialog(PushNotificationFormType.NotificationNoPostPoneAllowedType, job.Update, job.PostponeCount);
					if (DialogResult.OK != dialogResult)
					{
                        result = false; //PostPone For Another Time
                    }
                    else
                    {
						result = true;
					}
                }
                else if ((PushInformation.UnlimitedPostponement == pushInformation.PostponeLimit) && (PushInformation.UnlimitedForceAfterDate == pushInformation.ForceAfterDate))
                {
					//Can Postpone
                    DialogResult dialogResult = m_pushAppInstance.ShowNotificationDialog(PushNotificationFormType.NotificationCanPostponeType, job.Update, job.PostponeCount);
					if (DialogResult.Yes == dialogResult)
                    {
						//Program should attempt installing updates
						result = true;
                    }
					else if (DialogResult.No == dialogResult)
					{
						//Can try this update again in the future, try next update
						job.PostponeCount++; //Increment the postponement count
						result = false; //Postpone for another time
					}
					else
					{
						//Form was brought down (via Alt+F4 or X) but the user did not decide to either Install or Postpone.
						//Default behavior should resume the check after some time has passed
                        result = false;
                    }
                }
                else if ((pushInformation.PostponeLimit != PushInformation.UnlimitedPostponement) && (job.PostponeCount >= pushInformation.PostponeLimit))
                {
                    //Cannot postpone any longer!
                    DialogResult dialogResult = m_pushAppInstance.ShowNotificationDialog(PushNotificationFormType.NotificationPostPoneLimitReachedType, job.Update, job.PostponeCount);
                    if (DialogResult.OK == dialogResult)
					{
						//Program should attempt installing updates
						result = true;
                    }
                    else //Form was brought down (via Alt+F4 or X) but the user did not decide to either Install or Snooze, this is not standard!
                    {
                        result = false;
                    }
                }
                else if ((pushInformation.ForceAfterDate != PushInformation.UnlimitedForceAfterDate) && (DateTime.Now > pushInformation.ForceAfterDate))
                {
                    //Force date has been reached
                    DialogResult dialogResult = m_pushAppInstance.ShowNotificationDialog(PushNotificationFormType.NotificationForceDateReachedType, job.Update, job.PostponeCount);
                    if (DialogResult.OK == dialogResult)
                    {
                        //Program should attempt installing updates
                        result = true;
                    }
                    else //Form was brought down (via Alt+F4 or X) but the user did not decide to either Install or Snooze, this is not standard!
                    {
                        result = false;
                    }
                }
                else
                {
                    DialogResult dialogResult;
                    // Remaining cases pick the form by which limit is open: unlimited postponement
                    // with a future force date, a limit with no force date, or both set with
                    // neither reached yet.
                    if (PushInformation.UnlimitedPostponement == pushInformation.PostponeLimit)
                    {
                        dialogResult = m_pushAppInstance.ShowNotificationDialog(PushNotificationFormType.NotificationNoDatePostPoneLimitType, job.Update, job.PostponeCount);
                    }
                    else if (PushInformation.UnlimitedForceAfterDate == pushInformation.ForceAfterDate)
                    {
                        dialogResult = m_pushAppInstance.ShowNotificationDialog(PushNotificationFormType.NotificationNoForceAfterDateSetType, job.Update, job.PostponeCount);
                    }
                    else
                    {
                        dialogResult = m_pushAppInstance.ShowNotificationDialog(PushNotificationFormType.NotificationNormalType, job.Update, job.PostponeCount);
                    }
                    if (DialogResult.Yes == dialogResult)
                    {
                        result = true;
                    }
                    else if (DialogResult.No == dialogResult)
                    {
                        job.PostponeCount++; //Increment the postponement count
                        result = false;
                    }
                    else //Form was brought down (via Alt+F4 or X) but the user did not decide to either Install or Snooze, this is not standard!
                    {
                        result = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.EXCEPTION_NOTIFY_USER));
                Logger.DefaultInstance.TryLog(this, ex);
                result = false;
                // result is not returned on this path; the ErrorException leaves through
                // ProcessUpdateList to Process.
                throw new ErrorException((int)UpdateManager.Errors.PushErrors.PushCallbackPreInstallErr);
            }
            return result;
        }

		/// <summary>
		/// Installs one downloaded job and returns whether ProcessUpdateList should go on with the
		/// next job: false after a self-update or when a running product blocked the install.
		/// PushInstalling is held for the whole call so LockUpdates cannot stop it midway.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool InstallPushUpdate(PushUpdateJob job)
        {
            PushInstalling = true;
			bool returnValue=true;
            bool needToProcessAllPushUpdates = true;
            try
            {
                // With notification on, the install dialog opens before installing and the push
                // application is told which update starts.
                if (job.Update.PushInformation.NotifyUser)
                {
                    m_pushAppInstance.ShowInstallDialog();
                    m_pushAppInstance.OnUpdateInstalling(job.Update);
                }

                if (ProductTypes.SelfUpdate != job.Update.Product) 
                {
                    // For applications, a running product can stop the install; self-updates skip
                    // that check.
                    DecidePushUpdateActions(job, ref returnValue, ref needToProcessAllPushUpdates);
				}

				if (returnValue)
				{
					// Attempts are counted before the install runs; ShouldNotifyUser uses this
					// count to start reporting silent failures from the third attempt on.
					job.InstallAttempts++;	// Increment install attempts count for the update 

					switch (job.Update.Product)
                    {
                        case ProductTypes.SelfUpdate:
                            InstallUpdateManager(job);
                            needToProcessAllPushUpdates = false;
							break;
						default:
							InstallApplications(job);
							needToProcessAllPushUpdates = true;
							break;
					}
				}
				return needToProcessAllPushUpdates;
            }
			finally
			{
				PushInstalling = false;
			}

		}

		/// <summary>
		/// Starts the self-update through the installer; on success writes the local installation
		/// history and the server log under the update manager title. On failure an error dialog or
		/// reminder is shown, subject to ShouldNotifyUser. The job stays in the cache either way,
		/// and ProcessUpdateList returns after this call.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void InstallUpdateManager(PushUpdateJob job)
        {
            bool updateStarted = m_updateInstaller.StartSelfUpdate(job.Update, -1);
            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.SELF_UPDATE_FINISHED_ATTEMPT));
            if (updateStarted)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.UM_BEING_UPDATED));
                if (ProductTypes.SelfUpdate == job.Update.Product)
                {
                    var writer = new CsvWriter();
                    writer.WriteInstallationHistory(job.Update, UpdateManagerConstants.TorlalorUpdateManagerTitle, false, true);
                    var logs = new UpdateManagerInstallationLogs();
                    logs.WriteInstallationLogsOnServer(job.Update, UpdateManagerConstants.TorlalorUpdateManagerTitle, false, true, false);
                }
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.WRITTEN_INSTALLATION_HISTORY));
            }
            else
            {
                if (ShouldNotifyUser(job, false))
                {
                    if (job.Update.PushInformation.NotifyUser)
                    {
                        Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.LOGGED_UPDATE_ERROR));
                        m_pushAppInstance.ShowErrorDialog((int)UpdateManager.Errors.PushErrors.PushErrorSelfUpdateFailed);
                    }
                    else
                    {
                        Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.LOGGED_UPDATE_ERROR_REMINDER));
                        m_pushAppInstance.ShowErrorReminderDialog((int)UpdateManager.Errors.PushErrors.PushErrorSelfUpdateFailed);
                    }
                }
            }
        }

		/// <summary>
		/// Installs an application update unless one of its prerequisites is recorded as failed,
		/// writes history and server logs, unlocks the product, and then either removes the job or
		/// records it as failed. Install errors are passed to HandlePushError, which marks the job
		/// Failed or rotates it.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void InstallApplications(PushUpdateJob job)
		{
			bool installationSucceed = true;
            try
            {
				m_foundLockedProduct = false;
				if (job.Update != null)
				{
					// Any prerequisite id found in the download-destroyed list or in the
					// failed-install list blocks this update; the scan stops at the first match.
					foreach (string prerequisiteId in job.Update.PrerequisitesId)
					{
                        if (prerequisiteId != null)
                        {
                            if (downloadDestroyedUpdatesList != null && downloadDestroyedUpdatesList.Count > 0)
                            {
                                foreach (Update update in downloadDestroyedUpdatesList)
                                {
                                    if ((update != null) && (prerequisiteId == update.UpdateId))
                                    {
                                        Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage(LogMessages.IS_PRERQUISITE_UPDATE) + prerequisiteId);
                                        m_foundLockedProduct = true;
                                        break;
                                    }
                                }
                            }
                            if (m_foundLockedProduct)
                            {
                                break;
                            }
                            if (destroyedUpdatesList != null && destroyedUpdatesList.Count > 0)
                            {
                                foreach (Update update in destroyedUpdatesList)
                                {
                                    if ((update != null) && (prerequisiteId == update.UpdateId))
                                    {
                                        Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage(LogMessages.IS_DESTROYED_PREREQUISITE_UPDATE) + prerequisiteId);
                                        m_foundLockedProduct = true;
                                        break;
                                    }
                                }
                            }
                            if (m_foundLockedProduct)
                            {
                                break;
                            }
                        }
					}
				}
				if (!m_foundLockedProduct)
                {
					// Order matters: the product is locked and told it is installing before the
					// version is read and the installer runs, and the post-install callback runs
					// only after a successful install call.
					MarkPushUpdateInstalling(job);
                    job.Update.VersionToBeInstalled = GetProductVersion(job.Update);
                    StartPushUpdateInstallation(job);
					DoPostInstallActions(job);
					
					installationSucceed = true;
				}
                else
                {
					installationSucceed = false;
					// A blocked prerequisite is turned into a runtime-clash error so it goes
					// through the same HandlePushError path as install failures.
					throw new ErrorException((int)UpdateManager.Errors.PushErrors.PushErrorRuntimeClash); //Push application failed to install but will be retried again in the next push attempt
                }
            }
            catch (Exception ex)
            {
				HandlePushError(job, ex);
				// At this point, installation failed in some manner
				installationSucceed = false;
			}
			finally 
            {
                // Write installation results into the history and the server logs
                WriteInstallationHistory(job.Update, false, true);
                // History and server logs are written for every outcome, including blocked and
                // failed installs.
                WriteInstallationLogsOnServer(job.Update, false, true);

                // Make sure that resources are released in either failed or success case
                m_pushAppInstance.UnlockProduct(job.Update.ProductId);
            }

			if (installationSucceed)
			{
				// UpdateResult.Unknown is the only result treated as success here; any other value
				// is handled as a failed install.
				if (UpdateResult.Unknown == job.Update.UpdateResult)
				{
					installationSucceed = true;
				}
				else
				{
					if (ShouldNotifyUser(job, false))
					{
						// The result value -3 gets its own error dialog or reminder, depending on
						// NotifyUser.
						if ((int)job.Update.UpdateResult == -3)
						{
							if (job.Update.PushInformation.NotifyUser)
							{
								m_pushAppInstance.ShowErrorDialog(-3);
							}
							else
							{
								m_pushAppInstance.ShowErrorReminderDialog(-3);
							}
						}
						job.Failed = true;
					}
					else
					{
						// When the user is not to be told, the failed job is rotated to the back
						// instead of being marked Failed.
						NormalizeCollection(job);
					}
					installationSucceed = false;
				}
			}

			// The final dialogs use the corrected success value, so a failed result reaches
			// ShouldNotifyUser as a failure.
			if (ShouldNotifyUser(job, installationSucceed))
			{
                m_pushAppInstance.ShowInstallDialog();

                if (!m_foundLockedProduct)
                {
					m_pushAppInstance.OnUpdateInstalled(job.Update);

					m_pushAppInstance.OnAllUpdatesInstalled(!installationSucceed);
                }
                else
                {
					m_pushAppInstance.OnUpdateInstallationFailed(job.Update);
				}
            }
            //Normalize the collection after installation of an update
            if (installationSucceed)
            {
                DeleteAndRemoveJob(job);
            }
            else
            {
                // A failed update is added once to the static failed list, where nothing in this
                // class removes it, so updates listing it as a prerequisite stay blocked while the
                // process runs.
                if (!destroyedUpdatesList.Contains(job.Update))
                {
                    destroyedUpdatesList.Add(job.Update);
                }
            }
        }

        /// <summary>
        /// Writes the installation history of the update.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void WriteInstallationHistory(Update update, bool autoInstall, bool pushInstall)
        {
            if (null == update)
            {
                return;
            }
			if (m_pushAppInstance.IsShowHistoryEnabled(update.ProductId))
            {
				string productName = m_pushAppInstance.GetProductName(update.ProductId);
				var writer = new CsvWriter();
				writer.WriteInstallationHistory(update, productName, autoInstall, pushInstall);
			}
        }

        /// <summary>
        /// Writes the installation logs in a csv file on remote web server.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void WriteInstallationLogsOnServer(Update update, bool autoInstall, bool pushInstall)
        {
            m_installationLogs = new UpdateManagerInstallationLogs();
            if ((m_installationLogs != null) && (m_pushAppInstance != null))
            {
                string productName = m_pushAppInstance.GetProductName(update.ProductId);
                m_installationLogs.WriteInstallationLogsOnServer(update, productName, autoInstall, pushInstall, false);
            }
        }

        /// <summary>
        /// Gets Product Version
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string GetProductVersion(Update update)
        {
            if (update == null)
            {
                throw new ArgumentNullException("update");
            }

            string productVersion = UpdateManagerConstants.NoFileVersion;
            string fileFullPath = update.LocalDirectory + update.PrimaryFile.FileName;
            if (string.IsNullOrEmpty(fileFullPath))
            {
                return productVersion;
            }

            if ((update.Type == UpdateType.Content)
                || (update.Type == UpdateType.FirmwarePush)
                || (update.Type == UpdateType.FirmwarePull)
                || (update.Type == UpdateType.WorkflowsPush)
                || (update.Type == UpdateType.WorkflowsPull))
            {
                productVersion = UpdateManagerConstants.NAFileVersion;
            }
            else 
            {
                // A missing primary file makes GetVersionInfo throw; InstallApplications catches
                // that and handles it as a push error.
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(fileFullPath);

                if (info == null)
                {
                    productVersion  = UpdateManagerConstants.NoFileVersion;
                }
                else if (string.IsNullOrEmpty(info.ProductVersion))
                {
                    productVersion =  UpdateManagerConstants.NoFileVersion;
                }
                else
                {
                    productVersion = info.ProductVersion;
                }
            }

            return productVersion;
        }

		/// <summary>
		/// Makes the push application reachable for this pass and starts the heartbeat thread.
		/// Failures are thrown rather than returned, so a call that returns gives true.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool SetupRemoting()
        {
            bool status = true;
            //Check if the PushApp is running - do not start it
            if (!RemotingProvider.IsPushAppRunning())
            {
                try
                {
                    RaisePushAppLaunchRequested();
                    status = true;
                }
                catch (NoActiveUserException)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.NO_ACTIVE_USER_ON_MACHINE));
                    throw new NoActiveUserException(LogMessages.GetLogMessage(LogMessages.NO_ACTIVE_USER_ON_MACHINE));
                }
                catch (Exception ex)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.UNABLE_START_PA_NA_USER_PRESENT));
                    Logger.DefaultInstance.TryLog(this, ex);
                    status = false;
                    throw new InvalidOperationException(LogMessages.GetLogMessage(LogMessages.PA_EXCEPTION_WHEN_STARTED));
                }
            }

            if (status)
            {
                try
                {
                    if (m_pushAppInstance == null)
                    {
                        // Runs on each pass, because Process clears m_pushAppInstance in its
                        // finally block; it waits 5 seconds before looking up the remoting object.
                        Thread.Sleep(5000);
                        m_pushAppInstance = RemotingProvider.GetProvider<IPushApp>();
                        status = true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.UNABLE_TO_LOCATE_REMOTING_OBJ));
                    Logger.DefaultInstance.TryLog(this, ex);
                    status = false;
                    throw new ErrorException((int)UpdateManager.Errors.UpdateSyncErrors.UpdateSyncPushAppReferenceNull);
                }
            }

            //Setup the server heartbeat
            if (status)
            {
				ShouldStop = false;
				// One heartbeat thread is started per pass; it runs at below-normal priority in
				// the background so it does not keep the process alive.
				Thread serverThread = new Thread(PingServer);
                serverThread.Name = LogMessages.GetLogMessage(LogMessages.SERVER_THREAD_NAME);	
                serverThread.Priority = ThreadPriority.BelowNormal;
                serverThread.IsBackground = true; // Mark as a background thread, this can be killed at any time!
                serverThread.Start();
            }
            return status;
        }

		/// <summary>
		/// Pings the push application once a minute until ShouldStop is set, the reference is
		/// cleared or a ping fails. Because it sleeps 60 seconds between checks, it can outlive the
		/// pass by up to a minute.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void PingServer()
        {
            while (!(ShouldStop))
            {
                // The field is copied to a local because Process may set it to null on another
                // thread while this loop runs.
                IPushApp pushApp = m_pushAppInstance;
                if (pushApp == null)
                {
                    break;
                }
                try
                {
                    pushApp.Ping();
                }
                catch (Exception ex)
                {
                    Logger.DefaultInstance.TryLog(this, ex);
                    break;
                }
                Thread.Sleep(60000);
            }
        }

		/// <summary>
		/// Advances the working index and moves the job to the back of the cache, then lets
		/// ReArrangePushCollection move the jobs that depend on it behind it.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void NormalizeCollection(PushUpdateJob job)
        {
            m_workingIndex++;
            m_pushCollection.Remove(job);
            m_pushCollection.Add(job);

            ReArrangePushCollection(job, m_pushCollection);

        }

        /// <summary>
        /// Rearranges the push collection so that prerequisite updates are downloaded and installed first.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ReArrangePushCollection(PushUpdateJob currentJob, PushUpdateJobCache updateCollection)
        {
            try
            {
                // If the job has the prerequisite then add it to the bottom of the cache
                if (currentJob.Update.IsPrerequisite)
                {
                    // The last index is skipped because it holds the job just moved there; the
                    // cache changes while this loop runs.
                    for (int i = 0; i < updateCollection.Count - 1; i++)
                    {
                        PushUpdateJob iterateJob = updateCollection[i];
                        if ((iterateJob.Update != null) && (iterateJob.Update.Prerequisites != null) && (iterateJob.Update.Prerequisites.Count > 0))
                        {
                            bool hasRelation = false;
                            foreach (string prerequisiteId in iterateJob.Update.PrerequisitesId)
                            {
                                if ((prerequisiteId != null) && (prerequisiteId == currentJob.Update.UpdateId))
                                {
                                    hasRelation = true;
                                    break;
                                }

                            }
                            if (hasRelation)
                            {
                                NormalizePrerequisitesCollection(iterateJob, currentJob, updateCollection);
                            }
                        }
                    }
                }
                    // Normalize updates if Prerequisites of the update is present 
                // If the prerequisite doesn't found then simply add it to the bottom on the cache
                else if ((currentJob.Update.Prerequisites != null) && (currentJob.Update.Prerequisites.Count > 0))
                {
                    // A job that needs a prerequisite still in the cache is moved to the back once
                    // for each such prerequisite id.
                    foreach (string prerequisites in currentJob.Update.PrerequisitesId)
                    {
                        if (prerequisites != null)
                        {
                            for (int i = 0; i < updateCollection.Count; i++)
                            {
                                PushUpdateJob job = updateCollection[i];
                                if ((job.Update.IsPrerequisite) && (prerequisites == updateCollection[i].Update.UpdateId))
                                {
                                    m_pushCollection.Remove(currentJob);
                                    m_pushCollection.Add(currentJob);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (ArgumentOutOfRangeException ex)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.NORMALIZE_EX_AOOR));
                Logger.DefaultInstance.TryLog(this, ex);
            }
            catch (Exception ex)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.NORMALISE_COLL_EX));
                Logger.DefaultInstance.TryLog(this, ex);
            }
        }

        /// <summary>
        /// Moves each of currentJob's cached prerequisites to the back, except the one passed as
        /// currentPushCollectionJob, then moves currentJob itself to the very end so it follows all
        /// of them.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void NormalizePrerequisitesCollection(PushUpdateJob currentJob, PushUpdateJob currentPushCollectionJob, PushUpdateJobCache updateCollection)
        {
            //If the Prerequisites is found in the cache then add it to the bottom of the cache
            foreach (string prerequisiteID in currentJob.Update.PrerequisitesId)
            {
                // Exclude the update if is already placed in cache
                if (prerequisiteID != null)
                {
                    for (int i = 0; i < updateCollection.Count; i++)
                    {
                        if ((updateCollection[i] != null) && (prerequisiteID == updateCollection[i].Update.UpdateId) && (prerequisiteID != currentPushCollectionJob.Update.UpdateId))
                        {
                            //If Prerequisites is found the move it to the bottom of the cache
                            PushUpdateJob job = updateCollection[i];
                            m_pushCollection.Remove(job);
                            m_pushCollection.Add(job);
                        }
                    }
                }
            }
            // Place the update at the end of the cache
            m_pushCollection.Remove(currentJob);
            m_pushCollection.Add(currentJob); 
        }

        /// <summary>
        /// Purpose: Performs post uccessfull installation activities
        /// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void DoPostInstallActions(PushUpdateJob job)
        {
            try
            {
                job.Update.OnInstalled();
            }
            catch (ErrorException e)
            {
                throw new ErrorException(PushErrors.PushPostInstallErr, e); //Push application failed to install but will be retried again in the next push attempt
            }
            catch (Exception ex)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.ERROR_CALLBACK_POST_INSTALLATION));
                Logger.DefaultInstance.TryLog(this, ex);
                throw new ErrorException(PushErrors.PushPostInstallErr, ex); //Push application failed to install but will be retried again in the next push attempt
            }
        }

		/// <summary>
		/// Runs the installer, stores its UpdateResult on the update and, for executable updates,
		/// the raw return code. ErrorException passes through unchanged; other exceptions are
		/// logged and wrapped as install errors.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void StartPushUpdateInstallation(PushUpdateJob job)
        {
            try
            {
                int returnCode;
                UpdateResult result = m_updateInstaller.InstallUpdate(job.Update, out returnCode);
                job.Update.UpdateResult = result;
                if (job.Update is ExecutableUpdate)
                {
                    ((ExecutableUpdate)job.Update).ReturnCode = returnCode;
                }
            }
            catch (ErrorException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.EXCEPTION_INSTALLING_APP));
                Logger.DefaultInstance.TryLog(this, ex);
                throw new ErrorException(PushErrors.PushInstallAppErr, ex); //Push application failed to install but will be retried again in the next push attempt
            }
        }

		/// <summary>
		/// Asks the push application to lock the product before installing; a refused lock throws
		/// an ErrorException, which InstallApplications handles like any install error, and the
		/// finally block there still unlocks the product.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void MarkPushUpdateInstalling(PushUpdateJob job)
        {
            try
            {
                bool success = m_pushAppInstance.LockProduct(job.Update.ProductId);
                if (success)
                {
                    job.Update.OnInstalling();
                }
                else
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.LOCK_UPDATE_TO_CLASH));
                    throw new ErrorException(UpdateManager.Errors.UpdateManagerErrors.UMBootStrapperProcessStartError); //Push application failed to install but will be retried again in the next push attempt
                }
            }
            catch (ErrorException exception)
            {
                Logger.DefaultInstance.TryLog(this, exception);
                throw;
            }
            catch (Exception ex)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.ERROR_MARKING_UPDATE_INSTALLING));
                Logger.DefaultInstance.TryLog(this, ex);
                throw new ErrorException(PushErrors.PushCallbackPreInstallErr, ex); //Push application failed to install but will be retried again in the next push attempt
            }
        }

        /// <summary>
        /// Picks the error number from an ErrorException or falls back to the general push error,
        /// then either tells the user and marks the job Failed, so the next loop visit deletes and
        /// rotates it, or rotates it right away.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void HandlePushError(PushUpdateJob job, Exception ex)
        {
			int errNumber = (int)UpdateManager.Errors.PushErrors.PushGeneralErr;
			ErrorException errorException = ex as ErrorException;
			if (errorException != null)
			{
				errNumber = errorException.ErrorNumber;
			}
			else
			{
				Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.UNEXPECTED_EXCEPTION_ON_VERIFY));
                Logger.DefaultInstance.TryLog(this, ex);
				errNumber = (int)UpdateManager.Errors.PushErrors.PushGeneralErr;
			}

			if (ShouldNotifyUser(job, false))
			{
				if (job.Update.PushInformation.NotifyUser)
				{
					m_pushAppInstance.ShowErrorDialog(errNumber);
				}
				else
				{
					m_pushAppInstance.ShowErrorReminderDialog(errNumber);
				}
				job.Failed = true;
			}
			else
			{
				NormalizeCollection(job);
            }
        }

		/// <summary>
		/// Decides whether the user hears about this job: always when NotifyUser is set, otherwise
		/// only for a failure after three or more install attempts; CompletelySilent overrides
		/// both. Example: NotifyUser false, InstallAttempts 3, failed install gives true unless the
		/// update is completely silent.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ShouldNotifyUser(PushUpdateJob job, bool updateInstalledSucessfully)
        {
            bool shouldNotify = false;

            if (job.Update.PushInformation.NotifyUser)
            {
                shouldNotify = true;
            }
            else if (!(updateInstalledSucessfully) && (job.InstallAttempts >= 3))
            {
                shouldNotify = true;
            }
            else
            {
                shouldNotify = false;
            }

            if (job.Update.PushInformation.CompletelySilent)
            {
                shouldNotify = false;
            }
            return shouldNotify;
        }

        /// <summary>
        /// Checks whether the target product is running before an install. shouldContinue false
        /// skips the install; shouldRetry false makes InstallPushUpdate return false, which ends
        /// the pass.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void DecidePushUpdateActions(PushUpdateJob job, ref bool shouldContinue, ref bool shouldRetry)
        {
            if (m_pushAppInstance.CheckProductIsRunning(job.Update.ProductId))
            {
                if (job.Update.PushInformation.NotifyUser)
                {
                    if (m_pushAppInstance.CheckProductIsRunning(job.Update.ProductId))
                    {
						m_pushAppInstance.ShowProductRunningDialog(m_pushAppInstance.GetProductName(job.Update.ProductId));

                        // Polls at the TimeStamp interval until the product exits or the user
                        // cancels the running-product dialog.
                        while (m_pushAppInstance.CheckProductIsRunning(job.Update.ProductId))
                        {
							m_dlgProductRunningResult = m_pushAppInstance.ProductRunningFormCancelled();
                            if (DialogResult.Cancel == m_dlgProductRunningResult)
                            {
								// Cancelling counts as a postponement only while a limited
								// postpone count is still below its limit.
								if (job.Update.PushInformation.PostponeLimit != PushInformation.UnlimitedPostponement && job.PostponeCount < job.Update.PushInformation.PostponeLimit)
                                {
                                    job.PostponeCount++;
								}
                                shouldContinue = false;
                                shouldRetry = false;
                                break;
                            }
                            Thread.Sleep(UpdateManagerConstants.TimeStamp);
                        }
						// Reaching here without Cancel means the product exited, so the dialog is
						// closed and the install goes ahead.
						if (DialogResult.Cancel != m_dlgProductRunningResult)
                        {
                            m_pushAppInstance.CloseProductRunningDialog();
                            shouldContinue = true;
                        }
                    }
                    else
                    {
                        shouldContinue = true;
                    }
                }
                else
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.NOTIFY_USER_FALSE) + job.Update.Name);
                    shouldContinue = false;
                    shouldRetry = false;

                    // Without notification the install is skipped and counted; on the third skip
                    // the count resets to zero, the update is put on the failed list and its job
                    // is taken out of the cache without deleting its files.
                    job.InstallAttempts++;
                    if (job.InstallAttempts >= 3)
                    {
                        Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.INSTALL_ATTEMPT_MAXIMUM) + job.Update.Name);
                        job.InstallAttempts = 0;
                        if (!destroyedUpdatesList.Contains(job.Update))
                        {
                            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.DESTROY_UPDATE_ADD_LIST) + job.Update.Name);
                            destroyedUpdatesList.Add(job.Update);
                            if (m_pushCollection.Contains(job))
                            {
                                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.REMOVE_JOB_FROM_COLLECTION) + job.Update.Name);
                                m_pushCollection.Remove(job);
                            }
                        }
                        else
                        {
                            if (m_pushCollection.Contains(job))
                            {
                                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.REMOVE_JOB_FROM_COLLECTION) + job.Update.Name);
                                m_pushCollection.Remove(job);
                            }
                        }
                    }
                }
            }
            else
            {
                shouldContinue = true;
            }
        }

		/// <summary>
		/// Adds the update to the static download-destroyed list once; InstallApplications reads
		/// this list to block updates that need it as a prerequisite.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void InsertIntoDownloadDestroyedUpdatesList(Update update)
        {
            if (!downloadDestroyedUpdatesList.Contains(update))
            {
                downloadDestroyedUpdatesList.Add(update);
            }
        }

        #endregion

        #region Instance Fields

		/// <summary>
		/// Static, so the entries are shared by every instance for the life of the process;
		/// InstallApplications blocks any update whose prerequisite appears here.
		/// </summary>
		private static List<Update> destroyedUpdatesList = new List<Update>();	// Updates that failed to install
																				// or exceeded their install attempts.
        //Updates whose download was destroyed; they don't get processed
        private static List<Update> downloadDestroyedUpdatesList = new List<Update>();
        /// <summary>
        /// Set by InstallApplications while scanning prerequisites, and read again there to choose
        /// between the installed and failed notifications.
        /// </summary>
        private bool m_foundLockedProduct = false;

        // Collection of jobs to download and install
		private PushUpdateJobCache m_pushCollection;

		// Current Working Index in the collection
		private int m_workingIndex;

		// BITS manager
		private BitsManager m_bitsManager;

		// Event that wakes the download loop: BITS job events and stop requests
		private ManualResetEvent m_downloadEvent;

		// Event that monitors if the temporary job was finished
		private ManualResetEvent m_workerComplete;

		/// <summary>
		/// Set only by Initialize; Process refuses to run while it is false.
		/// </summary>
		private bool m_initialized;
		/// <summary>
		/// Each flag below is written under m_processLock through its property.
		/// </summary>
		private bool m_currentlyProcessing;
		// Lock all variable to maire them thread safe
		private object m_processLock;
		private bool m_shouldStop;
		private bool m_isStopped;
		private bool m_shouldCancelDwnLoading;
		private bool m_isDownloading;
		private bool m_pushInstalling;
		private BitsJob m_currentBitsJob;

		// Communication classes
		private IPushApp m_pushAppInstance;
		/// <summary>
		/// Runs the actual installs and self-updates; it is supplied to the constructor.
		/// </summary>
		private IUpdateInstaller m_updateInstaller;
        
        // Holds the current push frequency depending on what update server specifes
		private TimeSpan m_pushFrequency;

		// Events
		private EventHandler m_evtPushAppLaunchRequested;
		/// <summary>
		/// Handler storage behind the event accessors, changed only under m_processLock.
		/// </summary>
		private EventHandler<PushDelayRequestedEventArgs> m_evtPushDelayRequested;
		private EventHandler m_evtPushAttemptFailed;

		//Instances
		//Update Manager instance for writing installLogs.csv.
		private UpdateManagerInstallationLogs m_installationLogs = null;
		/// <summary>
		/// Last answer read from the running-product dialog; read after the poll loop to tell a
		/// cancel from the product exiting.
		/// </summary>
		private DialogResult m_dlgProductRunningResult;
        #endregion
    }
}
