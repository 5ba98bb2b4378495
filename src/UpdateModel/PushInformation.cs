/*
 * Per-update push settings. A new instance has PostponeLimit set to UnlimitedPostponement (-1) and
 * ForceAfterDate set to DateTime.MaxValue, while the three flags start false; NoPostponeAllowed is
 * 0.
 */
using System;

namespace Torlalor.UpdateManager.UpdateModel
{
    [Serializable]
    public class PushInformation
    {
        public const Int32 NoPostponeAllowed = 0;
        public const Int32 UnlimitedPostponement = -1;
        public static readonly DateTime UnlimitedForceAfterDate = DateTime.MaxValue;

        public Boolean NotifyUser { get; set; }
        public Boolean PushOnly { get; set; }
        public Boolean CompletelySilent { get; set; }
        public Int32 PostponeLimit { get; set; }
        public DateTime ForceAfterDate { get; set; }

        public PushInformation()
        {
            this.PostponeLimit = UnlimitedPostponement;
            this.ForceAfterDate = UnlimitedForceAfterDate;
        }
    }
}
