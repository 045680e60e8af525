/*
 * Holds the key arithmetic: CalculateKeyC derives a hex HMAC from key B and license key A,
 * DeriveZipKey hashes A, B and C into a 32-byte AES key, and DecryptStream uses such a key to turn
 * an IV-prefixed AES-CBC stream into plain bytes. ValidateKeyBStructure separately checks that key
 * B decodes to an email-bound, recently stamped payload.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ixmeVex.Updater.Services
{
    public static class CryptoService
    {
        /// <summary>
        /// Returns false for every malformed input instead of throwing; any parsing exception is
        /// caught below.
        /// </summary>
        public static bool ValidateKeyBStructure(string keyB, string expectedEmail)
        {
            if (string.IsNullOrWhiteSpace(keyB))
            {
                return false;
            }

            try
            {
                // Key B arrives as base64url: '-' and '_' map back to '+' and '/', and padding is
                // restored, so a 22-character key gains '==' and becomes 24. A length with
                // remainder 1 gets no padding and fails in FromBase64String.
                string base64 = keyB.Trim().Replace('-', '+').Replace('_', '/');
                int pad = base64.Length % 4;
                if (pad == 2) base64 += "==";
                else if (pad == 3) base64 += "=";

                byte[] rawBytes = Convert.FromBase64String(base64);
                string rawString = Encoding.UTF8.GetString(rawBytes);

                // The signature follows the last dot, so dots inside the payload stay part of it;
                // only its non-blankness is checked here.
                int lastDot = rawString.LastIndexOf('.');
                if (lastDot < 0)
                {
                    return false;
                }

                string payload = rawString.Substring(0, lastDot);
                string signature = rawString.Substring(lastDot + 1);

                if (string.IsNullOrWhiteSpace(payload) || string.IsNullOrWhiteSpace(signature))
                {
                    return false;
                }

                // Payload fields are pipe-separated: email first, timestamp second, and at least
                // one more field must exist.
                string[] payloadParts = payload.Split('|');
                if (payloadParts.Length < 3)
                {
                    return false;
                }

                string emailFromKey = payloadParts[0].Trim();
                if (!string.Equals(emailFromKey, expectedEmail.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                string timestampStr = payloadParts[1];
                // A numeric timestamp must lie within 3600 seconds of now in either direction, so
                // a key stamped 3601 seconds ago fails; a non-numeric second field skips this
                // check.
                if (long.TryParse(timestampStr, out long createdTs))
                {
                    long currentTs = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    if (Math.Abs(currentTs - createdTs) > 3600)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Key C is HMAC-SHA256 of key B keyed by key A, written as lowercase hex, so 32 hash bytes
        /// become 64 characters. Both inputs are trimmed, so surrounding spaces do not change the
        /// result.
        /// </summary>
        public static string CalculateKeyC(string keyB, string keyA)
        {
            byte[] secretBytes = Encoding.UTF8.GetBytes(keyA.Trim());
            byte[] payloadBytes = Encoding.UTF8.GetBytes(keyB.Trim());

            using (var hmac = new HMACSHA256(secretBytes))
            {
                byte[] hashBytes = hmac.ComputeHash(payloadBytes);
                var sb = new StringBuilder(hashBytes.Length * 2);
                foreach (byte b in hashBytes)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Joins the three trimmed keys with colons and hashes the UTF-8 text, giving exactly 32
        /// bytes, matching the 256-bit key size DecryptStream sets.
        /// </summary>
        public static byte[] DeriveZipKey(string keyA, string keyB, string keyC)
        {
            string combined = keyA.Trim() + ":" + keyB.Trim() + ":" + keyC.Trim();
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(combined));
            }
        }

        public static void DecryptStream(Stream encryptedInput, Stream plainOutput, byte[] aesKey)
        {
            // The first 16 bytes of the input are the IV; the loop keeps reading because a stream
            // may return fewer bytes than requested, and it throws if the stream ends first.
            byte[] iv = new byte[16];
            int bytesRead = 0;
            while (bytesRead < 16)
            {
                int r = encryptedInput.Read(iv, bytesRead, 16 - bytesRead);
                if (r <= 0)
                {
                    throw new InvalidOperationException("Encrypted stream is too short or missing IV header.");
                }
                bytesRead += r;
            }

            using (var aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = aesKey;
                aes.IV = iv;

                // Disposing the CryptoStream also disposes encryptedInput, so that stream is
                // closed when this returns; plainOutput is left open.
                using (var decryptor = aes.CreateDecryptor())
                using (var cryptoStream = new CryptoStream(encryptedInput, decryptor, CryptoStreamMode.Read))
                {
                    byte[] buffer = new byte[65536]; // 64KB buffer
                    int read;
                    while ((read = cryptoStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        plainOutput.Write(buffer, 0, read);
                    }
                }
            }
        }
    }
}
