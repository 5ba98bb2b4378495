// Stands in for the SharpBITS library and the Windows BITS service, which these machines lack.
namespace SharpBits.Base
{
    public enum JobState
    {
        Queued,
        Connecting,
        Transferring,
        Suspended,
        Error,
        TransientError,
        Transferred,
        Acknowledged,
        Cancelled
    }
}
