/*
 * Serializable record of one update file: its name, location, size and three hash strings.
 */
using System;

namespace Torlalor.UpdateManager.UpdateModel
{
    [Serializable]
    public class FileInformation
    {
        public String FileName { get; set; }
        public String Location { get; set; }
        public Int64 Size { get; set; }
        public String MD5Hash { get; set; }
        public String SHA1Hash { get; set; }
        public String SHA2Hash { get; set; }
    }
}
