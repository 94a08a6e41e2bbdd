/*
 * Builds a signed start token: the value in invariant decimal form, a dot, then the lowercase hex
 * HMAC-SHA256 of that text under the given key. For value 42 the result is "42." followed by 64
 * hex characters.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SydeRel.Core
{
    // Startmarke: "<wert>.<hex von HMAC-SHA256(key, wert)>".
    public static class LaunchToken
    {
        public static string Create(long value, byte[] key)
        {
            string text = value.ToString(CultureInfo.InvariantCulture);
            var sb = new StringBuilder(text).Append('.');
            using (var hmac = new HMACSHA256(key))
                foreach (byte b in hmac.ComputeHash(Encoding.UTF8.GetBytes(text))) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
