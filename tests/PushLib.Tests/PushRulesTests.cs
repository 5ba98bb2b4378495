/*
 * Checks the rules a push cycle decides by, running context.RunCycle on one added update with the
 * fakes set per row: the notification form and what its answer does, size and hash checks, a
 * running product, failing remoting calls to the push app and failed installs. Results come from
 * the installer's lists, the recorded push app calls, the history, the server log and the saved
 * jobs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;
using System.Security.Cryptography;
using System.Windows.Forms;

using Torlalor.UpdateManager.PushLib;
using Torlalor.UpdateManager.Remoting;
using Torlalor.UpdateManager.UpdateModel;

using Xunit;

namespace PushLib.Tests
{
    // The rules that the push cycle rests on.
    public class PushRulesTests
    {
        /// <summary>
        /// Each row gives limit, force-after days, saved count and answer, then the form expected,
        /// whether it installs and the count kept otherwise. Example: limit 2 with count already 2
        /// must show the limit-reached form and OK installs; limit 2, no date, count 0 must show
        /// the no-force-after-date form and No keeps the job at count 1.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 0, DialogResult.OK, PushNotificationFormType.NotificationNoPostPoneAllowedType, true, 0)]
        [InlineData(-1, 0, 0, DialogResult.Yes, PushNotificationFormType.NotificationCanPostponeType, true, 0)]
        [InlineData(2, 0, 2, DialogResult.OK, PushNotificationFormType.NotificationPostPoneLimitReachedType, true, 0)]
        [InlineData(-1, -1, 0, DialogResult.Cancel, PushNotificationFormType.NotificationForceDateReachedType, false, 0)]
        [InlineData(-1, 1, 0, DialogResult.No, PushNotificationFormType.NotificationNoDatePostPoneLimitType, false, 1)]
        [InlineData(2, 0, 0, DialogResult.No, PushNotificationFormType.NotificationNoForceAfterDateSetType, false, 1)]
        [InlineData(2, 1, 1, DialogResult.Yes, PushNotificationFormType.NotificationNormalType, true, 0)]
        public void NotificationFormFollowsThePostponeRulesAndTheAnswerDecides(Int32 postponeLimit, Int32 forceAfterDays, Int32 postponeCount, DialogResult answer, PushNotificationFormType form, Boolean installed, Int32 postponeCountAfter)
        {
            using (PushTestContext context = new PushTestContext().Serve())
            {
                Update update = context.AddUpdate(new Update());
                update.PushInformation.NotifyUser = true;
                update.PushInformation.PostponeLimit = postponeLimit;
                // Zero leaves ForceAfterDate unset; otherwise -1 is a day past and 1 a day ahead.
                if (forceAfterDays != 0)
                {
                    update.PushInformation.ForceAfterDate = DateTime.Now.AddDays(forceAfterDays);
                }
                context.Seed(new PushUpdateJob(update) { PostponeCount = postponeCount });
                context.PushApp.NotificationAnswer = answer;

                context.RunCycle();

                // Exactly one call starting with Notification may be recorded, equal to the form's
                // enum name.
                Assert.Equal(new[] { form.ToString() }, context.PushApp.Calls.FindAll(call => call.StartsWith("Notification", StringComparison.Ordinal)));
                Assert.Equal(installed, context.Installer.Installed.Count == 1);
                if (!installed)
                {
                    Assert.Equal(postponeCountAfter, Assert.Single(context.SavedJobs()).PostponeCount);
                }
            }
        }

        /// <summary>
        /// For size, Size is raised by one so it no longer matches; otherwise one hash field is set
        /// and the others nulled so only that algorithm applies, the hash taken over the real file
        /// or, when corrupt, over a single zero byte. A mismatch must block the install and log a
        /// line ending in ",True"; a match installs.
        /// </summary>
        [Theory]
        [InlineData("size", true)]
        [InlineData("MD5", true)]
        [InlineData("SHA1", true)]
        [InlineData("SHA256", true)]
        [InlineData("SHA1", false)]
        [InlineData("SHA256", false)]
        public void DownloadIsInstalledOnlyWhenItsSizeAndHashMatch(String check, Boolean corrupt)
        {
            using (PushTestContext context = new PushTestContext().Serve())
            {
                Update update = context.AddUpdate(new Update());
                FileInformation file = update.Files[0];
                if (check == "size")
                {
                    file.Size++;
                }
                else
                {
                    String hash = PushTestContext.Hash(HashAlgorithm.Create(check), corrupt ? new Byte[] { 0 } : File.ReadAllBytes(file.Location));
                    file.MD5Hash = check == "MD5" ? hash : null;
                    file.SHA1Hash = check == "SHA1" ? hash : null;
                    file.SHA2Hash = check == "SHA256" ? hash : null;
                }

                context.RunCycle();

                Assert.Equal(!corrupt, context.Installer.Installed.Count == 1);
                Assert.Equal(corrupt, context.ServerLog().Contains(",True" + Environment.NewLine));
            }
        }

        /// <summary>
        /// With the product running and notification on, Cancel keeps the job and OK closes the
        /// dialog and installs; with notification off no dialog is shown and the job waits.
        /// </summary>
        [Theory]
        [InlineData(true, DialogResult.Cancel, false, true)]
        [InlineData(true, DialogResult.OK, true, false)]
        [InlineData(false, DialogResult.None, false, true)]
        public void RunningProductIsClosedThroughTheUserOrTheUpdateWaits(Boolean notifyUser, DialogResult answer, Boolean installed, Boolean jobKept)
        {
            using (PushTestContext context = new PushTestContext().Serve())
            {
                Update update = context.AddUpdate(new Update());
                update.PushInformation.NotifyUser = notifyUser;
                context.PushApp.RunningProducts.Add(update.ProductId);
                context.PushApp.ProductRunningAnswer = answer;

                context.RunCycle();

                Assert.Equal(notifyUser, context.PushApp.Called("ShowProductRunningDialog"));
                Assert.Equal(installed, context.PushApp.Called("CloseProductRunningDialog"));
                Assert.Equal(installed, context.Installer.Installed.Count == 1);
                Assert.Equal(jobKept, context.SavedJobs().Count == 1);
            }
        }

        /// <summary>
        /// One of Ping, ExitPushUI or Dispose throws a RemotingException; the cycle must still save
        /// the postponed job with count 1, and nothing may reach the UnhandledException event,
        /// raised for exceptions escaping any thread.
        /// </summary>
        [Theory]
        [InlineData("Ping")]
        [InlineData("ExitPushUI")]
        [InlineData("Dispose")]
        public void PushAppThatFailsTheHeartbeatOrTheClosingLeavesTheCycleDoneAndSaved(String failingCall)
        {
            using (PushTestContext context = new PushTestContext().Serve())
            {
                Update update = context.AddUpdate(new Update());
                update.PushInformation.NotifyUser = true;
                context.PushApp.NotificationAnswer = DialogResult.No;
                context.PushApp.OnCall = call =>
                {
                    if (call == failingCall)
                    {
                        throw new RemotingException(call);
                    }
                };
                List<Object> unhandled = new List<Object>();
                UnhandledExceptionEventHandler record = (sender, e) => unhandled.Add(e.ExceptionObject);
                AppDomain.CurrentDomain.UnhandledException += record;

                context.RunCycle();
                // Removed right after the cycle so later tests in the process are not recorded.
                AppDomain.CurrentDomain.UnhandledException -= record;

                Assert.Equal(1, Assert.Single(context.SavedJobs()).PostponeCount);
                Assert.Empty(unhandled);
            }
        }

        /// <summary>
        /// Failed must reach OnAllUpdatesInstalled True and the value -3 must reach
        /// ShowErrorDialog; both rows log name, "No version" and result, delete the download and
        /// keep the job.
        /// </summary>
        [Theory]
        [InlineData(UpdateResult.Failed, "OnAllUpdatesInstalled True")]
        [InlineData((UpdateResult)(-3), "ShowErrorDialog -3")]
        public void FailedInstallIsReportedAndItsDownloadDeletedForTheNextCycle(UpdateResult result, String shown)
        {
            using (PushTestContext context = new PushTestContext().Serve())
            {
                Update update = context.AddUpdate(new Update());
                update.PushInformation.NotifyUser = true;
                context.Installer.Result = result;

                context.RunCycle();

                Assert.True(context.PushApp.Called(shown));
                Assert.Contains(update.Name + "\",\"No version\"," + result, PushTestContext.History());
                Assert.False(File.Exists(update.LocalDirectory + "file.txt"));
                Assert.Single(context.SavedJobs());
            }
        }

        /// <summary>
        /// Two seeded attempts make this failure the third; it must be shown through
        /// OnAllUpdatesInstalled True unless CompletelySilent is set.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ThirdFailedSilentInstallIsShownUnlessCompletelySilent(Boolean completelySilent)
        {
            using (PushTestContext context = new PushTestContext().Serve())
            {
                Update update = context.AddUpdate(new Update());
                update.PushInformation.CompletelySilent = completelySilent;
                context.Seed(new PushUpdateJob(update) { InstallAttempts = 2 });
                context.Installer.Result = UpdateResult.Failed;

                context.RunCycle();

                Assert.Single(context.Installer.Installed);
                Assert.Equal(!completelySilent, context.PushApp.Called("OnAllUpdatesInstalled True"));
            }
        }
    }
}
