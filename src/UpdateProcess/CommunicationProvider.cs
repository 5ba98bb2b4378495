/*
 * Process-wide proxy settings; until they are set, ProxyMode is NONE and Proxy is null.
 */
namespace Torlalor.UpdateManager.UpdateProcess
{
    public static class CommunicationProvider
    {
        public static ProxyMode ProxyMode { get; set; }
        public static ProxyInfo Proxy { get; set; }
    }
}
