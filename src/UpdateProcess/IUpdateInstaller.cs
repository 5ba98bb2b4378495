/*
 * Contract for installing an update with a result and a return code, and for starting a self
 * update.
 */
using System;

using Torlalor.UpdateManager.UpdateModel;

namespace Torlalor.UpdateManager.UpdateProcess
{
    public interface IUpdateInstaller
    {
        UpdateResult InstallUpdate(Update update, out Int32 returnCode);
        Boolean StartSelfUpdate(Update update, Int32 millisecondsTimeout);
    }
}
