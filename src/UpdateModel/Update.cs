using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Torlalor.UpdateManager.Utilities;

namespace Torlalor.UpdateManager.UpdateModel
{
    [Serializable]
    public class Update
    {
        public String UpdateId { get; set; }
        public String Name { get; set; }
        public String ProductId { get; set; }
        public ProductTypes Product { get; set; }
        public UpdateType Type { get; set; }
        public UpdateLocation UpdateLocation { get; set; }
        public Boolean IsOnNetworkDrive { get; set; }
        public List<FileInformation> Files { get; set; }
        public PushInformation PushInformation { get; set; }
        public List<Update> Prerequisites { get; set; }
        public List<String> PrerequisitesId { get; set; }
        public Boolean IsPrerequisite { get; set; }
        public String VersionToBeInstalled { get; set; }
        public UpdateResult UpdateResult { get; set; }
        public String MinimumOSVersion { get; set; }

        public Update()
        {
            this.Files = new List<FileInformation>();
            this.PushInformation = new PushInformation();
            this.Prerequisites = new List<Update>();
            this.PrerequisitesId = new List<String>();
        }

        public Int64 Size
        {
            get { return this.Files.Sum(file => file.Size); }
        }

        public FileInformation PrimaryFile
        {
            // Throws ArgumentOutOfRangeException when Files is empty.
            get { return this.Files[0]; }
        }

        public String LocalDirectory
        {
            get { return Path.Combine(UpdateManagerConstants.DownloadDirectory, this.UpdateId) + Path.DirectorySeparatorChar; }
        }

        public virtual void OnInstalling()
        {
        }

        public virtual void OnInstalled()
        {
        }

        public override Boolean Equals(Object obj)
        {
            Update update = obj as Update;
            // Updates with the same UpdateId are equal even if every other field differs, and two
            // null ids also count as equal.
            return update != null && update.UpdateId == this.UpdateId;
        }

        public override Int32 GetHashCode()
        {
            return this.UpdateId == null ? 0 : this.UpdateId.GetHashCode();
        }
    }
}
