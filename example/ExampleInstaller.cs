/*
 * Installs one downloaded update in one of two ways, chosen by its runtime type: an
 * ExecutableUpdate is run from its download folder and awaited, while any other update has every
 * file copied, overwriting, into the folder named by the InstallDirectory setting. Paths are built
 * by appending file names to Update.LocalDirectory, which already ends in a separator. A self
 * update is only launched, never awaited.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;

using Torlalor.UpdateManager.UpdateModel;
using Torlalor.UpdateManager.UpdateProcess;

namespace Torlalor.UpdateManager.Example
{
    // The installer that the service hands to PushManager.
    public sealed class ExampleInstaller : IUpdateInstaller
    {
        public UpdateResult InstallUpdate(Update update, out Int32 returnCode)
        {
            returnCode = 0;
            if (update is ExecutableUpdate)
            {
                using (Process process = Process.Start(update.LocalDirectory + update.PrimaryFile.FileName))
                {
                    process.WaitForExit();
                    returnCode = process.ExitCode;
                }
            }
            else
            {
                String installDirectory = Path.GetFullPath(ConfigurationManager.AppSettings["InstallDirectory"]);
                Directory.CreateDirectory(installDirectory);
                foreach (FileInformation file in update.Files)
                {
                    File.Copy(update.LocalDirectory + file.FileName, Path.Combine(installDirectory, file.FileName), true);
                }
            }
            Console.WriteLine("Service: installed '{0}', return code {1}", update.Name, returnCode);
            // Exit code 0 maps to Unknown and anything else to Failed; a file-copy install leaves
            // returnCode at 0, so it reports Unknown.
            return returnCode == 0 ? UpdateResult.Unknown : UpdateResult.Failed;
        }

        public Boolean StartSelfUpdate(Update update, Int32 millisecondsTimeout)
        {
            Boolean started = Process.Start(update.LocalDirectory + update.PrimaryFile.FileName) != null;
            Console.WriteLine("Service: the self update '{0}' started: {1}", update.Name, started);
            return started;
        }
    }
}
