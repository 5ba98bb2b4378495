/*
 * Proxy choice, counted from 0: none, system proxy or custom proxy.
 */
namespace Torlalor.UpdateManager.UpdateProcess
{
    public enum ProxyMode
    {
        NONE,
        SYSTEMPROXY,
        CUSTOMPROXY
    }
}
