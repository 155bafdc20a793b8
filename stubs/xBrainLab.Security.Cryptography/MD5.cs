// Replacement for xBrainLab.Security.Cryptography (not served by any registry): only the member the
// speaker-information manager calls, handing on to System.Security.Cryptography.MD5.
using System.Text;

namespace xBrainLab.Security.Cryptography
{
    /// <summary>
    /// MD5 digest as a lower-case hex string.
    /// </summary>
    public static class MD5
    {
        public static string GetHashString(byte[] input)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var builder = new StringBuilder();
                foreach (var b in md5.ComputeHash(input))
                {
                    builder.Append(b.ToString("x2"));
                }

                return builder.ToString();
            }
        }
    }
}
