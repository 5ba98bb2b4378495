/*
 * Runs PushManager against the fakes of PushTestContext, either through context.RunCycle or
 * through a PushManager built on context.Installer and driven by Initialize and then Process. Each
 * test checks the outcome from several sides: what the fake installer installed or self-updated,
 * the calls the fake push app recorded, the history and server log, the jobs the context saved and
 * the stub BITS jobs left over. Tests that leave out Serve either start it from the
 * PusAppLaunchRequested handler or only call GetProductVersion.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using SharpBits.Base;

using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.PushLib;
using Torlalor.UpdateManager.UpdateModel;
using Torlalor.UpdateManager.Utilities;

using Xunit;

namespace PushLib.Tests
{
    // One test for each job of PushManager, driven as the Update Manager service drives it.
    public class PushManagerTests
    {
        /// <summary>
        /// One whole cycle: RunCycle must return a 30-minute wait, and the update must be
        /// installed, named in the history and the server log, its file.txt removed, no job left
        /// saved and the push UI told to exit.
        /// </summary>
        [Fact]
        public void PushedUpdateIsDownloadedVerifiedInstalledAndLogged()
        {
            using (PushTestContext context = new PushTestContext().Serve())
            {
                Update update = context.AddUpdate(new Update());

                Assert.Equal(TimeSpan.FromMinutes(30), context.RunCycle());

                Assert.Equal(new[] { update }, context.Installer.Installed);
                Assert.Contains(update.Name, PushTestContext.History());
                Assert.Contains(update.Name, context.ServerLog());
                Assert.False(File.Exists(update.LocalDirectory + "file.txt"));
                Assert.Empty(context.SavedJobs());
                Assert.True(context.PushApp.Called("ExitPushUI"));
            }
        }

        /// <summary>
        /// With the source intact, the CopyFromNetwork call brings the file and the update is
        /// installed with no job left; with the source deleted first, nothing is installed and
        /// exactly one job stays saved.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NetworkDriveUpdateIsCopiedThroughThePushAppAndInstalledOrKeptWhenTheCopyFails(Boolean copyFails)
        {
            using (PushTestContext context = new PushTestContext().Serve())
            {
                Update update = context.AddUpdate(new Update { UpdateLocation = UpdateLocation.NetworkDrive, IsOnNetworkDrive = true });
                if (copyFails)
                {
                    File.Delete(update.Files[0].Location);
                }
                // The cycle runs on a background thread joined with a 60-second limit, so a cycle
                // that never ends fails the assertion instead of hanging the run.
                Thread cycle = new Thread(() => context.RunCycle());
                cycle.IsBackground = true;

                cycle.Start();

                Assert.True(cycle.Join(TimeSpan.FromSeconds(60)));
                Assert.True(context.PushApp.Called("CopyFromNetwork"));
                Assert.Equal(copyFails ? new Update[0] : new[] { update }, context.Installer.Installed);
                Assert.Equal(copyFails, context.SavedJobs().Count == 1);
            }
        }

        /// <summary>
        /// The answer No makes the first cycle install nothing and save one job with PostponeCount
        /// 1; the second cycle must pass that 1 on to the next notification.
        /// </summary>
        [Fact]
        public void PostponedUpdateKeepsItsJobAndShowsItsCountToTheNextNotification()
        {
            using (PushTestContext context = new PushTestContext().Serve())
            {
                Update update = context.AddUpdate(new Update());
                update.PushInformation.NotifyUser = true;
                context.PushApp.NotificationAnswer = DialogResult.No;

                context.RunCycle();

                Assert.Empty(context.Installer.Installed);
                Assert.Equal(1, Assert.Single(context.SavedJobs()).PostponeCount);
                context.RunCycle();
                Assert.Equal(1, context.PushApp.NotifiedPostponeCount);
            }
        }

        /// <summary>
        /// Removed from the push app's list, the prerequisite is reachable only through
        /// update.Prerequisites, yet it must be installed before the update and logged too.
        /// </summary>
        [Fact]
        public void PrerequisitePushedOnlyInsideItsUpdateIsInstalledFirstAndLogged()
        {
            using (PushTestContext context = new PushTestContext().Serve())
            {
                Update prerequisite = context.AddUpdate(new Update());
                context.PushApp.Updates.Remove(prerequisite);
                Update update = context.AddUpdate(new Update());
                update.Prerequisites.Add(prerequisite);

                context.RunCycle();

                Assert.Equal(new[] { prerequisite, update }, context.Installer.Installed);
                Assert.Contains(prerequisite.Name, PushTestContext.History());
                Assert.Contains(update.Name, PushTestContext.History());
            }
        }

        /// <summary>
        /// A download begun before a restart: a stub BITS job, never resumed, is seeded by id into
        /// a saved PushUpdateJob. Afterwards both updates must be installed prerequisite first, and
        /// the job must be gone from EnumJobs, which in the stub happens only after Complete or
        /// Cancel.
        /// </summary>
        [Fact]
        public void DownloadBegunBeforeARestartIsTakenUpAfterItsPrerequisite()
        {
            using (PushTestContext context = new PushTestContext().Serve())
            {
                Update prerequisite = context.AddUpdate(new Update());
                Update update = context.AddUpdate(new Update());
                update.Prerequisites.Add(prerequisite);
                update.PrerequisitesId.Add(prerequisite.UpdateId);
                BitsJob download = new BitsManager().CreateJob(update.Name, JobType.Download);
                download.AddFile(update.Files[0].Location, update.LocalDirectory + "file.txt");
                download.NotificationFlags = NotificationFlags.JobTransferred | NotificationFlags.JobErrorOccured;
                context.Seed(new PushUpdateJob(update) { BitsJobId = download.JobId });

                context.RunCycle();

                Assert.Equal(new[] { prerequisite, update }, context.Installer.Installed);
                using (BitsJobs jobs = new BitsManager().EnumJobs())
                {
                    Assert.False(jobs.ContainsKey(download.JobId));
                }
            }
        }

        /// <summary>
        /// A SelfUpdate goes to SelfUpdates, not Installed, and its history entry must put the
        /// Update Manager's title in the field just before the update's name.
        /// </summary>
        [Fact]
        public void SelfUpdateIsStartedAndWrittenToTheHistoryUnderTheUpdateManagersTitle()
        {
            using (PushTestContext context = new PushTestContext().Serve())
            {
                Update update = context.AddUpdate(new Update { Product = ProductTypes.SelfUpdate });

                context.RunCycle();

                Assert.Equal(new[] { update }, context.Installer.SelfUpdates);
                Assert.Empty(context.Installer.Installed);
                Assert.Contains(UpdateManagerConstants.TorlalorUpdateManagerTitle + "\",\"" + update.Name, PushTestContext.History());
            }
        }

        /// <summary>
        /// While locked, Process must stop before asking the push app CanCheckForUpdates; once
        /// unlocked, a LockUpdates attempt from inside the install hook must fail while the update
        /// still installs.
        /// </summary>
        [Fact]
        public void LockedUpdatesStopProcessingAndCannotBeLockedDuringAnInstall()
        {
            using (PushTestContext context = new PushTestContext().Serve())
            using (PushManager manager = new PushManager(context.Installer))
            {
                Update update = context.AddUpdate(new Update());
                manager.Initialize();

                Assert.True(manager.LockUpdates());
                manager.Process();
                Assert.False(context.PushApp.Called("CanCheckForUpdates"));

                manager.UnlockUpdates();
                // Starting at true makes the assertion fail if the install hook never runs.
                Boolean lockedDuringInstall = true;
                context.Installer.OnInstall = installed => lockedDuringInstall = manager.LockUpdates();
                manager.Process();
                Assert.False(lockedDuringInstall);
                Assert.Equal(new[] { update }, context.Installer.Installed);
            }
        }

        /// <summary>
        /// Without Serve the manager must raise PusAppLaunchRequested; the handler starts serving,
        /// and the same Process call must go on to install the update.
        /// </summary>
        [Fact]
        public void PushAppLaunchIsRequestedWhenNoneAnswersAndTheCycleGoesOn()
        {
            using (PushTestContext context = new PushTestContext())
            using (PushManager manager = new PushManager(context.Installer))
            {
                Update update = context.AddUpdate(new Update());
                manager.PusAppLaunchRequested += (sender, e) => context.Serve();
                manager.Initialize();

                manager.Process();

                Assert.Equal(new[] { update }, context.Installer.Installed);
            }
        }

        [Fact]
        public void PushDelayIsRequestedWhenThePushAppCannotCheckForUpdates()
        {
            using (PushTestContext context = new PushTestContext().Serve())
            using (PushManager manager = new PushManager(context.Installer))
            {
                context.PushApp.CanCheck = false;
                // Zero remains if PushDelayRequested is never raised.
                TimeSpan delay = TimeSpan.Zero;
                manager.PushDelayRequested += (sender, e) => delay = e.Delay;
                manager.Initialize();

                manager.Process();

                Assert.Equal(TimeSpan.FromMinutes(PushManager.PushSchedulerDelayTime), delay);
            }
        }

        [Fact]
        public void StoppedDownloadEndsAndNothingIsInstalled()
        {
            // A listener on a free loopback port takes connections into the system backlog but
            // never accepts or answers them, so a download pointed at it hangs until stopped.
            TcpListener silentServer = new TcpListener(IPAddress.Loopback, 0);
            silentServer.Start();
            try
            {
                using (PushTestContext context = new PushTestContext().Serve())
                using (PushManager manager = new PushManager(context.Installer))
                {
                    Update update = context.AddUpdate(new Update());
                    update.Files[0].Location = "http://" + silentServer.LocalEndpoint + "/file.txt";
                    manager.Initialize();
                    Thread cycle = new Thread(() => manager.Process());
                    cycle.IsBackground = true;
                    Stopwatch watch = Stopwatch.StartNew();
                    cycle.Start();

                    // the loop that waits for the download may take up to a minute to see the stop
                    while (!cycle.Join(200) && watch.Elapsed < TimeSpan.FromSeconds(90))
                    {
                        // The stop is sent every 200 ms until the cycle thread ends or 90 seconds
                        // pass; a cycle still alive then fails the first assertion.
                        manager.StopPushDownload();
                    }

                    Assert.False(cycle.IsAlive);
                    Assert.Empty(context.Installer.Installed);
                }
            }
            finally
            {
                // Stopped in finally so the port is released even when an assertion fails.
                silentServer.Stop();
            }
        }

        /// <summary>
        /// The deleted source makes the download fail; when the reminder for
        /// DownloadEnvironmentError is shown, the hook starts StopPushDownload on another thread
        /// and holds the push app for a second, so the stop lands during the failure. The stop must
        /// end within 10 seconds and nothing may be installed.
        /// </summary>
        [Fact]
        public void StopThatArrivesAsTheDownloadFailsReturns()
        {
            using (PushTestContext context = new PushTestContext().Serve())
            using (PushManager manager = new PushManager(context.Installer))
            {
                Update update = context.AddUpdate(new Update());
                File.Delete(update.Files[0].Location);
                Thread stop = new Thread(manager.StopPushDownload);
                stop.IsBackground = true;
                context.PushApp.OnCall = call =>
                {
                    if (call == "ShowErrorReminderDialog " + (Int32)DownloadErrors.DownloadEnvironmentError)
                    {
                        // the service asks for the stop while the download's error is shown
                        stop.Start();
                        Thread.Sleep(1000);
                    }
                };
                manager.Initialize();

                manager.Process();

                Assert.True(stop.Join(TimeSpan.FromSeconds(10)));
                Assert.Empty(context.Installer.Installed);
            }
        }

        /// <summary>
        /// A Content update must report NAFileVersion; for the executable, the PushLib assembly is
        /// copied in as file.txt, and GetProductVersion must return that assembly's informational
        /// version.
        /// </summary>
        [Fact]
        public void ProductVersionIsNotApplicableForContentAndReadFromAnExecutable()
        {
            using (PushTestContext context = new PushTestContext())
            using (PushManager manager = new PushManager(context.Installer))
            {
                manager.Initialize();
                Update content = context.AddUpdate(new Update { Type = UpdateType.Content });
                ExecutableUpdate executable = context.AddUpdate(new ExecutableUpdate());
                // File.Copy does not create the target folder, so it is made first.
                Directory.CreateDirectory(executable.LocalDirectory);
                File.Copy(typeof(PushManager).Assembly.Location, executable.LocalDirectory + "file.txt");

                Assert.Equal(UpdateManagerConstants.NAFileVersion, manager.GetProductVersion(content));
                Assert.Equal(typeof(PushManager).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion, manager.GetProductVersion(executable));
            }
        }
    }
}
