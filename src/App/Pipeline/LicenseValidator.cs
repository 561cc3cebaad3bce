/*
 * Reads a licence key and licensee name from an XML licence document, then decrypts the key with
 * AES and checks the decrypted fields against the caller's labels, step and licensee.
 * ReadLicenseFields produces the two strings that ValidateLicense consumes, and ValidateLicense
 * relies on AesCipher.DecryptString and StringHashing.ComputeHash. Validation reports failure only
 * by throwing, so a normal return means the licence was accepted.
 */
using System;
using System.IO;
using System.Xml;
using Localization;

namespace App.Pipeline {
    
    internal static class LicenseValidator {

        
        /// <summary>
        /// Every start element whose name matches the table string overwrites both values, so the
        /// last match in the document wins; if no element matches, both stay empty, and a missing
        /// attribute on a matching element yields null from the indexer.
        /// </summary>
        internal static (string licenceKey, string licensee) ReadLicenseFields(Stream licenceStream) {
            var licenceKey = string.Empty;
            var licensee = string.Empty;
            using (XmlReader reader = XmlReader.Create(licenceStream)) {
                while (reader.Read()) {
                    // MoveToContent skips whitespace, comments and processing instructions, so
                    // IsStartElement is tested on a content node.
                    reader.MoveToContent();
                    if ((reader.IsStartElement()) && (reader.Name == StringTable.GetString000())) {
                        licenceKey = reader[StringTable.GetString001()];
                        licensee = reader[StringTable.GetString002()];
                        continue;
                    }
                    continue;
                }
            }
            return (licenceKey, licensee);
        }

        /// <summary>
        /// The passphrase is used as the AES key, so its UTF-8 length must be a valid AES key size
        /// (16, 24 or 32 bytes) or decryption throws. The decrypted text must split into at least
        /// seven fields, and fields 0, 3 and 6 must parse, otherwise the parse exception propagates
        /// before any check runs.
        /// </summary>
        internal static void ValidateLicense(string passphrase, string licensee, string encryptedLicence, System.Collections.Generic.ICollection<string> labels, int step, int origin, DateTime releaseDate) {
            var trimChars = StringTable.GetString003().ToCharArray();
            var fields = System.Text.RegularExpressions.Regex.Split(AesCipher.DecryptString(encryptedLicence, passphrase).Trim(trimChars), StringTable.GetString004());
            DateTime.ParseExact(fields[0], StringTable.GetString005(), System.Globalization.CultureInfo.InvariantCulture);
            var label = fields[1];
            var licenceStep = int.Parse(fields[2]);
            int.Parse(fields[3]);
            var expiryDate = DateTime.ParseExact(fields[4], StringTable.GetString006(), System.Globalization.CultureInfo.InvariantCulture);
            var licenseeHash = uint.Parse(fields[5]);
            int.Parse(fields[6]);
            var valid = false;
            var expired = false;
            try {
                // All three conditions must hold: the label is in labels, the licensee's hash
                // equals field 5, and the step equals field 2. Expiry is compared against local
                // time.
                if (labels.Contains(label) && (StringHashing.ComputeHash(licensee) == licenseeHash) && (step == licenceStep)) {
                    valid = true;
                }
                if (DateTime.Now > expiryDate) {
                    expired = true;
                }
            }
            catch {
            }
            // Invalidity is checked first, so a licence that is both invalid and expired throws
            // the first message.
            if (!valid) {
                throw new Exception(StringTable.GetString007());
            }
            if (expired) {
                throw new Exception(StringTable.GetString008());
            }
        }

    }

    
    internal static class StringHashing {

        /// <summary>
        /// Starts at 23, and for each UTF-16 char multiplies by 31 and adds the char code; uint
        /// arithmetic wraps in the default unchecked context. Example: "A" (65) gives 23*31+65 =
        /// 778, and an empty string gives 23.
        /// </summary>
        public static uint ComputeHash(this string text) {
            var hash = 23u;
            var value = text;
            for (var index = 0; index < value.Length; index++) {
                char character = value[index];
                hash = (hash * 31) + character;
            }
            return hash;
        }

    }
    
    /// <summary>
    /// Derives the key from the UTF-8 bytes of the key string and uses the same vector in both
    /// directions. Aes.Create defaults to CBC with PKCS7 padding, and the string methods wrap the
    /// byte methods with UTF-8 and Base64.
    /// </summary>
    internal class AesCipher {

        public static byte[] Encrypt(byte[] data, string key) {
            using (var aes = System.Security.Cryptography.Aes.Create()) {
                using (var encryptor = aes.CreateEncryptor(System.Text.Encoding.UTF8.GetBytes(key), initVector)) {
                    return Transform(data, encryptor);
                }
            }
        }

        public static byte[] Decrypt(byte[] data, string key) {
            using (var aes = System.Security.Cryptography.Aes.Create()) {
                using (var decryptor = aes.CreateDecryptor(System.Text.Encoding.UTF8.GetBytes(key), initVector)) {
                    return Transform(data, decryptor);
                }
            }
        }

        /// <summary>
        /// The CryptoStream must be disposed before ToArray, because disposal writes the final
        /// padded block into output; MemoryStream.ToArray still works after the stream is closed.
        /// </summary>
        private static byte[] Transform(byte[] data, System.Security.Cryptography.ICryptoTransform transform) {
            var output = new MemoryStream();
            using (Stream cryptoStream = new System.Security.Cryptography.CryptoStream(output, transform, System.Security.Cryptography.CryptoStreamMode.Write)) {
                cryptoStream.Write(data, 0, data.Length);
            }
            return output.ToArray();
        }

        public static string EncryptString(string text, string key) {
            return Convert.ToBase64String(Encrypt(System.Text.Encoding.UTF8.GetBytes(text), key));
        }

        public static string DecryptString(string text, string key) {
            return System.Text.Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(text), key));
        }

        
        /// <summary>
        /// Shared by Encrypt and Decrypt, so text encrypted here decrypts only with the same
        /// vector.
        /// </summary>
        private static byte[] initVector = new byte[16];
    }
    
    internal class LicenseMarker {
    }
}
