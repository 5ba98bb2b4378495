/*
 * Shared paths and values: DataDirectory is Torlalor\UpdateManager under the common application
 * data folder, DownloadDirectory is its Downloads subfolder, which Update.LocalDirectory extends
 * by UpdateId, and UndefinedPushFrequency is zero.
 */
using System;
using System.IO;

namespace Torlalor.UpdateManager.Utilities
{
    public static class UpdateManagerConstants
    {
        public static readonly TimeSpan UndefinedPushFrequency = TimeSpan.Zero;
        public static readonly String DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torlalor", "UpdateManager");
        public static readonly String DownloadDirectory = Path.Combine(DataDirectory, "Downloads");
        public const String NAFileVersion = "N/A";
        public const String NoFileVersion = "No version";
        public const Int32 TimeStamp = 1000;
        public const String TorlalorUpdateManagerTitle = "Torlalor Update Manager";
    }
}
