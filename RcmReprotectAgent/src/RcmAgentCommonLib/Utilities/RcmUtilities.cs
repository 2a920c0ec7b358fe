using System;
using System.Security.Cryptography;

namespace RcmAgentCommonLib.Utilities
{
    public static class RcmUtilities
    {
        /// <summary>
        /// Base64 of the hash of count bytes of buffer from offset.
        /// </summary>
        public static string ComputeHash(HashAlgorithm algorithm, byte[] buffer, int offset, int count)
        {
            return Convert.ToBase64String(algorithm.ComputeHash(buffer, offset, count));
        }
    }
}
