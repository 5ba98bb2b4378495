/*
 * Plays the push UI side that a PushManager reaches over remoting. A test sets its answers,
 * running products and offered updates beforehand, then checks Calls or Called afterwards.
 * Dialogs, lifecycle notices, Ping, ExitPushUI and Dispose add a string to Calls through Record.
 * Queries such as GetAvailablePushUpdates or CheckProductIsRunning answer from the test's settings
 * without recording.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

using Torlalor.UpdateManager.Remoting;
using Torlalor.UpdateManager.UpdateModel;
using Torlalor.UpdateManager.UpdateProcess;

namespace PushLib.Tests
{
    // The PushApp as a test sets it up, served over IPC; it records every call that it takes.
    internal sealed class TestPushApp : MarshalByRefObject, IPushApp, IDisposable
    {
        /// <summary>
        /// Guarded by a lock in Record and Called, since remote calls may arrive on threads other
        /// than the test's.
        /// </summary>
        public List<String> Calls { get; private set; }
        public List<Update> Updates { get; private set; }
        /// <summary>
        /// Product ids reported as running until ProductRunningFormCancelled is answered with OK.
        /// </summary>
        public HashSet<String> RunningProducts { get; private set; }
        public Boolean CanCheck { get; set; }
        public DialogResult NotificationAnswer { get; set; }
        public DialogResult ProductRunningAnswer { get; set; }
        /// <summary>
        /// The postpone count passed to the most recent notification dialog.
        /// </summary>
        public Int32 NotifiedPostponeCount { get; private set; }
        /// <summary>
        /// Invoked after each recorded call, outside the lock, with the same string.
        /// </summary>
        public Action<String> OnCall { get; set; }

        public TestPushApp()
        {
            this.Calls = new List<String>();
            this.Updates = new List<Update>();
            this.RunningProducts = new HashSet<String>();
            this.CanCheck = true;
            this.NotificationAnswer = DialogResult.Yes;
            // Defaults: checks are allowed, notifications are accepted and the product-running
            // dialog is cancelled.
            this.ProductRunningAnswer = DialogResult.Cancel;
        }

        private void Record(String call)
        {
            lock (this.Calls)
            {
                this.Calls.Add(call);
            }
            if (this.OnCall != null)
            {
                this.OnCall(call);
            }
        }

        /// <summary>
        /// Needs an exact match, so an error dialog for error 7 must be looked up as
        /// "ShowErrorDialog 7".
        /// </summary>
        public Boolean Called(String call)
        {
            lock (this.Calls)
            {
                return this.Calls.Contains(call);
            }
        }

        public Boolean CanCheckForUpdates()
        {
            this.Record("CanCheckForUpdates");
            return this.CanCheck;
        }

        /// <summary>
        /// Always asks for a 30-minute push frequency and hands back the Updates list itself.
        /// </summary>
        public List<Update> GetAvailablePushUpdates(out TimeSpan pushFrequency)
        {
            pushFrequency = TimeSpan.FromMinutes(30);
            return this.Updates;
        }

        public void GetProxySettings(out ProxyInfo proxy, out ProxyMode proxyMode)
        {
            proxy = new ProxyInfo();
            proxyMode = ProxyMode.NONE;
        }

        public Boolean PushUpdateApplies(Update update)
        {
            // An update applies only if it appears in the list that AddPrerequisites builds from
            // Updates, so prerequisites pulled in that way count as well.
            return UpdateProvider.AddPrerequisites(this.Updates).Contains(update);
        }

        public void CopyFromNetwork(String source, String destination)
        {
            this.Record("CopyFromNetwork");
            File.Copy(source, destination, true);
        }

        public String GetProductName(String productId)
        {
            return "Product " + productId;
        }

        public Boolean IsShowHistoryEnabled(String productId)
        {
            return true;
        }

        public Boolean LockProduct(String productId)
        {
            return true;
        }

        public void UnlockProduct(String productId)
        {
        }

        public Boolean CheckProductIsRunning(String productId)
        {
            return this.RunningProducts.Contains(productId);
        }

        public DialogResult ShowNotificationDialog(PushNotificationFormType formType, Update update, Int32 postponeCount)
        {
            // Records the form type's enum name, so a test looks for that name rather than a fixed
            // string.
            this.Record(formType.ToString());
            this.NotifiedPostponeCount = postponeCount;
            return this.NotificationAnswer;
        }

        public void ShowInstallDialog()
        {
            this.Record("ShowInstallDialog");
        }

        public void ShowProductRunningDialog(String productName)
        {
            this.Record("ShowProductRunningDialog");
        }

        public DialogResult ProductRunningFormCancelled()
        {
            // Answering OK stands for the user closing the product: the running set is emptied, so
            // the next CheckProductIsRunning returns false.
            if (this.ProductRunningAnswer == DialogResult.OK)
            {
                this.RunningProducts.Clear();
            }
            return this.ProductRunningAnswer;
        }

        public void CloseProductRunningDialog()
        {
            this.Record("CloseProductRunningDialog");
        }

        public void ShowErrorDialog(Int32 errorNumber)
        {
            this.Record("ShowErrorDialog " + errorNumber);
        }

        public void ShowErrorReminderDialog(Int32 errorNumber)
        {
            this.Record("ShowErrorReminderDialog " + errorNumber);
        }

        public void OnUpdateInstalling(Update update)
        {
            this.Record("OnUpdateInstalling");
        }

        public void OnUpdateInstalled(Update update)
        {
            this.Record("OnUpdateInstalled");
        }

        public void OnUpdateInstallationFailed(Update update)
        {
            this.Record("OnUpdateInstallationFailed");
        }

        public void OnAllUpdatesInstalled(Boolean errorsOccurred)
        {
            // Boolean.ToString makes this "OnAllUpdatesInstalled True" or "OnAllUpdatesInstalled
            // False".
            this.Record("OnAllUpdatesInstalled " + errorsOccurred);
        }

        public void Ping()
        {
            this.Record("Ping");
        }

        public void ExitPushUI()
        {
            this.Record("ExitPushUI");
        }

        /// <summary>
        /// Only records the call; unpublishing the object is left to PushTestContext.Dispose.
        /// </summary>
        public void Dispose()
        {
            this.Record("Dispose");
        }

        /// <summary>
        /// A null lease means remoting never expires the published object, so it stays reachable
        /// however long a test runs.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            return null;
        }
    }
}
