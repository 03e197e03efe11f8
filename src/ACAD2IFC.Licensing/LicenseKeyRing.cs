using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace ACAD2IFC.Licensing
{
    /// <summary>
    /// The public keys a build trusts, by key id. A licence is signed with RSA over SHA-256
    /// (PKCS#1 v1.5).
    /// </summary>
    public sealed class LicenseKeyRing
    {
        private readonly Dictionary<string, RSAParameters> _keys;

        public LicenseKeyRing(IDictionary<string, RSAParameters> keys)
        {
            // The dictionary is copied. Key ids are compared ordinally, so they are
            // case-sensitive, unlike the field names.
            _keys = new Dictionary<string, RSAParameters>(keys, StringComparer.Ordinal);
        }

        /// <summary>The keys this build trusts. The vendor's public keys are not part of this
        /// source, so it trusts none and every licence file is refused.</summary>
        public static LicenseKeyRing Embedded { get; } =
            new LicenseKeyRing(new Dictionary<string, RSAParameters>());

        public bool Contains(string kid) => _keys.ContainsKey(kid);

        public bool Verify(string kid, byte[] data, byte[] signature)
        {
            // An unknown key id gives false, not an exception.
            if (!_keys.TryGetValue(kid, out var key)) return false;
            using var rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(key);
            try
            {
                // A malformed key or signature throws CryptographicException, which is turned into
                // false.
                return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }
}
