/*
 * Hashes a file's contents with SHA-256, a member of the SHA-2 family, and returns the 32-byte
 * digest as 64 lowercase hex digits without dashes.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Torlalor.UpdateManager.Utilities
{
    public sealed class SHA2Generator
    {
        public static readonly SHA2Generator DefaultInstance = new SHA2Generator();

        public String GenerateSHA2Hash(String filePath)
        {
            using (SHA256 algorithm = SHA256.Create())
            using (FileStream stream = File.OpenRead(filePath))
            {
                return BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", String.Empty).ToLowerInvariant();
            }
        }
    }
}
