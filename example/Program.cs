/*
 * Runs one push cycle: it wraps ExampleInstaller in a PushManager, wires its events either to
 * console lines or to launching the PushApp with the full update-server path, calls Initialize and
 * then Process, prints the returned delay and disposes the manager.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;

using Torlalor.UpdateManager.PushLib;

namespace Torlalor.UpdateManager.Example
{
    // Does the Update Manager service's part once: one push cycle against the PushApp stand-in.
    public static class Program
    {
        public static void Main()
        {
            using (PushManager manager = new PushManager(new ExampleInstaller()))
            {
                // Quoting keeps a path containing spaces as one argument.
                manager.PusAppLaunchRequested += (sender, e) => Process.Start(Path.GetFullPath(ConfigurationManager.AppSettings["PushApp"]), "\"" + Path.GetFullPath(ConfigurationManager.AppSettings["UpdateServer"]) + "\"");
                manager.PushDelayRequested += (sender, e) => Console.WriteLine("Service: the push is delayed by " + e.Delay);
                manager.PushAttemptFail += (sender, e) => Console.WriteLine("Service: the push attempt failed");

                manager.Initialize();
                TimeSpan pushFrequency = manager.Process();
                Console.WriteLine("Service: the next push cycle is due in " + pushFrequency);
            }
        }
    }
}
