// Stands in for the SharpBITS library and the Windows BITS service, which these machines lack.
using System;

namespace SharpBits.Base
{
    public class ProxySettings
    {
        public ProxyUsage ProxyUsage { get; set; }
        public String ProxyList { get; set; }

        public void Update()
        {
            // the job reads its settings when it transfers, so there is nothing left to apply
        }
    }
}
