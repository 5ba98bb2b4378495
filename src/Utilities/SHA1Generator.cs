/*
 * Hashes a file's contents with SHA-1 and returns the 20-byte digest as 40 lowercase hex digits,
 * with the dashes that BitConverter puts between bytes removed.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Torlalor.UpdateManager.Utilities
{
    public sealed class SHA1Generator
    {
        public static readonly SHA1Generator DefaultInstance = new SHA1Generator();

        public String GenerateSHA1Hash(String filePath)
        {
            using (SHA1 algorithm = SHA1.Create())
            using (FileStream stream = File.OpenRead(filePath))
            {
                return BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", String.Empty).ToLowerInvariant();
            }
        }
    }
}
