// Stands in for the PushApp, the program in the user's session, and for the update server behind it.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

using Torlalor.UpdateManager.Remoting;
using Torlalor.UpdateManager.UpdateModel;
using Torlalor.UpdateManager.UpdateProcess;
using Torlalor.UpdateManager.Utilities;

namespace Torlalor.UpdateManager.PushApp
{
    public sealed class StandInPushApp : MarshalByRefObject, IPushApp, IDisposable
    {
        private readonly String _serverFolder;
        private readonly HashSet<String> _lockedProducts;
        private readonly HashSet<String> _runningProducts;
        private readonly Boolean _install;

        public ManualResetEvent Exited { get; private set; }

        public StandInPushApp(String serverFolder)
        {
            this._serverFolder = serverFolder;
            this._lockedProducts = new HashSet<String>();
            this._runningProducts = new HashSet<String>(Setting("RunningProducts", String.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            this._install = Setting("UserAnswer", "Install") == "Install";
            this.Exited = new ManualResetEvent(false);
        }

        private static String Setting(String name, String defaultValue)
        {
            return ConfigurationManager.AppSettings[name] ?? defaultValue;
        }

        private String UpdatesFile
        {
            get { return Path.Combine(this._serverFolder, "updates.xml"); }
        }

        private List<Update> ReadUpdates()
        {
            if (!File.Exists(this.UpdatesFile))
            {
                return new List<Update>();
            }
            using (FileStream stream = File.OpenRead(this.UpdatesFile))
            {
                List<Update> updates = (List<Update>)new XmlSerializer(typeof(List<Update>), new[] { typeof(ExecutableUpdate) }).Deserialize(stream);
                this.ResolveLocations(updates);
                return updates;
            }
        }

        private void ResolveLocations(List<Update> updates)
        {
            foreach (Update update in updates)
            {
                foreach (FileInformation file in update.Files)
                {
                    Uri uri;
                    if (!Uri.TryCreate(file.Location, UriKind.Absolute, out uri))
                    {
                        file.Location = Path.GetFullPath(Path.Combine(this._serverFolder, file.Location));
                    }
                }
                this.ResolveLocations(update.Prerequisites);
            }
        }

        private DialogResult Answer(String dialog, DialogResult answer)
        {
            Console.WriteLine("PushApp: the user sees {0} and answers {1}", dialog, answer);
            return answer;
        }

        private void Show(String dialog)
        {
            Console.WriteLine("PushApp: the user sees " + dialog);
        }

        public Boolean CanCheckForUpdates()
        {
            return File.Exists(this.UpdatesFile);
        }

        public List<Update> GetAvailablePushUpdates(out TimeSpan pushFrequency)
        {
            pushFrequency = TimeSpan.FromMinutes(Int32.Parse(Setting("PushFrequencyMinutes", "60")));
            return this.ReadUpdates();
        }

        public void GetProxySettings(out ProxyInfo proxy, out ProxyMode proxyMode)
        {
            proxyMode = (ProxyMode)Enum.Parse(typeof(ProxyMode), Setting("ProxyMode", "NONE"));
            proxy = new ProxyInfo();
            proxy.Address = Setting("ProxyAddress", String.Empty);
            proxy.Username = Setting("ProxyUser", String.Empty);
            proxy.Password = Cryption.Crypt(Setting("ProxyPassword", String.Empty), 15);
        }

        public Boolean PushUpdateApplies(Update update)
        {
            return UpdateProvider.AddPrerequisites(this.ReadUpdates()).Contains(update);
        }

        public void CopyFromNetwork(String source, String destination)
        {
            File.Copy(source, destination, true);
        }

        public String GetProductName(String productId)
        {
            return Setting(productId, productId);
        }

        public Boolean IsShowHistoryEnabled(String productId)
        {
            return true;
        }

        public Boolean LockProduct(String productId)
        {
            lock (this._lockedProducts)
            {
                return this._lockedProducts.Add(productId);
            }
        }

        public void UnlockProduct(String productId)
        {
            lock (this._lockedProducts)
            {
                this._lockedProducts.Remove(productId);
            }
        }

        public Boolean CheckProductIsRunning(String productId)
        {
            return this._runningProducts.Contains(productId);
        }

        public DialogResult ShowNotificationDialog(PushNotificationFormType formType, Update update, Int32 postponeCount)
        {
            Boolean okOnly = formType == PushNotificationFormType.NotificationNoPostPoneAllowedType || formType == PushNotificationFormType.NotificationPostPoneLimitReachedType || formType == PushNotificationFormType.NotificationForceDateReachedType;
            DialogResult answer = okOnly ? (this._install ? DialogResult.OK : DialogResult.Cancel) : (this._install ? DialogResult.Yes : DialogResult.No);
            return this.Answer(String.Format("the notification {0} for '{1}', postponed {2} times,", formType, update.Name, postponeCount), answer);
        }

        public void ShowInstallDialog()
        {
            this.Show("the install dialog");
        }

        public void ShowProductRunningDialog(String productName)
        {
            this.Show("that " + productName + " is running and must be closed");
        }

        public DialogResult ProductRunningFormCancelled()
        {
            if (this._install)
            {
                this._runningProducts.Clear();
                return this.Answer("the product-running form, closes the product", DialogResult.OK);
            }
            return this.Answer("the product-running form", DialogResult.Cancel);
        }

        public void CloseProductRunningDialog()
        {
            this.Show("the product-running form closing");
        }

        public void ShowErrorDialog(Int32 errorNumber)
        {
            this.Show("the error " + errorNumber);
        }

        public void ShowErrorReminderDialog(Int32 errorNumber)
        {
            this.Show("a reminder of the error " + errorNumber);
        }

        public void OnUpdateInstalling(Update update)
        {
            this.Show("that '" + update.Name + "' is installing");
        }

        public void OnUpdateInstalled(Update update)
        {
            this.Show("that '" + update.Name + "' is installed");
        }

        public void OnUpdateInstallationFailed(Update update)
        {
            this.Show("that '" + update.Name + "' failed to install");
        }

        public void OnAllUpdatesInstalled(Boolean errorsOccurred)
        {
            this.Show(errorsOccurred ? "that all updates are done, with errors" : "that all updates are installed");
        }

        public void Ping()
        {
        }

        public void ExitPushUI()
        {
            this.Show("the push UI closing");
            this.Exited.Set();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Returning null gives this remoted object an unlimited lease, so it stays reachable for
        /// the whole run; MarshalByRefObject's default gives a limited lease, after which the
        /// object is disconnected.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            return null;
        }
    }
}
