// Stands in for the SharpBITS library and the Windows BITS service, which these machines lack.
namespace SharpBits.Base
{
    public enum ProxyUsage
    {
        NoProxy,
        Override,
        AutoDetect
    }
}
