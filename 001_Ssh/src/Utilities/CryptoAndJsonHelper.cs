using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using GalaSoft.MvvmLight.Threading;

namespace Utilities
{
    /// <summary>
    /// Reversible encryption of stored secrets (AES with the application's fixed key, a random IV
    /// stored in front of the cipher text, Base64) and running a delegate on the UI thread.
    /// </summary>
    internal static class CryptoAndJsonHelper
    {
        private static readonly byte[] Key = new Rfc2898DeriveBytes("GalbeTor.StoredSecrets", Encoding.UTF8.GetBytes("GalbeTor.Salt"), 1000).GetBytes(32);

        /// <summary>
        /// An empty text stays empty.
        /// </summary>
        public static string Encrypt(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                aes.GenerateIV();
                using (MemoryStream output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(text);
                        crypto.Write(data, 0, data.Length);
                    }
                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }

        /// <summary>
        /// An empty text stays empty; a text that does not decrypt gives an empty text.
        /// </summary>
        public static string Decrypt(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            try
            {
                byte[] data = Convert.FromBase64String(text);
                using (Aes aes = Aes.Create())
                {
                    aes.Key = Key;
                    byte[] iv = new byte[aes.BlockSize / 8];
                    Array.Copy(data, iv, iv.Length);
                    aes.IV = iv;
                    using (MemoryStream input = new MemoryStream(data, iv.Length, data.Length - iv.Length))
                    using (CryptoStream crypto = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read))
                    using (StreamReader reader = new StreamReader(crypto, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Runs the delegate on the UI thread and waits for it; without a UI dispatcher it runs
        /// on the calling thread.
        /// </summary>
        public static void InvokeOnUiThread(MethodInvoker method)
        {
            if (DispatcherHelper.UIDispatcher == null)
                method();
            else
                DispatcherHelper.UIDispatcher.Invoke(method);
        }
    }
}
