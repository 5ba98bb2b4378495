// Stands in for the code's hidden string table, whose text is not ours to know: each entry answers a
// placeholder made from its number alone.
using System;
using System.Globalization;

namespace Torlalor.UpdateManager.Utilities
{
    public static class StringResources
    {
        public static class Entries
        {
            public static String nFi63yeK2c(Int32 index)
            {
                return "#" + index.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
