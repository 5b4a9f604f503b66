using System;
using System.Security.Cryptography;
using System.Text;

namespace Lornetia.Shared.Helpers
{
    public static class SecurityHelper
    {
        /// <summary>
        /// SHA-256 of the password followed by the salt, as upper-case hex. The same password and
        /// salt always give the same hash, so a stored hash can be checked without reading it back.
        /// </summary>
        public static string HashPassword(string password, string salt)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes((password ?? "") + (salt ?? "")));
            return Convert.ToHexString(hash);
        }

        public static bool VerifyPassword(string password, string storedHash, string salt)
        {
            return !string.IsNullOrEmpty(storedHash)
                && string.Equals(HashPassword(password, salt), storedHash, StringComparison.OrdinalIgnoreCase);
        }
    }
}
