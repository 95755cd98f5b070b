/*
 * Encrypts a text under a secret and reverses it, with keys derived from the secret by PBKDF2. The
 * stored layout is two format bytes, a 16-byte salt, a 16-byte IV, the cipher text and a 32-byte
 * tag. Encrypt and Decrypt share only this layout and DeriveKeys, so the same secret must be
 * passed to both. A null or empty text gives an empty string both ways.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MibeRen.ADUserMgmt.Service
{
    /// <summary>
    /// Authenticated encryption of short texts: AES-256-CBC with PKCS7, then an HMAC-SHA256 over
    /// the header and the cipher text. The header holds the AeCipher and AeMac bytes, the salt the
    /// keys are derived with and the IV; the whole is Base64.
    /// </summary>
    public class Crypto
    {
        private const int SaltSize = 16;
        private const int IvSize = 16;
        private const int KeySize = 32;
        private const int Iterations = 10000;
        /// <summary>
        /// 2 + 16 + 16 = 34 bytes come before the cipher text.
        /// </summary>
        private const int HeaderSize = 2 + SaltSize + IvSize;

        public string Encrypt(string text, string secret)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            using var aes = Aes.Create();
            // A fresh salt and IV on every call make two encryptions of the same text under the
            // same secret differ, yet both decrypt.
            byte[] salt = new byte[SaltSize];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
            DeriveKeys(secret, salt, out byte[] cipherKey, out byte[] macKey);
            aes.Key = cipherKey;
            aes.GenerateIV();
            using var stream = new MemoryStream();
            stream.WriteByte((byte)AeCipher.Aes256CbcPkcs7);
            stream.WriteByte((byte)AeMac.HMACSHA256);
            stream.Write(salt, 0, salt.Length);
            stream.Write(aes.IV, 0, aes.IV.Length);
            byte[] plain = Encoding.UTF8.GetBytes(text);
            using (var encryptor = aes.CreateEncryptor())
            {
                byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                stream.Write(cipher, 0, cipher.Length);
            }
            using var hmac = new HMACSHA256(macKey);
            // The tag covers every byte written so far, both the header and the cipher text, and
            // is appended last.
            byte[] tag = hmac.ComputeHash(stream.ToArray());
            stream.Write(tag, 0, tag.Length);
            // A 5-byte UTF-8 text pads to one 16-byte block: 34 + 16 + 32 = 82 bytes, which gives
            // 112 Base64 characters.
            return Convert.ToBase64String(stream.ToArray());
        }

        /// <summary>
        /// Throws, and gives no plain text, for a wrong secret or an altered text.
        /// </summary>
        public string Decrypt(string text, string secret)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            byte[] data = Convert.FromBase64String(text);
            // 66 bytes is the header plus the tag.
            if (data.Length < HeaderSize + 32 || data[0] != (byte)AeCipher.Aes256CbcPkcs7 || data[1] != (byte)AeMac.HMACSHA256)
            {
                throw new CryptographicException("Unknown cipher text format");
            }
            byte[] salt = data.Skip(2).Take(SaltSize).ToArray();
            DeriveKeys(secret, salt, out byte[] cipherKey, out byte[] macKey);
            // signedLength is everything but the trailing 32 tag bytes.
            int signedLength = data.Length - 32;
            using (var hmac = new HMACSHA256(macKey))
            {
                byte[] expected = hmac.ComputeHash(data, 0, signedLength);
                // The XOR results of all 32 bytes are OR-ed together with no early exit, so the
                // time taken does not depend on where the first mismatch lies.
                int difference = 0;
                for (int i = 0; i < expected.Length; i++)
                {
                    difference |= expected[i] ^ data[signedLength + i];
                }
                if (difference != 0)
                {
                    throw new CryptographicException("The text was altered or the secret is wrong");
                }
            }
            using var aes = Aes.Create();
            aes.Key = cipherKey;
            // The IV sits right after the two format bytes and the salt, at bytes 18 to 33.
            aes.IV = data.Skip(2 + SaltSize).Take(IvSize).ToArray();
            using var decryptor = aes.CreateDecryptor();
            // Only the bytes between the header and the tag are decrypted; the PKCS7 padding is
            // removed here, and a wrong key that somehow passed the tag check would throw here.
            byte[] plain = decryptor.TransformFinalBlock(data, HeaderSize, signedLength - HeaderSize);
            return Encoding.UTF8.GetString(plain);
        }

        /// <summary>
        /// One PBKDF2 stream (the HMAC-SHA1 default of this constructor) gives 64 bytes: the first
        /// 32 are the AES key and the next 32 the HMAC key. Both methods rely on this order.
        /// </summary>
        private static void DeriveKeys(string secret, byte[] salt, out byte[] cipherKey, out byte[] macKey)
        {
            using var derive = new Rfc2898DeriveBytes(secret, salt, Iterations);
            cipherKey = derive.GetBytes(KeySize);
            macKey = derive.GetBytes(KeySize);
        }
    }
}
