/*
 * Stands in for the installer a PushManager is given. It keeps every update it is asked to install
 * or self-update, so a test can assert on them.
 */
using System;
using System.Collections.Generic;

using Torlalor.UpdateManager.UpdateModel;
using Torlalor.UpdateManager.UpdateProcess;

namespace PushLib.Tests
{
    // The installer that the service would hand in: it records what it is asked to install.
    internal sealed class RecordingInstaller : IUpdateInstaller
    {
        public List<Update> Installed { get; private set; }
        public List<Update> SelfUpdates { get; private set; }
        public UpdateResult Result { get; set; }
        public Action<Update> OnInstall { get; set; }

        public RecordingInstaller()
        {
            this.Installed = new List<Update>();
            this.SelfUpdates = new List<Update>();
        }

        /// <summary>
        /// Records the update, runs OnInstall, then reports Result both as the return value and as
        /// its integer code. Result is the enum's zero value until a test sets it.
        /// </summary>
        public UpdateResult InstallUpdate(Update update, out Int32 returnCode)
        {
            this.Installed.Add(update);
            if (this.OnInstall != null)
            {
                this.OnInstall(update);
            }
            returnCode = (Int32)this.Result;
            return this.Result;
        }

        /// <summary>
        /// Reports success without starting anything.
        /// </summary>
        public Boolean StartSelfUpdate(Update update, Int32 millisecondsTimeout)
        {
            this.SelfUpdates.Add(update);
            return true;
        }
    }
}
