// Stands in for the SharpBITS library and the Windows BITS service, which these machines lack.
using System;

namespace SharpBits.Base
{
    public class BitsCredentials
    {
        public String UserName { get; set; }
        public String Password { get; set; }
        public AuthenticationTarget AuthenticationTarget { get; set; }
        public AuthenticationScheme AuthenticationScheme { get; set; }
    }
}
