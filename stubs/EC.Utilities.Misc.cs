// Stand-in for the maker's encryption helper (namespace GARRETRA.EC.Utilities.Misc): a reversible
// encryption of stored passwords, written from its callers in src/.
using System;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using GARRETRA.EG.DataAccess.Credentials;

namespace GARRETRA.EC.Utilities.Misc
{
    public enum GARRETRAEncoding
    {
        Base64,
        URLEncoded
    }

    /// <summary>
    /// AES with a key of this stand-in, so a project file never holds the password itself.
    /// </summary>
    public static class GARRETRAEncryption
    {
        private static readonly byte[] s_Key = SHA256.HashData(Encoding.UTF8.GetBytes("GARRETRA.EC.Utilities.Misc.GARRETRAEncryption"));

        public static string Encrypt(SecureString value, GARRETRAEncoding encoding)
        {
            if (value.IsNullOrEmpty())
            {
                return string.Empty;
            }
            using (Aes aes = Aes.Create())
            {
                aes.Key = s_Key;
                byte[] plain = Encoding.UTF8.GetBytes(value.ToManagedString());
                byte[] cipher = aes.EncryptCbc(plain, aes.IV);
                byte[] all = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(all, 0);
                cipher.CopyTo(all, aes.IV.Length);
                string text = Convert.ToBase64String(all);
                return encoding == GARRETRAEncoding.URLEncoded ? Uri.EscapeDataString(text) : text;
            }
        }

        public static SecureString Decrypt(string text, GARRETRAEncoding encoding)
        {
            if (encoding == GARRETRAEncoding.URLEncoded)
            {
                text = Uri.UnescapeDataString(text);
            }
            byte[] all = Convert.FromBase64String(text);
            using (Aes aes = Aes.Create())
            {
                aes.Key = s_Key;
                byte[] iv = new byte[16];
                Array.Copy(all, iv, 16);
                byte[] plain = aes.DecryptCbc(new ReadOnlySpan<byte>(all, 16, all.Length - 16), iv);
                SecureString result = new SecureString();
                foreach (char c in Encoding.UTF8.GetString(plain))
                {
                    result.AppendChar(c);
                }
                return result;
            }
        }
    }
}
