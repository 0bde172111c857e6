using System;
using System.Security.Cryptography;
using System.Text;

namespace CyreNia.Generate {

    /// <summary>Stores the API key in Settings protected to the Windows account with the Data Protection API, so the settings hold ciphertext bound to this account on this machine. The key is never written in plaintext. An unreadable value (another machine, a changed account) reads as no key.</summary>
    public static class ApiKeyStore {

        /// <summary>
        /// These bytes go into both Protect and Unprotect; changing them leaves every stored key
        /// unreadable, and an unreadable key loads as no key.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Contours CNTRS-157 API key");

        public static bool HasKey {
            get {
                return !string.IsNullOrEmpty(Load());
            }
        }

        public static string Load() {
            return Unprotect(Properties.Settings.Default.AiApiKey);
        }

        public static void Store(string key) {
            Properties.Settings.Default.AiApiKey = Protect(key);
        }

        internal static string Protect(string key) {
            // A null or whitespace-only key is stored as empty, which Unprotect reads as null, so
            // HasKey turns false.
            key = (key ?? "").Trim();
            if (key.Length == 0) {
                return "";
            }
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key), Entropy, DataProtectionScope.CurrentUser));
        }

        internal static string Unprotect(string stored) {
            if (string.IsNullOrEmpty(stored)) {
                return null;
            }
            try {
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            } catch (FormatException) {
                return null;
            } catch (CryptographicException) {
                return null;
            }
        }
    }
}
