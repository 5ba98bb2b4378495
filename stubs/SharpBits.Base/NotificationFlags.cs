// Stands in for the SharpBITS library and the Windows BITS service, which these machines lack.
using System;

namespace SharpBits.Base
{
    [Flags]
    public enum NotificationFlags
    {
        JobTransferred = 1,
        JobErrorOccured = 2
    }
}
