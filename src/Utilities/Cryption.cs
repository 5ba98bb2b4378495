/*
 * XORs each character with key, so applying Crypt twice with the same key restores the text.
 */
using System;
using System.Linq;

namespace Torlalor.UpdateManager.Utilities
{
    public static class Cryption
    {
        public static String Crypt(String text, Int32 key)
        {
            return new String(text.Select(character => (Char)(character ^ key)).ToArray());
        }
    }
}
