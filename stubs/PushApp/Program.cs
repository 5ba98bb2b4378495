// Stands in for the PushApp, the program in the user's session, and for the update server behind it.
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;

using Torlalor.UpdateManager.Remoting;

namespace Torlalor.UpdateManager.PushApp
{
    public static class Program
    {
        public static void Main(String[] args)
        {
            StandInPushApp pushApp = new StandInPushApp(args[0]);
            ChannelServices.RegisterChannel(new IpcServerChannel(RemotingProvider.PortName), false);
            RemotingServices.Marshal(pushApp, typeof(IPushApp).Name);
            Console.WriteLine("PushApp: serving the update server folder " + args[0]);

            pushApp.Exited.WaitOne();
            // let the Update Manager's last calls return before the process ends
            Thread.Sleep(1000);
        }
    }
}
