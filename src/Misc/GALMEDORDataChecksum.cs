/*
 * Hashes a GALMEDORData's bytes with MD5 or SHA-256 and returns the digest as a new GALMEDORData,
 * or as a string through its ToString; a null input gives null at each step.
 */
using System.Security.Cryptography;

namespace GALMEDOR.Misc
{
    public static class GALMEDORDataChecksum
    {
        private static GALMEDORData Digest(GALMEDORData data, Algorithm algorithm)
        {
            if (data == null)
            {
                return null;
            }

            // Any value other than Algorithm.MD5 selects SHA-256, and the hasher is disposed once
            // the digest has been copied out.
            using (HashAlgorithm hasher = algorithm == Algorithm.MD5 ? (HashAlgorithm)System.Security.Cryptography.MD5.Create() : System.Security.Cryptography.SHA256.Create())
            {
                // Only the first data.Length bytes of Bytes are hashed.
                var hash = hasher.ComputeHash(data.Bytes, 0, data.Length);
                // The digest is exactly as long as the hash: 16 bytes for MD5, 32 for SHA-256.
                var digest = new GALMEDORData(hash.Length, GALMEDORData.DataAllocationStyle.Length);

                hash.CopyTo(digest.Bytes, 0);

                return digest;
            }
        }

        public static GALMEDORData SHA256(GALMEDORData data)
        {
            return Digest(data, Algorithm.SHA256);
        }

        public static GALMEDORData MD5(GALMEDORData data)
        {
            return Digest(data, Algorithm.MD5);
        }

        public static string MD5String(GALMEDORData data)
        {
            var digest = MD5(data);

            if (digest == null)
            {
                return null;
            }

            return digest.ToString();
        }
    }
}
