/*
 * Appends one line per call to InstallationHistory.csv in DataDirectory, creating the folder
 * first: a timestamp, then the product name, update name and version in quotes, then UpdateResult
 * by name, such as Failed, and the two flags as True or False.
 */
using System;
using System.Globalization;
using System.IO;

using Torlalor.UpdateManager.UpdateModel;

namespace Torlalor.UpdateManager.Utilities
{
    public class CsvWriter
    {
        public void WriteInstallationHistory(Update update, String productName, Boolean autoInstall, Boolean pushInstall)
        {
            Directory.CreateDirectory(UpdateManagerConstants.DataDirectory);
            File.AppendAllText(Path.Combine(UpdateManagerConstants.DataDirectory, "InstallationHistory.csv"), String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss},\"{1}\",\"{2}\",\"{3}\",{4},{5},{6}{7}", DateTime.Now, productName, update.Name, update.VersionToBeInstalled, update.UpdateResult, autoInstall, pushInstall, Environment.NewLine));
        }
    }
}
