using System;

namespace Torlalor.UpdateManager.Remoting
{
    public static class RemotingProvider
    {
        public const String PortName = "TorlalorPushApp";

        public static T GetProvider<T>()
        {
            return (T)Activator.GetObject(typeof(T), String.Concat("ipc://", PortName, "/", typeof(T).Name));
        }

        public static Boolean IsPushAppRunning()
        {
            try
            {
                // Getting the proxy contacts no one; only this call shows the PushApp answers, and
                // any failure means not running.
                GetProvider<IPushApp>().Ping();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
