using System;
using System.Collections.Specialized;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Evviria.WebReader.Common.Utils
{
    public static class EvviriaHttpUtils
    {
        // constant used for encrypt/decrypt purposes
        private const string ENCRYPTION_KEY = "<encryption-key-placeholder>";
        /// <summary>
        /// The salt depends only on the key's length, so encryption and decryption must share both
        /// the key and its length.
        /// </summary>
        private static readonly byte[] SALT = Encoding.ASCII.GetBytes(ENCRYPTION_KEY.Length.ToString());

        /// <summary>
        /// Encrypt the inputText string.
        /// </summary>
        /// <param name="inputText">The string need to be encrypt</param>
        /// <returns>Encrypted string</returns>
        public static string EncryptQueryString(string inputText)
        {
            RijndaelManaged aes = new RijndaelManaged();

            // UTF-16 bytes; DecryptQueryString decodes with the same encoding, so both must change
            // together.
            byte[] bytesToBeEncrypted = Encoding.Unicode.GetBytes(inputText);
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(ENCRYPTION_KEY, SALT);
            // Key (32 bytes) is taken before IV (16 bytes) from one derivation; the decryptor must
            // request them in the same order.
            using (ICryptoTransform icrypt = aes.CreateEncryptor(pdb.GetBytes(32), pdb.GetBytes(16)))
            {
                using (var ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, icrypt, CryptoStreamMode.Write))
                    {
                        // Write to the inputText CryptoStream to encrypted it
                        cs.Write(bytesToBeEncrypted, 0, bytesToBeEncrypted.Length);
                        // Writes the final padded block; reading the stream before this would lose
                        // the last block.
                        cs.FlushFinalBlock();
                        // The Base64 result may contain '+', '/' and '='.
                        return Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Decrypt the string which has been encrypted with method EncryptQueryString
        /// </summary>
        /// <param name="inputText">The encrypted string.</param>
        /// <returns>Decrypted string</returns>
        public static string DecryptQueryString(string inputText)
        {
            RijndaelManaged aes = new RijndaelManaged();

            // Throws for null or input that is not valid Base64.
            byte[] bytesToBeEncrypted = Convert.FromBase64String(inputText);

            // Derive a new Password and IV from the Passphrase.
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(ENCRYPTION_KEY, SALT);

            using (ICryptoTransform icrypt = aes.CreateDecryptor(pdb.GetBytes(32), pdb.GetBytes(16)))
            {
                using (MemoryStream ms = new MemoryStream(bytesToBeEncrypted))
                    using (CryptoStream cs = new CryptoStream(ms, icrypt, CryptoStreamMode.Read))
                    {
                        // Ciphertext length is an upper bound for the padded plaintext, so this
                        // buffer is large enough.
                        byte[] decrypted = new byte[bytesToBeEncrypted.Length];
                        int readLength = cs.Read(decrypted, 0, decrypted.Length);
                        // Only readLength bytes are decoded, so unused buffer bytes never reach
                        // the string.
                        return Encoding.Unicode.GetString(decrypted, 0, readLength);
                    }
            }
        }

        /// <summary>
        /// Parts without '=' are dropped, an empty string gives an empty collection, and values are
        /// not URL-decoded. A repeated key keeps all its values under one name.
        /// </summary>
        public static NameValueCollection String2NameValueCollection(string queryString)
        {
            NameValueCollection nvc = new NameValueCollection();
            foreach (string param in Regex.Split(queryString, "&"))
            {
                // Split at the first "=" only, so a value may hold "=" (e.g. Base64 padding).
                string[] splitStr = param.Split(new char[] { '=' }, 2);
                if (splitStr.Length == 2)
                {
                    nvc.Add(splitStr[0], splitStr[1]);
                }
            }
            return nvc;
        }
    }
}
