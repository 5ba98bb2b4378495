// Stands in for the SharpBITS library and the Windows BITS service, which these machines lack.
using System;

namespace SharpBits.Base
{
    public class JobNotificationEventArgs : EventArgs
    {
    }
}
