/*
 * Serializable proxy address with a user name and password.
 */
using System;

namespace Torlalor.UpdateManager.UpdateProcess
{
    [Serializable]
    public class ProxyInfo
    {
        public String Address { get; set; }
        public String Username { get; set; }
        public String Password { get; set; }
    }
}
