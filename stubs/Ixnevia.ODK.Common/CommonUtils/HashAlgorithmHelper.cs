// Replacement of the client's CommonUtils library type HashAlgorithmHelper: text hashes (the
// client's own library, not in this repository). The work is System.Security.Cryptography's.
using System.Security.Cryptography;
using System.Text;

namespace IxneVia.Client.CommonUtils
{
    public static class HashAlgorithmHelper
    {
        /// <summary>The MD5 of the text's UTF-8 bytes, as 32 hex digits.</summary>
        public static string ComputeMD5Hash(string text, bool upperCase)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                var hex = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    hex.Append(b.ToString(upperCase ? "X2" : "x2"));
                }
                return hex.ToString();
            }
        }
    }
}
