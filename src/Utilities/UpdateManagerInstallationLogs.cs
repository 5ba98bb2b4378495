/*
 * Appends one CSV line per call to installLogs.csv inside the folder named by the UpdateServer
 * setting: a timestamp, the machine name, the product, the update name and the version in quotes,
 * then the result and the three flags. Any exception, including one caused by a missing setting,
 * is logged locally through Logger and not rethrown.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;

using Torlalor.UpdateManager.UpdateModel;

namespace Torlalor.UpdateManager.Utilities
{
    public class UpdateManagerInstallationLogs
    {
        public void WriteInstallationLogsOnServer(Update update, String productName, Boolean autoInstall, Boolean pushInstall, Boolean downloadDestroyed)
        {
            try
            {
                File.AppendAllText(Path.Combine(ConfigurationManager.AppSettings["UpdateServer"], "installLogs.csv"), String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss},\"{1}\",\"{2}\",\"{3}\",\"{4}\",{5},{6},{7},{8}{9}", DateTime.Now, Environment.MachineName, productName, update.Name, update.VersionToBeInstalled, update.UpdateResult, autoInstall, pushInstall, downloadDestroyed, Environment.NewLine));
            }
            catch (Exception exception)
            {
                // the server's log is not worth failing an installation for
                Logger.DefaultInstance.TryLog(this, exception);
            }
        }
    }
}
