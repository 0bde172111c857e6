namespace CyreNia.Updates
{
    /// <summary>
    /// Сличает подпись manifest'а открытым ключом RSA (SHA-256, PKCS#1). Подписываемое —
    /// байты <c>version.json</c> как есть: нормализовать нечего и нечему разойтись.
    /// </summary>
    public static class UpdateSignature
    {
        /// <summary>Подпись сходится с manifest'ом и этим ключом. На неполадке —
        /// всегда false: сломанный и не настоящий manifest — один итог.</summary>
        public static bool Verify(byte[] manifest, string signatureText, string publicKeyXml)
        {
            // Missing input returns false instead of throwing, so callers have a single failure
            // result.
            if (manifest == null) return false;
            if (string.IsNullOrWhiteSpace(signatureText)) return false;
            if (string.IsNullOrWhiteSpace(publicKeyXml)) return false;
            byte[] signature;
            // Trim allows a signature file with surrounding whitespace or a trailing newline. Text
            // that isn't Base64 counts as not verified.
            try { signature = System.Convert.FromBase64String(signatureText.Trim()); }
            catch (System.FormatException) { return false; }
            try
            {
                using (var rsa = new System.Security.Cryptography.RSACng())
                {
                    rsa.FromXmlString(publicKeyXml);
                    // The scheme is RSA with SHA-256 and PKCS#1 v1.5 padding, and it must match
                    // Sign exactly.
                    return rsa.VerifyData(manifest, signature,
                        System.Security.Cryptography.HashAlgorithmName.SHA256,
                        System.Security.Cryptography.RSASignaturePadding.Pkcs1);
                }
            }
            catch (System.Security.Cryptography.CryptographicException) { return false; }
        }

        /// <summary>Подписывает закрытым ключом; возвращает подпись в Base64.</summary>
        public static string Sign(byte[] manifest, string privateKeyXml)
        {
            // Unlike Verify, this catches nothing. A bad key or null input surfaces as an
            // exception.
            using (var rsa = new System.Security.Cryptography.RSACng())
            {
                rsa.FromXmlString(privateKeyXml);
                return System.Convert.ToBase64String(
                    rsa.SignData(manifest, System.Security.Cryptography.HashAlgorithmName.SHA256,
                        System.Security.Cryptography.RSASignaturePadding.Pkcs1));
            }
        }

        /// <summary>Байты текста в UTF-8 без BOM.</summary>
        public static byte[] Bytes(string text)
        {
            return new System.Text.UTF8Encoding(false).GetBytes(text);
        }
    }
}
