/*
 * Encrypts and decrypts text with AES-256 in CBC mode, using a key built from a password and an
 * 8-byte random salt. encrypt gets key and IV from getKeyWithPassword, which chains md5 digests,
 * then returns Base64 of the ASCII header "Salted__", the salt and the ciphertext. decrypt reads
 * the salt back from bytes 8 to 15 and repeats the same derivation. The zendafen pair swaps '/',
 * '+' and newlines for three-character tokens and back, and insertNextLine breaks text into
 * 64-character lines. Both crypto methods return "" on null, empty or failing input instead of
 * throwing.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace CommonClass
{
    public class AESCryptHelper
    {
        /// <summary>
        /// Undoes zendafenEncoder token for token, so decoding an encoded string restores '/', '+'
        /// and '\n'.
        /// </summary>
        public static String zendafenDecoder(String encStr)
        {
            return encStr.Replace("x=x", "/").Replace("c=c", "+").Replace("v=v", "\n");
        }

        public static String zendafenEncoder(String encStr)
        {
            return encStr.Replace("/", "x=x").Replace("+", "c=c").Replace("\n", "v=v");
        }

        /// <summary>
        /// Returns the 16-byte MD5 digest of input.
        /// </summary>
        public static byte[] md5(byte[] input)
        {
            var ss = MD5.Create().ComputeHash(input);
            return ss;
        }

        /// <summary>
        /// Builds 48 bytes as D1 = MD5(password||salt), D2 = MD5(D1||password||salt) and D3 =
        /// MD5(D2||password||salt), then takes the first 32 as the key and the last 16 as the IV,
        /// so the same password and salt always give the same pair.
        /// </summary>
        public static Dictionary<string, byte[]> getKeyWithPassword(byte[] password, byte[] salt)
        {
            Dictionary<string, byte[]> keyiv = new Dictionary<string, byte[]>();
            int kL = 32;
            int vL = 16;
            int totalLength = kL + vL;

            var passwdSalt = new byte[password.Length];
            Array.Copy(password, passwdSalt, password.Length);
            passwdSalt = passwdSalt.Concat(salt).ToArray();
            var s = MD5.Create();
            var a = md5(passwdSalt);
            var keyivs = new List<byte[]>();
            keyivs.Add(md5(passwdSalt));

            // Each pass adds 16 bytes, so a grows from 16 to 32 to 48 and the loop stops after two
            // passes.
            while (a.Length < totalLength)
            {
                byte[] temp = new byte[keyivs.Last().Length];
                Array.Copy(keyivs.Last(), temp, keyivs.Last().Length);
                temp = temp.Concat(passwdSalt).ToArray();
                keyivs.Add(md5(temp));
                a = a.Concat(keyivs.Last()).ToArray();
            }

            byte[] key = new byte[kL];
            byte[] iv = new byte[vL];
            Array.Copy(a, 0, key, 0, key.Length);
            Array.Copy(a, kL, iv, 0, iv.Length);
            keyiv["key"] = key;
            keyiv["iv"] = iv;

            return keyiv;
        }

        public static string decrypt(String encStr, String password)
        {
            try
            {
                if (encStr == null || encStr == "")
                {
                    return "";
                }

                byte[] ssalt = null;
                // The expected layout is bytes 0-7 header (not checked), 8-15 salt and 16 onward
                // ciphertext; input shorter than 16 bytes makes the array size negative and ends
                // in the catch.
                byte[] fakeimg = System.Convert.FromBase64String(encStr);
                byte[] saltBytes = new byte[8];
                byte[] password2 = System.Text.Encoding.ASCII.GetBytes(password);
                Buffer.BlockCopy(fakeimg, 8, saltBytes, 0, 8);
                Dictionary<string, byte[]> keyiv = getKeyWithPassword(password2, saltBytes);

                byte[] key = keyiv["key"];
                byte[] iv = keyiv["iv"];
                int dataLength = fakeimg.Length;
                byte[] outputBytes = new byte[dataLength - 16];
                Buffer.BlockCopy(fakeimg, 16, outputBytes, 0, dataLength - 16);

                // Mode stays at the default, CBC, which matches encrypt; the default PKCS7 padding
                // is stripped here, and a wrong password usually fails the padding check and
                // yields "".
                using (Aes aes = new AesManaged())
                {
                    aes.KeySize = 256;
                    aes.Key = key;
                    aes.IV = iv;

                    using (MemoryStream output = new MemoryStream())
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(output, aes.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            csDecrypt.Write(outputBytes, 0, outputBytes.Length);
                            // Closing flushes the final block into output before ToArray reads it;
                            // reading earlier would miss that block.
                            csDecrypt.Close();
                        }
                        ssalt = output.ToArray();
                    }
                }

                return System.Text.Encoding.UTF8.GetString(ssalt);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Parses pairs of hex digits, e.g. "0AFF" gives {0x0A, 0xFF}; an odd-length string throws
        /// on the last Substring.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        public static string encrypt(String Str, String password)
        {
            try
            {
                string ssalt = null;

                if (Str == null || Str == "")
                {
                    return "";
                }

                byte[] outputBytes = null;
                byte[] imgBytes = System.Text.Encoding.UTF8.GetBytes(Str);
                // A fresh random salt on each call means encrypting the same text twice gives
                // different output.
                byte[] lol2 = new byte[8];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(lol2);
                }

                Dictionary<string, byte[]> keyiv = getKeyWithPassword(System.Text.Encoding.ASCII.GetBytes(password), lol2);
                byte[] key = keyiv["key"];
                byte[] iv = keyiv["iv"];

                using (Aes aes = new AesManaged())
                {
                    aes.KeySize = 256;
                    aes.Key = key;
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;

                    using (MemoryStream output = new MemoryStream())
                    {
                        using (CryptoStream csEncrypt = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            csEncrypt.Write(imgBytes, 0, imgBytes.Length);
                            csEncrypt.Close();
                        }
                        outputBytes = output.ToArray();
                        byte[] saltedBytes = Encoding.ASCII.GetBytes("Salted__");
                        // Example: 5 bytes of UTF-8 pad to one 16-byte block, so final is 8 + 8 +
                        // 16 = 32 bytes and the Base64 result is 44 characters.
                        byte[] final = new byte[saltedBytes.Length + lol2.Length + outputBytes.Length];
                        Buffer.BlockCopy(saltedBytes, 0, final, 0, saltedBytes.Length);
                        Buffer.BlockCopy(lol2, 0, final, saltedBytes.Length, lol2.Length);
                        Buffer.BlockCopy(outputBytes, 0, final, saltedBytes.Length + lol2.Length, outputBytes.Length);
                        ssalt = System.Convert.ToBase64String(final);
                    }
                }

                return ssalt;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Splits source into 64-character lines joined by '\n', with no newline after the last,
        /// e.g. 150 characters give lines of 64, 64 and 22, and exactly 128 give two lines; any
        /// exception returns source with '\n' appended.
        /// </summary>
        public static string insertNextLine(string source)
        {
            try
            {
                string result = string.Empty;
                int st = 0;
                // Counts UTF-8 bytes, which equals the character count for ASCII text such as
                // Base64.
                int length = System.Text.Encoding.UTF8.GetByteCount(source);

                while (length > 0)
                {
                    if (length > 64)
                    {
                        string temp = source.Substring(st, 64);
                        result = result + temp + '\n';
                        length -= 64;
                        st += 64;
                    }
                    else
                    {
                        result = result + source.Substring(st, length);
                        length = 0;
                    }
                }

                return result;

            }
            catch
            {
                return source + '\n';
            }
        }

    }
}
