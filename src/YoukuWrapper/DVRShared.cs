/*
 * Gives MD5 digests of a file, read through its stream, or of a byte array, as lowercase hex
 * strings, and the current Unix time in seconds as a string.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace YoukuWrapper
{
    static class DVRShared
    {
        public static string checksumMd5file(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            using (MD5 md5 = MD5.Create())
            {
                return toHex(md5.ComputeHash(fs));
            }
        }

        public static string checksumMd5data(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return toHex(md5.ComputeHash(data));
            }
        }

        /// <summary>
        /// Unix time in seconds, as a string: getSign casts every value to string.
        /// </summary>
        public static string GetTimeStamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        }

        private static string toHex(byte[] hash)
        {
            // BitConverter writes each byte as two uppercase hex digits joined by dashes, so bytes
            // 0xAB, 0x01 give "AB-01", which is returned as "ab01"; an MD5 hash therefore becomes
            // 32 characters.
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }
}
