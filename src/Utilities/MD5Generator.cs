/*
 * Hashes a file's contents with MD5, read as a stream, and returns 32 lowercase hex digits, so
 * BitConverter's "9E-10" form becomes "9e10". A missing file throws from File.OpenRead.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Torlalor.UpdateManager.Utilities
{
    public sealed class MD5Generator
    {
        public static readonly MD5Generator DefaultInstance = new MD5Generator();

        public String GenerateMD5Hash(String filePath)
        {
            using (MD5 algorithm = MD5.Create())
            using (FileStream stream = File.OpenRead(filePath))
            {
                return BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", String.Empty).ToLowerInvariant();
            }
        }
    }
}
